/*
 * Composite key for type library rows, made of a LibID string, a Component Identifier and a
 * language string. It can be built from parts, from a TypeLibRecord or from a space-separated
 * string, and compares by value.
 */
using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    internal class TypeLibKey: IEquatable<TypeLibKey>
    {
        private readonly string libid;
        private readonly Identifier component;
        private readonly string language;

        public TypeLibKey(string libidGuid, string languageId, Identifier componentId)
        {
            libid = libidGuid;
            language = languageId;
            component = componentId;
        }

        public TypeLibKey(TypeLibRecord record)
        {
            libid = record.LibID;
            language = record.Language;
            component = record.Component_;
        }

        /// <summary>
        /// The string form orders its parts LibId, Component, Language, while the three-argument
        /// constructor takes language before component. For example, "L C G" sets component C and
        /// language G.
        /// </summary>
        public TypeLibKey(string id)
        {
            var items = id.Split(' ');
            if (items.Length != 3)
            {
                throw new ArgumentException("ID should be in format \"LibId Component Language\"", nameof(id));
            }

            libid = items[0];
            component = new Identifier(items[1]);
            language = items[2];
        }

        public string LibId
        {
            get { return libid; }
        }

        public Identifier Component
        {
            get { return component; }
        }

        public string Language
        {
            get { return language; }
        }

        /// <summary>
        /// Equality compares LibId, Component and Language; null throws.
        /// </summary>
        public bool Equals(TypeLibKey other)
        {
            // Strings compare with ==, which is ordinal and case-sensitive, so LibIDs "ABC" and
            // "abc" make different keys.
            return libid == other.libid && Equals(component, other.component) && language == other.language;
        }

        public override int GetHashCode()
        {
            return libid.GetHashCode() ^ component.GetHashCode() ^ language.GetHashCode();
        }
    }
}
