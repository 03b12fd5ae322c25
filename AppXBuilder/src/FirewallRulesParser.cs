/*
 * Reads firewall rules from the diff's registry snapshot and groups them by the executable they
 * apply to. GetFirewallRules checks six known FirewallRules keys. ProcessFirewallRulesRoot splits
 * each value into Key=Value pairs, keeps the rules that pass IsRuleValid, and builds each one with
 * InitFirewallRule. Only executables with an .exe extension are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.DiffModel;
using VALVINEX.Common.Logging;

namespace AppXBuilder
{
    class FirewallRulesParser
    {
        #region Const

        private const string In = "In";
        private const string Out = "Out";
        private const string App = "App";
        private const string Dir = "Dir";
        private const string Protocol = "Protocol";
        private const string Profile = "Profile";
        private const string LPort = "LPort";
        /// <summary>
        /// The 2_10 port keys are folded into LPort and RPort by ProcessKey, so both spellings end
        /// up in one list.
        /// </summary>
        private const string LPort2_10 = "LPort2_10";
        private const string RPort = "RPort";
        private const string RPort2_10 = "RPort2_10";
        private const char PropertiesSeparator = '|';
        private const char KeyValSeparator = '=';

        private const string PublicProf = "Public";
        private const string PrivateProf = "Private";
        private const string DomainProf = "Domain";

        #endregion

        private DiffFile diffFile;

        /// <summary>
        /// Policy keys, in both the native and the WOW6432Node view, are searched along with the
        /// default and parameter keys of two control sets. Rules from every key that is present
        /// merge into one dictionary.
        /// </summary>
        private readonly List<string> firewallPaths = new List<string>
        {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Policies\Microsoft\WindowsFirewall\FirewallRules",
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Defaults\FirewallPolicy\FirewallRules",
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
            @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\SharedAccess\Defaults\FirewallPolicy\FirewallRules",
            @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules"
        };

        public FirewallRulesParser(DiffFile diffFile)
        {
            this.diffFile = diffFile;
        }

        public List<FirewallRules> GetFirewallRules()
        {
            var rulesList = new List<FirewallRules>();

            try
            {
                var firewallRulesList = new Dictionary<string, List<FirewallRulesRule>>();

                foreach (var path in this.firewallPaths)
                {
                    // Keys missing from the snapshot are skipped rather than treated as errors.
                    if (this.diffFile.Registry.TryGetKey(path, out var rootKey) && rootKey != null)
                    {
                        this.ProcessFirewallRulesRoot(rootKey, firewallRulesList);
                    }
                }

                foreach (var item in firewallRulesList)
                {
                    // The comparison ignores case, so "C:\App\Tool.EXE" is kept while a rule whose
                    // App is a .dll or a bare name is dropped.
                    if (Path.GetExtension(item.Key).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        rulesList.Add(new FirewallRules()
                        {
                            Executable = item.Key,
                            Rule = item.Value.ToArray()
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e, "Failed during firewall rules parsing.");
            }

            return rulesList;
        }

        private void ProcessFirewallRulesRoot(BusinessLayer.TreeProcessing.ImportExport.TRegKey key,
            Dictionary<string, List<FirewallRulesRule>> firewallRulesList)
        {
            foreach (var value in key.Values)
            {
                var keyValues = new Dictionary<string, List<string>>();

                // Each registry value is one rule string. For
                // "v2.10|Dir=In|Protocol=6|App=C:\a.exe|", the version piece and the trailing
                // empty piece are not two parts and are ignored. A piece whose value itself
                // contains '=' is ignored too.
                foreach (var item in value.Text.Split(PropertiesSeparator))
                {
                    var keyVal = item.Split(KeyValSeparator);

                    if (keyVal.Length == 2)
                    {
                        keyVal[0] = this.ProcessKey(keyVal[0]);
                        if (keyValues.ContainsKey(keyVal[0]) == false)
                        {
                            keyValues[keyVal[0]] = new List<string>();
                        }

                        // Keys that repeat pile up their values in order; the port range handling
                        // relies on this.
                        keyValues[keyVal[0]].Add(keyVal[1]);
                    }
                }

                if (IsRuleValid(keyValues))
                {
                    var rule = this.InitFirewallRule(keyValues);
                    // Only the first App value counts. Environment variables are expanded with
                    // this machine's values, so "%SystemRoot%\x.exe" becomes the local Windows
                    // folder path.
                    var executable = Environment.ExpandEnvironmentVariables(keyValues[App].First());
                    if (firewallRulesList.ContainsKey(executable) == false)
                    {
                        firewallRulesList[executable] = new List<FirewallRulesRule>();
                    }

                    firewallRulesList[executable].Add(rule);
                }

            }
        }

        private string ProcessKey(string key)
        {
            if (key == FirewallRulesParser.LPort2_10)
            {
                return FirewallRulesParser.LPort;
            }

            if (key == FirewallRulesParser.RPort2_10)
            {
                return FirewallRulesParser.RPort;
            }

            return key;
        }

        /// <summary>
        /// A rule must have App, Dir and Protocol, and the first Protocol value must be an integer
        /// defined in FirewallRuleIPProtocol. Protocol=6 passes only if 6 is a member of that enum.
        /// </summary>
        private static bool IsRuleValid(Dictionary<string, List<string>> keyValues)
        {
            return
                keyValues.ContainsKey(FirewallRulesParser.App) &&
                keyValues.ContainsKey(FirewallRulesParser.Protocol) &&
                IsProtocolValid(keyValues[FirewallRulesParser.Protocol]) &&
                keyValues.ContainsKey(FirewallRulesParser.Dir);
        }

        private static bool IsProtocolValid(List<string> list)
        {
            var protocol = -1;

            if (
                list.Count > 0 &&
                int.TryParse(list.First(), out protocol) &&
                Enum.IsDefined(typeof(FirewallRuleIPProtocol), protocol))
            {
                return true;
            }

            return false;
        }

        private FirewallRulesRule InitFirewallRule(Dictionary<string, List<string>> keyValues)
        {
            var newRule = new FirewallRulesRule();
            // Dir is guaranteed present by IsRuleValid, but a value other than exactly "In" or
            // "Out" throws.
            newRule.Direction = this.GetDirection(keyValues[FirewallRulesParser.Dir]);

            if (keyValues.ContainsKey(FirewallRulesParser.Profile))
            {
                newRule.Profile = this.GetProfile(keyValues[FirewallRulesParser.Profile]);
            }

            // This check always succeeds after validation, so the int.Parse below cannot fail.
            if (keyValues.ContainsKey(FirewallRulesParser.Protocol))
            {
                newRule.IPProtocol = (FirewallRuleIPProtocol) int.Parse(keyValues[FirewallRulesParser.Protocol].First());
            }

            if (keyValues.ContainsKey(FirewallRulesParser.LPort))
            {
                this.InitLPort(newRule, keyValues[FirewallRulesParser.LPort]);
            }

            if (keyValues.ContainsKey(FirewallRulesParser.RPort))
            {
                this.InitRPort(newRule, keyValues[FirewallRulesParser.RPort]);
            }

            return newRule;
        }

        private void InitLPort(FirewallRulesRule rule, List<string> list)
        {
            // The first value becomes the minimum and the last becomes the maximum. LPort=80 and
            // LPort=443 give 80 to 443, a single value sets only the minimum, and middle values of
            // three or more are ignored. Values are kept as strings, so "8000-8080" is stored
            // whole as the minimum.
            rule.LocalPortMin = list.First();

            if (list.Count > 1)
            {
                rule.LocalPortMax = list.Last();
            }

        }

        private void InitRPort(FirewallRulesRule rule, List<string> list)
        {
            rule.RemotePortMin = list.First();

            if (list.Count > 1)
            {
                rule.RemotePortMax = list.Last();
            }
        }

        private FirewallRuleProfile GetProfile(List<string> list)
        {
            // Names are matched case-sensitively; unknown names such as "Remote" are ignored.
            var profileDict = new Dictionary<string, bool>
            {
                {FirewallRulesParser.PublicProf, false},
                {FirewallRulesParser.PrivateProf, false},
                {FirewallRulesParser.DomainProf, false}
            };

            foreach (var item in list)
            {
                if (profileDict.ContainsKey(item))
                {
                    profileDict[item] = true;
                }
            }

            // Private together with Domain wins first, even when Public is also set. Any other
            // pair gives AllAndCurrent, Public alone gives Public, Private alone gives Private,
            // and Domain alone falls through to All.
            if (profileDict[FirewallRulesParser.PrivateProf] && profileDict[FirewallRulesParser.DomainProf])
            {
                return FirewallRuleProfile.PrivateDomain;
            }

            var profiles = profileDict.Where(p => p.Value).ToList();

            if (profiles.Count > 1)
            {
                return FirewallRuleProfile.AllAndCurrent;
            }

            // If no recognized profile name was present, First throws, and GetFirewallRules
            // catches it.
            var profile = profiles.First().Key;

            if (profile.Equals(FirewallRulesParser.PublicProf))
            {
                return FirewallRuleProfile.Public;
            }

            if (profile.Equals(FirewallRulesParser.PrivateProf))
            {
                return FirewallRuleProfile.Private;
            }

            return FirewallRuleProfile.All;
        }

        private FirewallRuleDirection GetDirection(List<string> list)
        {
            // The comparison is ordinal and case-sensitive, so "in" is rejected.
            var direction = list.First();

            if (direction.Equals(FirewallRulesParser.Out))
            {
                return FirewallRuleDirection.Out;
            }

            if (direction.Equals(FirewallRulesParser.In))
            {
                return FirewallRuleDirection.In;
            }

            throw new InvalidDataException("Could not parse '" + direction + "' direction value.");
        }
    }
}
