using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace MSILayer.ColumnDataTypes {
  /// <summary>
  /// The version and language of a file, as the File table's Version and Language columns hold them.
  /// </summary>
  public static class FileInfoWinAPI {
    /// <summary>
    /// The language given when none is known: 0, language neutral.
    /// </summary>
    private const string NeutralLanguage = "0";

    private static readonly byte[] translationKey = Encoding.Unicode.GetBytes("Translation\0");

    /// <summary>
    /// The binary file version of the version resource, e.g. "6.1.7601.17514"; empty for a file
    /// without one.
    /// </summary>
    public static string GetFileVersion(string path) {
      FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
      // The version string may be missing while the binary version is there.
      if (string.IsNullOrEmpty(info.FileVersion) && info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0) {
        return string.Empty;
      }

      return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    /// <summary>
    /// The language id of the version resource's first translation, e.g. "1033"; null for a file
    /// without one, and the neutral language for no file.
    /// </summary>
    public static string GetFileLanguageLCIDString(string path) {
      if (path == null) {
        return NeutralLanguage;
      }

      // The VarFileInfo entry "Translation" holds DWORDs (language, code page); its value starts at
      // the next 32-bit boundary after the key.
      byte[] data = File.ReadAllBytes(path);
      for (int i = 0; i + translationKey.Length + 6 <= data.Length; i += 2) {
        int j = 0;
        while (j < translationKey.Length && data[i + j] == translationKey[j]) {
          j++;
        }

        if (j == translationKey.Length) {
          int valueOffset = (i + translationKey.Length + 3) & ~3;
          return valueOffset + 2 <= data.Length ? BitConverter.ToUInt16(data, valueOffset).ToString(CultureInfo.InvariantCulture) : null;
        }
      }

      return null;
    }
  }
}
