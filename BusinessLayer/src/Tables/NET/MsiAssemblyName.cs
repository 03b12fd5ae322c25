/*
 * Turns an assembly identity into MsiAssemblyName rows, one per attribute. The identity is either
 * a loaded .NET assembly or a parsed Win32 manifest. A private helper keys each row by component
 * and attribute name, so adding the same attribute again for a component replaces the earlier
 * value.
 */
using System;
using System.Reflection;
using System.Text;
using BusinessLayer.Tables.Base;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using BusinessLayer.Common.Events;

namespace BusinessLayer.Tables.NET
{
    /// <summary>
    /// Rows of the MsiAssemblyName table: one name/value pair per attribute of an assembly
    /// identity, keyed by component plus name.
    /// </summary>
    internal class MsiAssemblyName : CompositeIdentifierTable<MsiAssemblyNameRecord, string>
    {
        public override string TableName
        {
            get { return "MsiAssemblyName"; }
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, padding single-digit values with a leading
        /// zero. For example, bytes 0x0A and 0xFF give "0aff", and an empty array gives an empty
        /// string.
        /// </summary>
        private static string ConvertByteArrayToString(byte[] bytes)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < bytes.GetLength(0); i++)
            {
                var tmp = $"{bytes[i]:x}";
                if (tmp.Length == 2)
                {
                    builder.AppendFormat($"{bytes[i]:x}");
                }
                else
                {
                    builder.Append("0");
                    builder.AppendFormat($"{bytes[i]:x}");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Adds Name, Version and Culture for every assembly, writing an empty culture as neutral.
        /// PublicKeyToken is added only when the token has bytes, and ProcessorArchitecture only
        /// when it is not None. Any exception is logged and sent as an error event instead of being
        /// thrown; rows added before the exception stay in the table.
        /// </summary>
        public void AddRecord(Assembly assembly, Identifier component)
        {
            try
            {
                var assemblyName = assembly.GetName();

                AddRecord(component, "Name", assemblyName.Name);
                AddRecord(component, "Version", assemblyName.Version.ToString());

                var culture = assemblyName.CultureInfo.Name;
                AddRecord(component, "Culture", string.IsNullOrEmpty(culture) ? "neutral" : culture);

                var pubKeyToken = assemblyName.GetPublicKeyToken();
                if (pubKeyToken != null && !string.IsNullOrEmpty(ConvertByteArrayToString(pubKeyToken)))
                {
                    AddRecord(component, "PublicKeyToken", ConvertByteArrayToString(pubKeyToken));
                }

                var arch = assemblyName.ProcessorArchitecture.ToString();
                if (arch.CompareTo("None") != 0)
                {
                    AddRecord(component, "ProcessorArchitecture", arch);
                }
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, ex.Message));
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        /// <summary>
        /// Win32 identities use lowercase attribute names. The name, version, processorArchitecture
        /// and type rows are always added; publicKeyToken is added only when the manifest has one.
        /// </summary>
        public void AddRecord(Win32AssemblyInfo info, Identifier component)
        {
            AddRecord(component, "name", info.Name);
            AddRecord(component, "version", info.Version);
            AddRecord(component, "processorArchitecture", info.ProcessorArchitecture);
            if (info.PublicKeyToken != null)
            {
                AddRecord(component, "publicKeyToken", info.PublicKeyToken);
            }
            AddRecord(component, "type", info.Type);
        }

        // Private to keep people from calling it without also adding the key to MsiAssembly
        private void AddRecord(Identifier component, string name, string value)
        {
            // The key is built from component and name, so each attribute of a component keeps
            // its own row even when two attributes share the same value.
            var uniqueKey = NewCompositeUniqueKey(component.ToString(), name);
            this[uniqueKey] = new MsiAssemblyNameRecord(component, name, value);
        }
    }
}
