/*
 * Tests the MSI data layers against a package the constructor builds from scratch. MsiOpenDatabase
 * creates the file, SQL creates Property and Media, DataHelper.SetData fills two properties and
 * one media row, and a commit and close make it readable. Each test then opens the file again
 * through Facade, the Msi model, or raw handles with DataHelper, and checks what reads back; one
 * test cross-checks a stream with msiinfo. xUnit makes a new instance per test, so each test gets
 * its own file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DataLayer;
using MsiDataModel;
using MsiDataModel.Exceptions;
using MSILayer;
using VALVINEX.Common.MsiDllWrapper;
using Xunit;

namespace MsiLayers.Tests
{
    /// <summary>
    /// The MSI jobs of the layers, on a small package made through DataLayer (msi.dll stand-in).
    /// </summary>
    public class MsiJobTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps the tests' packages apart.
        /// </summary>
        private readonly string msi = Path.Combine(Path.GetTempPath(), "msilayers-" + System.Guid.NewGuid().ToString("N") + ".msi");

        public MsiJobTests()
        {
            // MSIDBOPEN_CREATE makes a new empty database; without the commit before closing, the
            // tables and rows would not be in the file.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_CREATE, out IntPtr db));
            Exec(db, "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL LOCALIZABLE PRIMARY KEY `Property`)");
            Exec(db, "CREATE TABLE `Media` (`DiskId` SHORT NOT NULL, `LastSequence` LONG NOT NULL, `Cabinet` CHAR(255) PRIMARY KEY `DiskId`)");
            Set(db, "Property", Str("Property", "ProductName", true), Str("Value", "Sample"));
            Set(db, "Property", Str("Property", "ProductVersion", true), Str("Value", "1.0.0"));
            // 70000 is above the short range but fits the LONG column; the empty Cabinet reads
            // back as null.
            Set(db, "Media", Num("DiskId", "1", true), Num("LastSequence", "70000"), Str("Cabinet", ""));
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);
        }

        public void Dispose() => File.Delete(msi);

        /// <summary>
        /// Exec and Set fail the test at once on any MSIERROR other than ERROR_SUCCESS.
        /// </summary>
        private static void Exec(IntPtr db, string sql) => Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.ExecuteQuery(db, sql));

        private static void Set(IntPtr db, string table, params DataHelper.SqlConstructor[] values) =>
            Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.SetData(db, table, values));

        /// <summary>
        /// Str and Num build the field descriptions that SetData takes; Type is the text Str or
        /// Num, and key fields are flagged with IsKey.
        /// </summary>
        private static DataHelper.SqlConstructor Str(string field, string value, bool key = false) =>
            new DataHelper.SqlConstructor { Field = field, Type = "Str", Value = value, IsKey = key };

        private static DataHelper.SqlConstructor Num(string field, string value, bool key = false) =>
            new DataHelper.SqlConstructor { Field = field, Type = "Num", Value = value, IsKey = key };

        [Fact]
        public void FacadeReadsPropertiesAndTheSummaryInfoItWrote()
        {
            // As TablesManager does: read the package's summary, fill it, write it back.
            using (var facade = Facade.CreateFacade(msi))
            {
                // The summary is read from the package, changed and written back while this facade
                // is open; the second facade then reads the values back from the file.
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.GetSummaryInfo(out SummaryInfo written));
                written.Codepage = 1252;
                written.Title = "Installation Database";
                written.Author = "Packager";
                written.Schema = 200;
                written.PackageCode = "{11111111-2222-3333-4444-555555555555}";
                written.Platform = "x64";
                written.Languages = new[] { 1033, 1031 };
                written.Compressed = true;
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.SetSummaryInfo(written));
            }

            // A read facade over the same file; for a file that doesn't exist, CreateFacade
            // returns null rather than throwing.
            using (var facade = Facade.CreateFacade(msi, true))
            {
                Assert.Equal("Sample", facade.GetProperty("ProductName"));
                // A property with no row gives null.
                Assert.Null(facade.GetProperty("Missing"));
                // GetAllProperties gives every row of Property as a name and value.
                Assert.Equal(new Dictionary<string, string> { { "ProductName", "Sample" }, { "ProductVersion", "1.0.0" } }, facade.GetAllProperties());
                Assert.True(facade.TablePersistent("Media"));

                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.GetSummaryInfo(out SummaryInfo read));
                Assert.Equal("Installation Database", read.Title);
                Assert.Equal("Packager", read.Author);
                Assert.Equal(200, read.Schema);
                Assert.Equal("{11111111-2222-3333-4444-555555555555}", read.PackageCode);
                Assert.Equal("x64", read.Platform);
                Assert.Equal(new[] { 1033, 1031 }, read.Languages);
                Assert.True(read.Compressed);
                // Flags that were never set read back false.
                Assert.False(read.ShortFilenames || read.AdminImage);
            }

            Assert.Null(Facade.CreateFacade(msi + ".missing", true));
        }

        [Fact]
        public void TheModelReadsTablesRowsAndColumnTypes()
        {
            var package = new Msi();
            package.Load(msi);

            // Table names match case-insensitively, so PROPERTY and media find Property and Media.
            MsiTable property = package.GetTable("PROPERTY");
            Assert.Equal(new[] { "Property", "Value" }, new[] { property.Columns[0].Name, property.Columns[1].Name });
            Assert.Contains(property.Rows, row => (string)row["Property"] == "ProductName" && (string)row["Value"] == "Sample");

            MsiTable media = package.GetTable("media");
            MsiRow disk = Assert.Single(media.Rows);
            // SHORT columns hold short and LONG columns hold int, so the values compare as
            // (short)1 and 70000.
            Assert.Equal(typeof(short), media.Columns["DiskId"].DataType.Type);
            Assert.Equal((short)1, disk["DiskId"]);
            // A row can be indexed by a column object as well as by name.
            Assert.Equal(70000, disk[media.Columns["LastSequence"]]);
            Assert.Null(disk["Cabinet"]);
            // Callers catch this for a package whose table lacks a column.
            Assert.Throws<KeyNotFoundException>(() => disk["Missing"]);

            // An absent table gives null, while a missing file throws MsiOpenDatabaseException.
            Assert.Null(package.GetTable("Registry"));
            Assert.Throws<MsiOpenDatabaseException>(() => new Msi().Load(msi + ".missing"));
        }

        [Fact]
        public void ExecuteBinaryStoresTheFileAsTheRowsStream()
        {
            string icon = Path.GetTempFileName();
            File.WriteAllBytes(icon, new byte[] { 0, 0, 1, 0, 42, 7, 9 });
            // MSIDBOPEN_TRANSACT needs a commit; ExecuteBinary does it, so the handle is closed
            // here with no MsiDatabaseCommit.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            Exec(db, "CREATE TABLE `Icon` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)");
            // As IconRecord does; ExecuteBinary commits.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.ExecuteBinary(db, "SELECT * FROM Icon", "App.ico", icon));
            MSIAPI.MsiCloseHandle(db);
            // Only the temporary source file goes; the stream copied into the package stays and is
            // extracted below.
            File.Delete(icon);

            // The stream as msitools extracts it from the package (table "Icon", key "App.ico").
            var extract = new ProcessStartInfo("msiinfo", $"extract \"{msi}\" Icon.App.ico") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(extract))
            using (var bytes = new MemoryStream())
            {
                // Standard output is read to the end before WaitForExit, so a full pipe can't
                // block the child process.
                process.StandardOutput.BaseStream.CopyTo(bytes);
                process.WaitForExit();
                Assert.Equal(new byte[] { 0, 0, 1, 0, 42, 7, 9 }, bytes.ToArray());
            }
        }

        [Fact]
        public void SetDataReportsAnInsertThatFails()
        {
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            // ProductName is already a row of the table.
            Assert.NotEqual(MSIERROR.ERROR_SUCCESS, DataHelper.SetData(db, "Property", new[] { Str("Property", "ProductName", true), Str("Value", "Other") }));
            // The handle is closed with no commit, so the table stays as the constructor left it.
            MSIAPI.MsiCloseHandle(db);
        }

        [Fact]
        public void SetDataUpdatesAnEmptyNumberAsNull()
        {
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            Exec(db, "CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL, `Display` SHORT, `Level` SHORT NOT NULL PRIMARY KEY `Feature`)");
            Set(db, "Feature", Str("Feature", "Main", true), Num("Display", "2"), Num("Level", "1"));
            // With the last argument true, the row keyed Main is updated: the empty Display text
            // becomes null and Level becomes 3.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.SetData(db, "Feature", new[] { Str("Feature", "Main", true), Num("Display", ""), Num("Level", "3") }, true));
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);

            var package = new Msi();
            package.Load(msi);
            MsiRow feature = Assert.Single(package.GetTable("Feature").Rows);
            Assert.Null(feature["Display"]);
            Assert.Equal((short)3, feature["Level"]);
        }

        [Fact]
        public void FacadeSelectReadsANullNumberAsNull()
        {
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            Exec(db, "CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL, `Display` SHORT, `Level` SHORT NOT NULL PRIMARY KEY `Feature`)");
            // Display is left out of the insert, so it holds null.
            Exec(db, "INSERT INTO `Feature` (`Feature`, `Level`) VALUES ('Main', 1)");
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);

            using (var facade = Facade.CreateFacade(msi, true))
            {
                MSIRecord feature = Assert.Single(facade.Select("Feature"));
                // A null number comes back with no IntegerData and an empty StringData; a set
                // number has its digits as StringData.
                Assert.Null(feature["Display"].IntegerData);
                Assert.Equal("", feature["Display"].StringData);
                Assert.Equal("1", feature["Level"].StringData);
            }
        }

        [Fact]
        public void ExecuteBinaryReportsANameAlreadyStored()
        {
            string icon = Path.GetTempFileName();
            File.WriteAllBytes(icon, new byte[] { 0, 0, 1, 0, 42 });
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            Exec(db, "CREATE TABLE `Icon` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)");
            Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.ExecuteBinary(db, "SELECT * FROM Icon", "App.ico", icon));
            // A second stream under the key App.ico is refused with an error code.
            Assert.NotEqual(MSIERROR.ERROR_SUCCESS, DataHelper.ExecuteBinary(db, "SELECT * FROM Icon", "App.ico", icon));
            MSIAPI.MsiCloseHandle(db);
            File.Delete(icon);
        }

        [Fact]
        public void SetDataInsertsUpdatesAndTakesQuotesAsParameters()
        {
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            // The apostrophes in the value must read back unchanged.
            Set(db, "Property", Str("Property", "Greeting", true), Str("Value", "It's 'quoted'"));
            Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.SetData(db, "Property", new[] { Str("Property", "ProductName", true), Str("Value", "Renamed") }, true));
            // RecordAction.Delete removes the row keyed ProductVersion, so GetProperty then gives
            // null.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, DataHelper.SetData(db, "Property", new[] { Str("Property", "ProductVersion", true), Str("Value", "") }, RecordAction.Delete));
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);

            using (var facade = Facade.CreateFacade(msi, true))
            {
                Assert.Equal("It's 'quoted'", facade.GetProperty("Greeting"));
                Assert.Equal("Renamed", facade.GetProperty("ProductName"));
                Assert.Null(facade.GetProperty("ProductVersion"));
            }
        }
    }
}
