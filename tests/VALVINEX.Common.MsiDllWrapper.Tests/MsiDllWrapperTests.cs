using System;
using System.IO;
using System.Text;
using VALVINEX.Common.MsiDllWrapper;
using WindowsInstaller;
using Record = WindowsInstaller.Record;
using Xunit;

namespace VALVINEX.Common.MsiDllWrapper.Tests
{
    /// <summary>
    /// MSI databases through MSIAPI as the layers call it, and through the WindowsInstaller
    /// interfaces as MsiReader/MsiParsed call them; both land on the msi.dll stand-in.
    /// </summary>
    public class MsiDllWrapperTests : IDisposable
    {
        private readonly string msi = Path.Combine(Path.GetTempPath(), "msistub-" + Guid.NewGuid().ToString("N") + ".msi");

        public void Dispose() => File.Delete(msi);

        private static void Ok(MSIERROR result) => Assert.Equal(MSIERROR.ERROR_SUCCESS, result);

        private static string GetString(IntPtr record, uint field)
        {
            uint size = 0;
            Ok(MSIAPI.MsiRecordGetString(record, field, null, ref size));
            var sb = new StringBuilder((int)++size);
            Ok(MSIAPI.MsiRecordGetString(record, field, sb, ref size));
            return sb.ToString();
        }

        /// <summary>
        /// A new database with a table "Item" (Id, Size, Note), rows inserted through MsiViewModify.
        /// </summary>
        private void CreateMsi(params (string id, int size, string note)[] rows)
        {
            Ok(MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_CREATE, out IntPtr db));
            Ok(MSIAPI.MsiDatabaseOpenView(db, "CREATE TABLE `Item` (`Id` CHAR(72) NOT NULL, `Size` SHORT, `Note` CHAR(255) PRIMARY KEY `Id`)", out IntPtr create));
            Ok(MSIAPI.MsiViewExecute(create, IntPtr.Zero));
            MSIAPI.MsiCloseHandle(create);
            Ok(MSIAPI.MsiDatabaseOpenView(db, "SELECT `Id`, `Size`, `Note` FROM `Item`", out IntPtr view));
            Ok(MSIAPI.MsiViewExecute(view, IntPtr.Zero));
            foreach (var row in rows)
            {
                IntPtr record = MSIAPI.MsiCreateRecord(3);
                Ok(MSIAPI.MsiRecordSetString(record, 1, row.id));
                Ok(MSIAPI.MsiRecordSetInteger(record, 2, row.size));
                Ok(MSIAPI.MsiRecordSetString(record, 3, row.note));
                Assert.Equal(MSIDBERROR.MSIDBERROR_NOERROR, MSIAPI.MsiViewModify(view, MSIMODIFY.MSIMODIFY_INSERT, record));
                MSIAPI.MsiCloseHandle(record);
            }
            MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(view);
            Ok(MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);
        }

