/*
 * Parses and compares column values for MSI tables: directory defaults, file names in "short|long"
 * form, and identifiers. DefaultDir takes the text after the first colon, or the whole text, and
 * wraps it in a Filename. It keeps the raw text so ToString can return it unchanged. Filename uses
 * two regexes to split a short name from a long name, and throws FormatException on text that
 * doesn't fit while checkFormat is on. Identifier forces ids to ASCII and, unless told not to,
 * rewrites invalid ones with underscores or replaces them with a default. All three types compare
 * by value, and their == operators go through Equals.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MSILayer.ColumnDataTypes {
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Text.RegularExpressions;
  using System.Text;

  public class DefaultDir {
    private readonly Filename _dir;
    /// <summary>
    /// Set when the input had a colon, or had no '|' and wasn't "."; ToString then returns it
    /// verbatim, otherwise it rebuilds the text from _dir.
    /// </summary>
    private readonly string _originalText;

    public Filename Dir {
      get {
        return this._dir;
      }
    }

    public DefaultDir(string dirname, bool checkFormat = true) {
      // For example, "a|b:c|d" splits into ["a|b", "c|d"] and _dir is built from "c|d"; any text
      // after a second colon is kept only in _originalText.
      string[] parts = dirname.Split(':');
      if (parts.Length > 1) {
        this._originalText = dirname;
        this._dir = new Filename(parts[1], checkFormat);
      } else if (dirname.IndexOf('|') != -1 || dirname == ".") {
        this._dir = new Filename(dirname, checkFormat);
      } else {
        this._originalText = dirname;
        // Plain names without '|' skip the format check, so a name like "My Dir" is accepted even
        // when checkFormat is true.
        this._dir = new Filename(dirname, false);
      }
    }

    public override bool Equals(object obj) {
      return this.Equals((DefaultDir) obj);
    }

    public override string ToString() {
      return this._originalText ?? this._dir.ToString();
    }

    public bool Equals(DefaultDir obj) {
      if ((object) obj == null)
        return false;
      if ((object) this == (object) obj)
        return true;
      // Only _dir takes part in equality, so "x:App" and "App" are equal because both hold a
      // Filename whose long name is "App".
      return object.Equals(obj._dir, this._dir);
    }

    public override int GetHashCode() {
      return ((this._dir != null ? this._dir.GetHashCode() : 0) * 397) ^ 0;
    }

    public static bool operator ==(DefaultDir left, DefaultDir right) {
      return object.Equals(left, right);
    }

    public static bool operator !=(DefaultDir left, DefaultDir right) {
      return !object.Equals(left, right);
    }
  }
}

namespace MSILayer.ColumnDataTypes {
  public class Filename {
    /// <summary>
    /// Captures the trailing run after an optional '|' up to the end of the input; because that
    /// group is optional, the pattern can also match an empty string at the end.
    /// </summary>
    private static readonly Regex longNameRx = new Regex("\\|?(?<longName>[^\\\\\\?\\|><\\:/\\*\"\\n]{1,65535})?$", RegexOptions.ExplicitCapture);
    /// <summary>
    /// Matches 1 to 12 allowed characters at the start, followed by '|'.
    /// </summary>
    private static readonly Regex shortNameRx = new Regex("^(?<shortName>[^\\\\\\?\\|><\\:/\\*\"+,;=\\[\\]]{1,12})\\|", RegexOptions.ExplicitCapture);
    private readonly string longName;
    private readonly string shortName;
    public Filename(string filename, bool checkFormat = true) {
      if (filename == ".") {
        shortName = longName = filename;
      } else {
        Match shortMatch = shortNameRx.Match(filename);
        Match longMatch = longNameRx.Match(filename);
        // For example, "PROGRA~1|Program Files" gives short "PROGRA~1" and long "Program Files";
        // "AB|" gives short "AB" and an empty long name.
        if (shortMatch.Success && longMatch.Success) {
          shortName = shortMatch.Groups["shortName"].Value;
          longName = longMatch.Groups["longName"].Value;
        } else if (!shortMatch.Success && longMatch.Success) {
          shortName = string.Empty;
          longName = longMatch.Groups["longName"].Value;
          // With no short part, the long capture must equal the whole input. For example, a
          // 19-character prefix before '|' fails the short regex, so only the text after '|' is
          // captured, which differs from the input and throws unless checkFormat is false.
          if (!string.Equals(longName, filename) && checkFormat) {
            throw new FormatException(string.Format("Filename is not in expected format. Filename: '{0}'", filename));
          }
        } else {
          throw new FormatException(string.Format("Filename is not in expected format. Filename: '{0}'", filename));
        }
      }
    }

    /// <summary>
    /// True when there is no separate short name or both names are the same.
    /// </summary>
    public bool IsShort => string.IsNullOrEmpty(Short) || Short == Long;

    public string Long => longName;

    public string PathName => string.IsNullOrEmpty(longName) ? shortName : longName;

    public string Short => shortName;

    public static bool operator ==(Filename left, Filename right) {
      return object.Equals(left, right);
    }

    public static bool operator !=(Filename left, Filename right) {
      return !object.Equals(left, right);
    }

    public override bool Equals(object obj) {
      if (obj == null) {
        return false;
      }
      Filename other = obj as Filename;
      if (other == null) {
        return false;
      }

      return Equals(other);
    }

    public bool Equals(Filename obj) {
      if ((object) obj == null)
        return false;
      if ((object) this == (object) obj)
        return true;
      return object.Equals(obj.shortName, shortName) && object.Equals(obj.longName, longName);
    }

    public override int GetHashCode() {
      return ((shortName != null ? shortName.GetHashCode() : 0) * 397) ^ ((longName != null ? longName.GetHashCode() : 0));
    }

    public override string ToString() {
      // Rebuilds "short|long" only when both parts are non-empty; "." round-trips as itself.
      if (shortName != ".") {
        if (!string.IsNullOrEmpty(longName)) {
          if (!string.IsNullOrEmpty(shortName)) {
            return string.Format("{0}|{1}", shortName, longName);
          } else {
            return longName;
          }
        } else {
          return shortName;
        }
      }
      return ".";
    }
  }
}

namespace MSILayer.ColumnDataTypes {
  public class Identifier {
    /// <summary>
    /// The first character must be a letter or underscore; the rest may be letters, digits,
    /// underscores or dots.
    /// </summary>
    private static readonly Regex reId = new Regex("^[_a-zA-Z][_a-zA-Z\\.\\d]*$");
    private static readonly Regex _reFirstLetter = new Regex("^[_a-zA-Z]");
    /// <summary>
    /// This class leaves out underscore, so Normalize counts each existing underscore as illegal
    /// even though it writes back the same character.
    /// </summary>
    private static readonly Regex _reNextLetter = new Regex("[a-zA-Z\\.\\d]");
    private readonly string _id;
    private static readonly Identifier _targetdir = new Identifier("TARGETDIR");
    /// <summary>
    /// Holds a null id, which ToString reports as an empty string.
    /// </summary>
    private static readonly Identifier _null = new Identifier(null);
    private static readonly Identifier _installdir = new Identifier("INSTALLDIR");

    /// <summary>
    /// A reference to an existing key is kept as it is; a new id is normalized.
    /// </summary>
    public Identifier(string id, bool isReference = false)
      : this(id, "id", isReference) {
    }

    public Identifier(string id, string defaultId, bool noNormalize = false) {
      string normalizedId = id;
      if (normalizedId != null) {
        Encoding ascii = Encoding.ASCII;
        // Round-tripping through ASCII replaces each non-ASCII character with '?', which Normalize
        // then treats as illegal.
        byte[] bytes = ascii.GetBytes(normalizedId);
        normalizedId = ascii.GetString(bytes);
        if (!noNormalize && !reId.Match(normalizedId).Success)
          normalizedId = Identifier.Normalize(normalizedId, defaultId);
      }

      this._id = normalizedId;
    }

    public static Identifier TARGETDIR => _targetdir;

    public static Identifier INSTALLDIR => _installdir;
    public static Identifier NULL => _null;

    public static implicit operator Identifier(string str) {
      return new Identifier(str);
    }

    public static implicit operator string(Identifier id) {
      // A null Identifier converts to an empty string instead of null.
      return (id ?? new Identifier(null)).ToString();
    }

    public static bool IsValidID(string id) {
      return !string.IsNullOrEmpty(id) && reId.IsMatch(id);
    }

    private static string Normalize(string id, string defaultId) {
      if (!_reFirstLetter.Match(id).Success)
        id = "_" + id;
      StringBuilder stringBuilder = new StringBuilder();
      int illegalCount = 0;
      foreach (char ch in id.ToCharArray()) {
        char c = ch;
        if (!_reNextLetter.Match(ch.ToString()).Success) {
          c = '_';
          ++illegalCount;
        }

        stringBuilder.Append(c);
      }

      // At most length minus two characters may be replaced. "9 x" becomes "_9 x", giving two
      // illegal characters in a length of 4, so "_9_x" is kept; "é" becomes "_?" with two illegal
      // characters against a limit of 0, so defaultId is returned.
      int maxIllegalChars = stringBuilder.Length - 2;
      if (maxIllegalChars < 0)
        maxIllegalChars = 0;
      if (illegalCount <= maxIllegalChars)
        return stringBuilder.ToString();
      return defaultId;
    }

    public override bool Equals(object obj) {
      return ((Identifier) obj)._id == this._id;
    }

    public bool Equals(Identifier obj) {
      if ((object) obj == null)
        return false;
      if ((object) this == (object) obj)
        return true;
      return object.Equals(obj._id, this._id);
    }

    public static bool operator ==(Identifier x, Identifier y) {
      if ((object) x == null && (object) y == null)
        return true;
      if ((object) x == null && (object) y != null)
        return false;
      // Reached when x is not null; Equals(Identifier) returns false for a null y.
      return x.Equals(y);
    }

    public static bool operator !=(Identifier x, Identifier y) {
      return !(x == y);
    }

    public override int GetHashCode() {
      // A null id hashes to 0, matching the NULL instance.
      if (this._id == null)
        return 0;
      return this._id.GetHashCode();
    }

    public override string ToString() {
      return this._id ?? string.Empty;
    }
  }
}
