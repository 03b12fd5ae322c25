/*
 * Wraps the version text of a File row and orders it by a parsed System.Version, while keeping the
 * text for display and for conversion back to string. Implicit conversions in both directions let
 * it stand in for a string. The comparison operators, Equals and GetHashCode all use the parsed
 * value rather than the text.
 */
using System;

namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// The Version column of the File table. Text that is no version (a companion file key, an
    /// empty cell) compares as 0.0.0.0 but keeps its text.
    /// </summary>
    public class MsiFileVersion : IComparable<MsiFileVersion>, IComparable
    {
        private readonly string text;
        private readonly System.Version version;

        public MsiFileVersion(string version)
        {
            text = version ?? string.Empty;
            // Version.TryParse needs at least two parts, so text without a dot gets ".0" added:
            // "5" parses as 5.0.
            var toParse = text.Contains(".") ? text : text + ".0";
            if (!System.Version.TryParse(toParse, out this.version))
            {
                this.version = new System.Version(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// The version text as written in the package.
        /// </summary>
        public string Version
        {
            get { return text; }
        }

        public static implicit operator MsiFileVersion(string version)
        {
            return new MsiFileVersion(version);
        }

        public static implicit operator string(MsiFileVersion version)
        {
            // A null instance converts to a null string, not an empty one.
            return version == null ? null : version.text;
        }

        public int CompareTo(MsiFileVersion other)
        {
            // A null argument sorts below any instance.
            return other == null ? 1 : version.CompareTo(other.version);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as MsiFileVersion);
        }

        public static bool operator >(MsiFileVersion a, MsiFileVersion b) { return Compare(a, b) > 0; }
        public static bool operator <(MsiFileVersion a, MsiFileVersion b) { return Compare(a, b) < 0; }
        public static bool operator >=(MsiFileVersion a, MsiFileVersion b) { return Compare(a, b) >= 0; }
        public static bool operator <=(MsiFileVersion a, MsiFileVersion b) { return Compare(a, b) <= 0; }

        private static int Compare(MsiFileVersion a, MsiFileVersion b)
        {
            // Lets the operators take null on either side: null equals null and sorts below any
            // version, so null < "1.0" is true.
            return ReferenceEquals(a, null) ? (ReferenceEquals(b, null) ? 0 : -1) : a.CompareTo(b);
        }

        public override bool Equals(object obj)
        {
            var other = obj as MsiFileVersion;
            // The text is ignored here: "01.2" and "1.2" are equal because both parse to 1.2.
            return other != null && version.Equals(other.version);
        }

        public override int GetHashCode()
        {
            return version.GetHashCode();
        }

        public override string ToString()
        {
            return text;
        }
    }
}