        [Fact]
        public void RowsInsertedThroughViewModifyAreReadBackAfterCommitAndReopen()
        {
            CreateMsi(("Readme", 12, "first"), ("App.exe", 300, null));

            Ok(MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_READONLY, out IntPtr db));
            Assert.Equal(MSICONDITION.MSICONDITION_TRUE, MSIAPI.MsiDatabaseIsTablePersistent(db, "Item"));
            Ok(MSIAPI.MsiDatabaseOpenView(db, "SELECT `Id`, `Size`, `Note` FROM `Item` ORDER BY `Size`", out IntPtr view));
            Ok(MSIAPI.MsiViewExecute(view, IntPtr.Zero));
            IntPtr record = IntPtr.Zero;
            Ok(MSIAPI.MsiViewFetch(view, ref record));
            Assert.Equal("Readme", GetString(record, 1));
            Assert.Equal(12, MSIAPI.MsiRecordGetInteger(record, 2));
            Assert.Equal("first", GetString(record, 3));
            MSIAPI.MsiCloseHandle(record);
            Ok(MSIAPI.MsiViewFetch(view, ref record));
            Assert.Equal("App.exe", GetString(record, 1));
            Assert.True(MSIAPI.MsiRecordIsNull(record, 3));
            MSIAPI.MsiCloseHandle(record);
            Assert.Equal(MSIERROR.ERROR_NO_MORE_ITEMS, MSIAPI.MsiViewFetch(view, ref record));
            MSIAPI.MsiCloseHandle(view);
            MSIAPI.MsiCloseHandle(db);
        }

        [Fact]
        public void ViewModifyUpdateChangesTheRowFoundByItsPrimaryKey()
        {
            CreateMsi(("Readme", 12, "first"), ("App.exe", 300, "second"));

            // As Facade/DataHelper do: fetch the row, change a field, MSIMODIFY_UPDATE.
            Ok(MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            Ok(MSIAPI.MsiDatabaseOpenView(db, "SELECT `Id`, `Note` FROM `Item` WHERE `Id` = 'App.exe'", out IntPtr view));
            Ok(MSIAPI.MsiViewExecute(view, IntPtr.Zero));
            IntPtr record = IntPtr.Zero;
            Ok(MSIAPI.MsiViewFetch(view, ref record));
            Ok(MSIAPI.MsiRecordSetString(record, 2, "changed"));
            Assert.Equal(MSIDBERROR.MSIDBERROR_NOERROR, MSIAPI.MsiViewModify(view, MSIMODIFY.MSIMODIFY_UPDATE, record));
            MSIAPI.MsiCloseHandle(record);
            MSIAPI.MsiCloseHandle(view);
            Ok(MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);

            var installer = InstallerFactory.Create();
            Database reopened = installer.OpenDatabase(msi, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
            View check = reopened.OpenView("SELECT `Id`, `Size`, `Note` FROM `Item` ORDER BY `Size`");
            check.Execute();
            Assert.Equal("first", check.Fetch().get_StringData(3));
            Record updated = check.Fetch();
            Assert.Equal("changed", updated[3]);
            Assert.Equal(300, updated.get_IntegerData(2));
            InstallerFactory.Release(reopened);
        }

        [Fact]
        public void TheInstallerInterfacesReadTablesColumnsAndParameters()
        {
            CreateMsi(("Readme", 12, "first"), ("App.exe", 300, null));

            // As MsiReader and PermissionsFill do.
            Installer installer = InstallerFactory.Create();
            Database db = installer.OpenDatabase(msi, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
            Assert.Equal(MsiEvaluateCondition.msiEvaluateConditionTrue, db["Item"]);
            Assert.Equal(MsiEvaluateCondition.msiEvaluateConditionNone, db["Missing"]);
            View view = db.OpenView("SELECT * FROM `Item` WHERE `Id` = ?");
            Record param = installer.CreateRecord(1);
            param.set_StringData(1, "App.exe");
            view.Execute(param);
            Record types = view[MsiColumnInfo.msiColumnInfoTypes];
            Assert.Equal(new[] { "s72", "I2", "S255" }, new[] { types[1], types[2], types[3] });
            Record row = view.Fetch();
            Assert.Equal(3, row.FieldCount);
            Assert.Equal(300, row.get_IntegerData(2));
            Assert.True(row.get_IsNull(3));
            Assert.Null(view.Fetch());
            view.Close();
            InstallerFactory.Release(db);
            InstallerFactory.Release(installer);
        }

        [Fact]
        public void ChangesWithoutCommitLeaveThePackageAsItWas()
        {
            CreateMsi(("Readme", 12, "first"));

            Ok(MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_TRANSACT, out IntPtr db));
            Ok(MSIAPI.MsiDatabaseOpenView(db, "DELETE FROM `Item`", out IntPtr view));
            Ok(MSIAPI.MsiViewExecute(view, IntPtr.Zero));
            MSIAPI.MsiCloseHandle(view);
            MSIAPI.MsiCloseHandle(db);

            Database reopened = InstallerFactory.Create().OpenDatabase(msi, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
            View check = reopened.OpenView("SELECT `Id` FROM `Item`");
            check.Execute();
            Assert.Equal("Readme", check.Fetch()[1]);
            InstallerFactory.Release(reopened);
        }

        [Fact]
        public void ABadQueryGivesTheSyntaxErrorAndAMissingFileDoesNotOpen()
        {
            CreateMsi();
            Ok(MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_READONLY, out IntPtr db));
            Assert.Equal(MSIERROR.ERROR_BAD_QUERY_SYNTAX, MSIAPI.MsiDatabaseOpenView(db, "SELECT FROM WHERE", out _));
            MSIAPI.MsiCloseHandle(db);

            Assert.NotEqual(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi + ".missing", MSIDBOPEN.MSIDBOPEN_READONLY, out _));
            Assert.ThrowsAny<Exception>(() => InstallerFactory.Create().OpenDatabase(msi + ".missing", MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly));
        }
    }
}
