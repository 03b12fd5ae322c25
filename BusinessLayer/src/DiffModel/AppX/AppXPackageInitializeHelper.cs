/*
 * Turns user or product text into values an AppX package accepts. InitPackageName filters and
 * shortens a package name, FixVersion pads a parsed version to four parts, and
 * InitPackagePublisher turns a publisher string into a distinguished name. The three functions are
 * independent and keep no state; on empty input each returns empty or returns the input unchanged.
 */
using BusinessLayer.DiffModel.AppV;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BusinessLayer.DiffModel.AppX
{
    public static class AppXPackageInitializeHelper
    {
        /// <summary>
        /// Matches one or more "ATTR=value" pairs joined by ", ". ATTR is a listed key or a dotted
        /// OID such as "OID.2.5.4.3", and the value either avoids , + = ' &lt; &gt; # ; or is
        /// single-quoted. For example "CN=Foo, O=Bar" matches and "Foo Bar" does not.
        /// </summary>
        private const string MsixManifestPublisherPattern =
            "^(CN|L|O|OU|E|C|S|STREET|T|G|I|SN|DC|SERIALNUMBER|(OID\\.(0|[1-9][0-9]*)(\\.(0|[1-9][0-9]*))+))" +
            "=(([^,+=\\'<>#;])+|\\'.*\\')" +
            "(, " +
            "((CN|L|O|OU|E|C|S|STREET|T|G|I|SN|DC|SERIALNUMBER|(OID\\.(0|[1-9][0-9]*)(\\.(0|[1-9][0-9]*))+))" +
            "=(([^,+=\\'<>#;])+|\\'.*\\')))*$";

        private static string publisherPrefix = "CN=";

        public static string InitPackageName(string inputName)
        {
            if (string.IsNullOrEmpty(inputName))
                return string.Empty;

            // Keeps only ASCII letters, digits, '.' and '-'; for example "My App (x64)" becomes
            // "MyAppx64".
            inputName = new string(inputName.Where(c => (c < 128 && Char.IsLetterOrDigit(c)) || c == '.' || c == '-').ToArray());

            // Drops trailing characters one at a time while
            // ApplicationModelHelper.CheckReservedSymbols rejects the name or it ends with '.',
            // but never below one character. For example "App.." loses its dots, while "." stays
            // ".". An empty filtered string skips the loop and is returned as is.
            while ((!ApplicationModelHelper.CheckReservedSymbols(inputName) || inputName.EndsWith(".")) && inputName.Length > 1)
            {
                inputName = inputName.Substring(0, inputName.Length - 1);
            }

            // The 50-character cap is applied only after the trimming loop.
            if (inputName.Length > 50)
            {
                inputName = inputName.Substring(0, 50);
            }

            return inputName;
        }


        public static string FixVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
                return version;

            if (System.Version.TryParse(version, out var versionObj))
            {
                var fixed_major = versionObj.Major == -1 ? 0 : versionObj.Major;
                var fixed_minor = versionObj.Minor == -1 ? 0 : versionObj.Minor;
                var fixed_build = versionObj.Build == -1 ? 0 : versionObj.Build;
                var fixed_revision = versionObj.Revision == -1 ? 0 : versionObj.Revision;

                return new System.Version(fixed_major, fixed_minor, fixed_build, fixed_revision).ToString();
            }
            else
            {
                return version;
            }
        }

        public static string InitPackagePublisher(string inputName)
        {
            if (string.IsNullOrEmpty(inputName))
                return string.Empty;

            // Ensure we don't have leadning or trailing empty space
            inputName = inputName.Trim();

            // Add the 'CN=' prefix if the input name does not fit the Regex for Publisher and lacks the prefix
            if (!Regex.IsMatch(inputName, MsixManifestPublisherPattern) && !inputName.StartsWith(publisherPrefix))
            {
                inputName = publisherPrefix + inputName;
            }

            // The cap is applied after the "CN=" prefix is added, so the 8192 limit counts the
            // prefix.
            if (inputName.Length > 8192)
            {
                inputName = inputName.Substring(0, 8192);
            }

            return inputName;
        }
    }
}
