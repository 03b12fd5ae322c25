/*
 * Checks the column value types, the column type parsers, the error formatter, the licence service
 * and the integrity launcher, each through its public calls alone. Every test builds its own
 * input, so none depends on another or on shared state. The licence test writes one temporary key
 * file and deletes it in a finally block, even when an assertion fails.
 */
using System;
using System.IO;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.Utils.IntegrityCheckSupport;
using VALVINEX.Common.Utils.LicenseChecking;
using Xunit;

namespace MsiLayers.Tests
{
    /// <summary>
    /// The rules of the MSI layers and the common utilities that need no msi.dll.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ColumnValuesCompareByTypeAndTextAndAgainstStringsByText()
        {
            // AppID: a string compared with a Formatted column compares the text.
            bool sameText = "srv".Equals(new Formatted("srv"));
            Assert.True(sameText);
            // Two values of the same column type with the same text are equal under ==.
            Assert.True(new Formatted("a") == new Formatted("a"));
            // The column type is part of equality: a Formatted and a Condition holding the same
            // text are not equal.
            Assert.False(new Formatted("a").Equals(new Condition("a")));
            // A null text comes back as an empty string rather than null.
            Assert.Equal(string.Empty, new Condition(null).ToString());

            // A parameterless Guid gets a fresh value, so two new instances differ, and it prints
            // in upper case inside braces.
            var componentId = new MSILayer.ColumnDataTypes.Guid();
            Assert.Matches("^\\{[0-9A-F]{8}(-[0-9A-F]{4}){3}-[0-9A-F]{12}\\}$", componentId.ToString());
            Assert.NotEqual(componentId, new MSILayer.ColumnDataTypes.Guid());

            // A reference to an existing key stays as it is; a new id is normalized.
            Assert.Equal("my driver", new Identifier("my driver", isReference: true).ToString());
            // A new id has its space turned into an underscore, while a reference keeps the text
            // so it still matches the key.
            Assert.Equal("my_driver", new Identifier("my driver", isReference: false).ToString());
        }

        [Fact]
        public void ColumnTypesParseFromTheirMsiForm()
        {
            // The case of the type letter sets nullability: "I2" gives a short that is not
            // required, while lower-case "s72" is required.
            var nullableShort = new MsiDataModel.MsiColumnInfo("I2");
            Assert.Equal(typeof(short), nullableShort.Type);
            Assert.False(nullableShort.IsRequired);
            Assert.Equal(typeof(int), new MsiDataModel.MsiColumnInfo("i4").Type);
            Assert.Equal(typeof(string), new MsiDataModel.MsiColumnInfo("L255").Type);
            Assert.Equal(typeof(Stream), new MsiDataModel.MsiColumnInfo("v0").Type);
            Assert.True(new MsiDataModel.MsiColumnInfo("s72").IsRequired);
            // An unknown type letter throws rather than falling back to a default type.
            Assert.Throws<FormatException>(() => new MsiDataModel.MsiColumnInfo("x72"));

            // The second argument marks the column as a key; upper-case "L0" is a nullable
            // localizable string.
            var localizable = new MSIColumnInfo("L0", true);
            Assert.Equal(MSIColumnInfo.ColumnType.StringLocalizable, localizable.Type);
            Assert.True(localizable.IsNullable && localizable.IsKey);
            // An unsupported integer width maps to Undefined, but a trailing space in the type
            // text throws a FormatException.
            Assert.Equal(MSIColumnInfo.ColumnType.Undefined, new MSIColumnInfo("i3", false).Type);
            Assert.Throws<FormatException>(() => new MSIColumnInfo("s72 ", false));
        }

        [Fact]
        public void ErrorRecordsAreFormattedFromTheirTemplate()
        {
            // Numbered fields fill the template of error 2228: field 2 is the database, 3 the
            // table and 4 the query.
            Assert.Equal("Database: C:\\a.msi. Unknown table 'Foo' in SQL query: SELECT * FROM Foo.",
                ErrorFormatter.Format("1: 2228 2: C:\\a.msi 3: Foo 4: SELECT * FROM Foo"));
            Assert.Equal("Database: C:\\a.msi. Table does not exist: Foo.",
                ErrorFormatter.Format("1: 2205 2: C:\\a.msi 3: Foo"));
            // No template for the number, or no number: the text comes back as it is.
            Assert.Equal("1: 9999 2: x 3: y", ErrorFormatter.Format("1: 9999 2: x 3: y"));
            // Text without the "1: number" form is returned as it is.
            Assert.Equal("plain", ErrorFormatter.Format("plain"));
        }

        [Fact]
        public void TheLicenceServiceRefusesAMissingOrMadeUpKey()
        {
            // A random name in the temp folder gives a path with no file, so nothing is saved and
            // nothing is licensed.
            var missing = new LicenseCheckService(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".lic"));
            Assert.False(missing.IsSavedLicenseExists());
            Assert.False(missing.IsSavedKeyValidAndLicenseIsActive());
            Assert.False(missing.Details.IsLicensed);

            string file = Path.GetTempFileName();
            try
            {
                // The trailing newline is dropped when the key is read back, as SavedKey shows.
                File.WriteAllText(file, "ABCD-EFGH-IJKL-MNOP\n");
                var madeUp = new LicenseCheckService(file);
                Assert.True(madeUp.IsSavedLicenseExists());
                Assert.Equal("ABCD-EFGH-IJKL-MNOP", madeUp.SavedKey);
                Assert.False(madeUp.IsSavedKeyValid());
                // A key that only has the four-group shape fails the structure check too, not just
                // the saved-key check.
                Assert.False(madeUp.IsLicenseStructureValidAndLicenseIsActive("ABCD-EFGH-IJKL-MNOP"));
                Assert.False(madeUp.Details.IsLicensed);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TheIntegrityLauncherRefusesASectionThatIsNotStored()
        {
            // Asking for a section with no stored code throws ArgumentOutOfRangeException, for
            // both the generator and the editor launchers.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.OpenPackage, new object()));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                IntegrityCheckerLauncher.InvokeEditorStoredCode(EditorLaunchTargets.RegistryTab, new object()));
        }
    }
}
