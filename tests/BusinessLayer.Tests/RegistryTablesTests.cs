/*
 * Builds small MSI packages and transforms from handwritten capture diffs, then reads their tables
 * back to check how captured registry data is split among the Class, ProgId, TypeLib, Extension,
 * RemoveRegistry and Registry tables. Each test composes diff XML with Diff and Value and runs it
 * through Build. Build sets the static GeneralConfiguration fields, loads the target configuration
 * and drives TablesManager through Parse, Fill and Persist, and Rows reads the results. Transform
 * tests call Build twice: first a Basic package that serves as the vendor package, then an Mst
 * build that parses that package before the diff.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables;
using MSILayer;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// The registry-derived tables of the MSI generator: captured COM registration
    /// becomes Class/ProgId rows, and captured values meet the rows of a vendor package.
    /// </summary>
    public class RegistryTablesTests : IDisposable
    {
        /// <summary>
        /// One CLSID is used both as the HKCR\CLSID subkey name and as the default value of ProgId
        /// CLSID subkeys, so a test can match the Class row's key against the ProgId row's Class_
        /// column.
        /// </summary>
        private const string Clsid = "{0B1C2D3E-4F50-6172-8394-A5B6C7D8E9F0}";

        /// <summary>
        /// Each test gets its own temp folder, since xUnit creates a new instance for every test,
        /// and Dispose deletes the folder recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "regtables-" + Guid.NewGuid().ToString("N"));

        public RegistryTablesTests()
        {
            // The diff's file element names .\files\app.exe through its cp attribute, so the file
            // must exist beside the diff before a build can pack it; its content is plain text.
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            File.WriteAllText(Path.Combine(folder, "files", "app.exe"), "not really a program");
            // The default profile is loaded from the Profiles folder of the test output, and
            // DiffFileModel is cleared so that no parsed model from an earlier test is reused.
            GeneralConfiguration.ProfilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            new ProfileConfiguration("default");
            GeneralConfiguration.DiffFileModel = null;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A diff with one file and the given registry keys under HKLM\SOFTWARE\Vendor (other keys
        /// of HKLM\SOFTWARE beside it) and HKCR.
        /// </summary>
        private static string Diff(string vendorValues, string classesRoot, string software = "") =>
            "<diffFile machineArch='x86'>" +
            "<targetconfig><customdirs><dir id='ProgramFilesFolder' path='c:\\Program Files' /></customdirs></targetconfig>" +
            "<localdrives><dir incl='1' si='3' id='c:' path='c:'><dir incl='1' si='3' id='Program Files' path='Program Files'>" +
            "<dir incl='1' si='2' id='Vendor' path='Vendor'>" +
            "<file incl='1' si='2' id='app.exe' name='app.exe' cp='.\\files\\app.exe' parsed='1' />" +
            "</dir></dir></dir></localdrives>" +
            "<registry><key incl='1' path='HKEY_LOCAL_MACHINE'><key incl='1' path='SOFTWARE'><key incl='1' path='Vendor'>" +
            vendorValues + "</key>" + software + "</key></key>" + classesRoot + "</registry>" +
            "</diffFile>";

        /// <summary>
        /// Builds one included value element of type 1; the name "@" stands throughout for a key's
        /// default value, e.g. Value("@", Clsid) sets the default of a CLSID subkey.
        /// </summary>
        private static string Value(string name, string text) =>
            "<value incl='1' si='2' name='" + name + "' type='1'>" + text + "</value>";

        /// <summary>
        /// Parse, Fill and Persist as MsiMaker (package) or PersistMst (against a vendor package) run them.
        /// </summary>
        private string Build(string diffXml, string name, PackageType type, string vendorMsi = null)
        {
            // Each build gets its own diff file and output folder named after name, so a "vendor"
            // package and a "transform" built from it sit side by side within one test.
            var diff = Path.Combine(folder, name + ".xml");
            File.WriteAllText(diff, diffXml);
            var msi = Path.Combine(folder, name, name + ".msi");
            Directory.CreateDirectory(Path.GetDirectoryName(msi));
            // These static settings are read while parsing and persisting, so they are set before
            // TargetConfig.Load and before the manager exists; clearing DiffFileModel makes Parse
            // read the new diff rather than the previous build's model.
            GeneralConfiguration.PackageType = type;
            GeneralConfiguration.DiffFileModel = null;
            GeneralConfiguration.DiffFileLocation = diff;
            GeneralConfiguration.MsiFileName = msi;
            TargetConfig.Load(diff);
            var manager = new TablesManager();
            // For a transform, the vendor package is parsed first, so the diff's rows can then be
            // matched against the rows it already holds: updated, kept or added, as the tests
            // check.
            if (vendorMsi != null)
                manager.ParseMsi(vendorMsi, null, null);
            manager.Parse(diff, null, null);
            // ProductName "Sample" is the only property handed to Fill.
            manager.Fill(null, new Dictionary<string, string> { { "ProductName", "Sample" } });
            // The last two arguments pass the vendor package and a flag that is true only when one
            // was given.
            manager.Persist(msi, null, vendorMsi, vendorMsi != null);
            return msi;
        }

        private static List<Dictionary<string, string>> Rows(string msi, string table)
        {
            // Opens the package through the Facade and flattens every record into column name to
            // text; integer columns become decimal strings, and a column with neither kind of data
            // maps to null. ToList runs before the facade is disposed.
            using (var facade = Facade.CreateFacade(msi, true))
            {
                return facade.Select(table).Select(record => record.ToDictionary(column => column.Key,
                    column => column.Value.StringData ?? column.Value.IntegerData?.ToString())).ToList();
            }
        }

        [Fact]
        public void CapturedComRegistrationBecomesClassAndProgIdRows()
        {
            // A complete COM registration: HKCR\CLSID\{clsid} with a description, an
            // InprocServer32 default naming the packaged app.exe and a ProgID subkey, plus
            // HKCR\Vendor.App.1 whose CLSID subkey points back.
            var classesRoot =
                "<key incl='1' path='HKEY_CLASSES_ROOT'><key incl='1' path='CLSID'><key incl='1' path='" + Clsid + "'>" +
                Value("@", "Vendor App Class") +
                "<key incl='1' path='InprocServer32'>" + Value("@", "c:\\Program Files\\Vendor\\app.exe") + "</key>" +
                "<key incl='1' path='ProgID'>" + Value("@", "Vendor.App.1") + "</key></key></key>" +
                "<key incl='1' path='Vendor.App.1'>" + Value("@", "Vendor App") +
                "<key incl='1' path='CLSID'>" + Value("@", Clsid) + "</key></key></key>";

            // The InprocServer32 path matches the diff's packaged c:\Program Files\Vendor\app.exe,
            // which is how the Class row gets Component_ app.exe.
            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), classesRoot), "com", PackageType.Basic);

            // Exactly one Class row must exist; its Context comes from the server subkey's name,
            // and its ProgId_Default comes from the ProgID subkey's value.
            var cls = Assert.Single(Rows(msi, "Class"));
            Assert.Equal(Clsid, cls["CLSID"]);
            Assert.Equal("InprocServer32", cls["Context"]);
            Assert.Equal("app.exe", cls["Component_"]);
            Assert.Equal("Vendor.App.1", cls["ProgId_Default"]);
            var progId = Assert.Single(Rows(msi, "ProgId"));
            Assert.Equal(Clsid, progId["Class_"]);
            Assert.Equal("Vendor App", progId["Description"]);
            // the registry values the two tables now hold are not written a second time
            Assert.DoesNotContain(Rows(msi, "Registry"), row => row["Root"] == "0");
            // RegisterClassInfo must be sequenced, or the Class and ProgId rows would not be
            // written to the registry at install time.
            Assert.Contains(Rows(msi, "InstallExecuteSequence"), row => row["Action"] == "RegisterClassInfo");
        }

        [Fact]
        public void ClassesKeysJoinTheirServersComponentAndExtensionsKeepTheirOwnValues()
        {
            const string AppId = "{1A2B3C4D-5E6F-7081-92A3-B4C5D6E7F809}";
            // Covers HKCR keys that have no Class or ProgId column: shell\open\command under
            // Vendor.App, Vendor.Doc with a CurVer naming Vendor.App.1, AppID\app.exe and the
            // AppID key it names, and the .htm and .h extensions, each with its own Content Type.
            var classesRoot =
                "<key incl='1' path='HKEY_CLASSES_ROOT'><key incl='1' path='CLSID'><key incl='1' path='" + Clsid + "'>" +
                "<key incl='1' path='InprocServer32'>" + Value("@", "c:\\Program Files\\Vendor\\app.exe") + "</key></key></key>" +
                "<key incl='1' path='Vendor.App'>" + Value("@", "Vendor App") + "<key incl='1' path='CLSID'>" + Value("@", Clsid) + "</key>" +
                "<key incl='1' path='shell'><key incl='1' path='open'><key incl='1' path='command'>" +
                Value("@", "c:\\Program Files\\Vendor\\app.exe %1") + "</key></key></key></key>" +
                "<key incl='1' path='Vendor.App.1'><key incl='1' path='CLSID'>" + Value("@", Clsid) + "</key></key>" +
                "<key incl='1' path='Vendor.Doc'>" + Value("@", "Vendor Doc") + "<key incl='1' path='CurVer'>" + Value("@", "Vendor.App.1") + "</key></key>" +
                "<key incl='1' path='AppID'><key incl='1' path='app.exe'>" + Value("AppID", AppId) + "</key>" +
                "<key incl='1' path='" + AppId + "'>" + Value("@", "Vendor App") + "</key></key>" +
                "<key incl='1' path='.htm'>" + Value("@", "Vendor.App") + Value("Content Type", "text/html") + "</key>" +
                "<key incl='1' path='.h'>" + Value("@", "Vendor.App") + Value("Content Type", "text/plain") + "</key></key>";

            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), classesRoot), "classes", PackageType.Basic);

            // AppID\app.exe and the AppID it names, and a version-independent ProgId with its CurVer,
            // go with the server's component
            Assert.All(Rows(msi, "Registry").Where(row => row["Root"] == "0"), row => Assert.Equal("app.exe", row["Component_"]));
            // Root 0 is HKEY_CLASSES_ROOT in the Registry table; exactly four such rows remain,
            // and the assertion above places all of them in app.exe's component.
            Assert.Equal(4, Rows(msi, "Registry").Count(row => row["Root"] == "0"));
            // Extension rows drop the leading dot, so .h is looked up as "h"; its MIME_ must be
            // its own text/plain rather than the text/html of .htm, even though both extensions
            // default to Vendor.App.
            Assert.Equal("text/plain", Assert.Single(Rows(msi, "Extension"), row => row["Extension"] == "h")["MIME_"]);
        }

        [Fact]
        public void CapturedValuesUpdateOrJoinTheVendorRows()
        {
            // The vendor package holds Path and Mode=basic under SOFTWARE\Vendor; before counts
            // all of its Registry rows.
            var vendor = Build(Diff(Value("Path", "c:\\Program Files\\Vendor") + Value("Mode", "basic"), string.Empty), "vendor", PackageType.Basic);
            var before = Rows(vendor, "Registry").Count;

            // The transform's diff keeps Path equal, changes Mode to full and adds Lang.
            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor") + Value("Mode", "full") + Value("Lang", "en"), string.Empty),
                "transform", PackageType.Mst, vendor);

            var rows = Rows(msi, "Registry").Where(row => row["Key"] == "SOFTWARE\\Vendor").ToList();
            // a changed value updates its vendor row in place; an equal one stays as it is; a new one is added
            Assert.Equal("full", Assert.Single(rows, row => row["Name"] == "Mode")["Value"]);
            Assert.Single(rows, row => row["Name"] == "Path");
            Assert.Equal("en", Assert.Single(rows, row => row["Name"] == "Lang")["Value"]);
            // Mode is updated in place and Path is kept, so only Lang adds to the total: a vendor
            // with N rows gives a transform with N + 1.
            Assert.Equal(before + 1, Rows(msi, "Registry").Count);
        }

        [Fact]
        public void CapturedChangesReachTheVendorTypeLibAndKeyPath()
        {
            const string Lib = "{2B3C4D5E-6F70-8192-A3B4-C5D6E7F8091A}";
            // Builds HKCR\TypeLib\{lib}\1.a with the given description and a 0\win32 path to
            // app.exe; the vendor and the transform differ only in that description.
            Func<string, string> typeLib = description => "<key incl='1' path='HKEY_CLASSES_ROOT'><key incl='1' path='TypeLib'>" +
                "<key incl='1' path='" + Lib + "'><key incl='1' path='1.a'>" + Value("@", description) + "<key incl='1' path='0'>" +
                "<key incl='1' path='win32'>" + Value("@", "c:\\Program Files\\Vendor\\app.exe") + "</key></key></key></key></key></key>";
            // The third argument puts a Tool key beside Vendor under SOFTWARE, with Path and Mode
            // values; the next two lines establish that its component SW_Tool is keyed by the Path
            // row.
            var vendor = Build(Diff(string.Empty, typeLib("Vendor Types"),
                "<key incl='1' si='2' path='Tool'>" + Value("Path", "c:\\Tool") + Value("Mode", "basic") + "</key>"), "vendor", PackageType.Basic);
            var keyPath = Assert.Single(Rows(vendor, "Registry"), row => row["Name"] == "Path")["Registry"];
            Assert.Equal(keyPath, Assert.Single(Rows(vendor, "Component"), row => row["Component"] == "SW_Tool")["KeyPath"]);

            // the typelib's version 1.a (stored as 266) is described anew; the key path value is removed
            var msi = Build(Diff(string.Empty, typeLib("Vendor Types 2"),
                "<key incl='1' si='2' path='Tool'><value incl='1' si='1' name='Path' type='1'>c:\\Tool</value>" + Value("Mode", "basic") + "</key>"),
                "transform", PackageType.Mst, vendor);

            // Only one TypeLib row exists, so the transform changed the vendor's row rather than
            // adding a second one.
            var row = Assert.Single(Rows(msi, "TypeLib"));
            // The major version goes in the high byte and the hexadecimal minor a (10) in the low
            // byte: 1 * 256 + 10 = 266.
            Assert.Equal("266", row["Version"]);
            Assert.Equal("Vendor Types 2", row["Description"]);
            // Path is marked si='1' in the transform's diff, which removes it, so SW_Tool's
            // KeyPath moves to the Mode row of the same key.
            var mode = Assert.Single(Rows(msi, "Registry"), r => r["Name"] == "Mode")["Registry"];
            Assert.Equal(mode, Assert.Single(Rows(msi, "Component"), r => r["Component"] == "SW_Tool")["KeyPath"]);
        }

        [Fact]
        public void ActiveSetupStubPathWithoutAProductCodeIsKeptAsCaptured()
        {
            // msiexec repairs a package by its file name, so the command holds no braced GUID
            var activeSetup = "<key incl='1' path='Microsoft'><key incl='1' path='Active Setup'><key incl='1' path='Installed Components'>" +
                "<key incl='1' path='" + Clsid + "'>" + Value("StubPath", "msiexec /fous app.msi /qn") + "</key></key></key></key>";

            // The third Diff argument places the Active Setup key under HKLM\SOFTWARE beside
            // Vendor.
            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), string.Empty, activeSetup), "activesetup", PackageType.Basic);

            var stubPath = Assert.Single(Rows(msi, "Registry"), row => row["Name"] == "StubPath");
            // The text comes out unchanged because it holds no braced product code.
            Assert.Equal("msiexec /fous app.msi /qn", stubPath["Value"]);
            Assert.EndsWith(Clsid, stubPath["Key"]);
        }

        [Fact]
        public void VendorFeatureDisabledInTheTransformStaysARootFeature()
        {
            // Complete is a feature of the vendor package; adding it to the shared
            // DisabledFeatures set disables it for the transform, and finally removes it so later
            // tests are not affected.
            var vendor = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), string.Empty), "vendor", PackageType.Basic);
            GeneralConfiguration.Temp.DisabledFeatures.Add("Complete");
            try
            {
                // a per-user value makes the transform's per-user feature, a machine value its per-machine feature
                var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor") + Value("Lang", "en"),
                    "<key incl='1' path='HKEY_CURRENT_USER'><key incl='1' path='Software'><key incl='1' path='Vendor'>" +
                    Value("Theme", "dark") + "</key></key></key>"), "transform", PackageType.Mst, vendor);

                // This maps each feature to its parent: the transform's per-machine feature nests
                // under its per-user one, while disabled Complete keeps an empty parent, which
                // keeps it at the root.
                var features = Rows(msi, "Feature").ToDictionary(row => row["Feature"], row => row["Feature_Parent"]);
                Assert.Equal("TransformPerUser", features["TransformPerMachine"]);
                Assert.True(string.IsNullOrEmpty(features["Complete"]));
            }
            finally
            {
                GeneralConfiguration.Temp.DisabledFeatures.Remove("Complete");
            }
        }

        [Fact]
        public void ValueRemovedUnderAKeyWithoutStateBecomesARemoveRegistryRow()
        {
            // Old is marked si='1', as a removed value, while Path is an ordinary captured value;
            // the Vendor key itself carries no si attribute.
            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor") + "<value incl='1' si='1' name='Old' type='1'>x</value>", string.Empty),
                "removed", PackageType.Basic);

            // The RemoveRegistry table must exist as a persistent table of the package, not just
            // answer a query.
            using (var facade = Facade.CreateFacade(msi, true))
                Assert.True(facade.TablePersistent("RemoveRegistry"));
            Assert.Equal("SOFTWARE\\Vendor", Assert.Single(Rows(msi, "RemoveRegistry"), row => row["Name"] == "Old")["Key"]);
        }

        [Fact]
        public void LocalServerArgumentsReachTheClassRow()
        {
            // The LocalServer32 default quotes the program path and appends /automation; the
            // quoted path identifies app.exe, and the rest becomes the Class row's Argument.
            var classesRoot =
                "<key incl='1' path='HKEY_CLASSES_ROOT'><key incl='1' path='CLSID'><key incl='1' path='" + Clsid + "'>" +
                Value("@", "Vendor App Class") +
                "<key incl='1' path='LocalServer32'>" + Value("@", "\"c:\\Program Files\\Vendor\\app.exe\" /automation") + "</key></key></key></key>";

            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), classesRoot), "localserver", PackageType.Basic);

            var cls = Assert.Single(Rows(msi, "Class"));
            Assert.Equal("LocalServer32", cls["Context"]);
            Assert.Equal("/automation", cls["Argument"]);
        }

        [Fact]
        public void ClsidValueTheClassRowDoesNotHoldStaysARegistryRow()
        {
            // The default value has a Class column (Description), but InfoTip has none.
            var classesRoot =
                "<key incl='1' path='HKEY_CLASSES_ROOT'><key incl='1' path='CLSID'><key incl='1' path='" + Clsid + "'>" +
                Value("@", "Vendor App Class") + Value("InfoTip", "Opens vendor documents") +
                "<key incl='1' path='InprocServer32'>" + Value("@", "c:\\Program Files\\Vendor\\app.exe") + "</key></key></key></key>";

            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), classesRoot), "infotip", PackageType.Basic);

            Assert.Equal("Vendor App Class", Assert.Single(Rows(msi, "Class"))["Description"]);
            // InfoTip must therefore survive as an ordinary Registry row.
            Assert.Equal("Opens vendor documents", Assert.Single(Rows(msi, "Registry"), row => row["Name"] == "InfoTip")["Value"]);
        }

        [Fact]
        public void DataSourceWithoutADriverNameKeepsItsRegistryKeyPath()
        {
            // ODBC\ODBC.INI\VendorDsn under HKLM\SOFTWARE, whose Driver value is a file path
            // rather than a driver name.
            var dataSource = "<key incl='1' path='ODBC'><key incl='1' path='ODBC.INI'><key incl='1' path='VendorDsn'>" +
                Value("Driver", "c:\\Program Files\\Vendor\\app.exe") + Value("Server", "db") + "</key></key></key>";

            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), string.Empty, dataSource), "datasource", PackageType.Basic);

            // no ODBCDataSource row is made, so the component stays keyed by one of its registry rows
            var component = Assert.Single(Rows(msi, "Component"), row => row["Component"] == "VendorDsn");
            // The component's KeyPath must name one of VendorDsn's own Registry rows.
            Assert.Contains(Rows(msi, "Registry"), row => row["Registry"] == component["KeyPath"] && row["Component_"] == "VendorDsn");
        }

        [Fact]
        public void KeyUnderAProgIdWithoutItsOwnValueJoinsTheProgIdsComponent()
        {
            // Vendor.Doc has no value and no CLSID subkey; only its Info subkey carries a value,
            // Kind.
            var classesRoot = "<key incl='1' path='HKEY_CLASSES_ROOT'><key incl='1' path='Vendor.Doc'>" +
                "<key incl='1' path='Info'>" + Value("Kind", "document") + "</key></key></key>";

            var msi = Build(Diff(Value("Path", "c:\\Program Files\\Vendor"), classesRoot), "progidkey", PackageType.Basic);

            // The Kind row goes into a component named ProgID_ followed by the ProgId.
            Assert.Equal("ProgID_Vendor.Doc", Assert.Single(Rows(msi, "Registry"), row => row["Name"] == "Kind")["Component_"]);
        }
    }
}
