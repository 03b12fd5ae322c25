/*
 * Checks that a package folder path names an existing directory the process can write to. It does
 * this by creating and deleting a test subdirectory and a test file inside it. A null, empty or
 * missing path gives the does-not-exist message. Any failure while probing gives the access-needed
 * message.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Validation rule for text box of package folder configuration
    /// </summary>
    public class ConfigPackageFolderValidationRule : ValidationRule
    {

        #region Public

        /// <summary>
        /// Validates value if its a right folder
        /// </summary>
        /// <param name="value">Value which will be validated</param>
        /// <param name="cultureInfo">Culture in which was called this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var errMsg = Messages.GetText("configuration_PackageFolderDoesntExist");

            if (value == null)
            {
                return new ValidationResult(false, errMsg);
            }

            string path = value as string;

            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, errMsg);
            }

            var dir = new ZlpDirectoryInfo(path);
            if (!dir.Exists)
            {
                return new ValidationResult(false, errMsg);
            }

            bool isValid = false;
            try
            {
                // Actually creating a subfolder tests whether directories can be made here, and
                // Delete(true) removes it again recursively.
                var subTempDir = dir.CreateSubdirectory("CheckingPermissions");
                subTempDir.Delete(true);

                // The second probe tests file creation. Any exception here is swallowed, including
                // the one thrown for a non-writable stream, and leaves isValid false.
                var f = new ZlpFileInfo(path + "\\CheckingPermissions.txt");
                var stream = f.OpenCreate();
                if (!stream.CanWrite)
                    throw new Exception("");
                stream.Close();
                f.Delete();

                isValid = true;
            }
            catch { }

            // Reaching this with isValid still false means one of the probe steps threw, so the
            // message asks for access rather than saying the folder is missing.
            if (!isValid)
            {
                return new ValidationResult(false, Messages.GetText("configuration_PackageFolderAccessNeeded"));
            }

            return new ValidationResult(true, null);


        }

        #endregion Public

    }
}
