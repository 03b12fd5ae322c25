/*
 * Composite key for verb rows, pairing an extension string with a verb string. It can be built
 * from parts, from a VerbRecord or from an "Extension Verb" string, and compares by value for
 * hashing.
 */
using System;

namespace BusinessLayer.Tables.Registry
{
    internal class VerbKey: IEquatable<VerbKey>
    {
        private readonly string extension;
        private readonly string verb;

        public VerbKey(string extensionId, string verbId)
        {
            extension = extensionId;
            verb = verbId;
        }

        public VerbKey(VerbRecord record)
        {
            extension = record.Extension_;
            verb = record.Verb;
        }

        public VerbKey(string id)
        {
            // Needs exactly two parts split on single spaces: "txt open" gives extension txt and
            // verb open. A verb containing a space cannot be parsed this way.
            var items = id.Split(' ');
            if (items.Length != 2)
            {
                throw new ArgumentException("ID should be in format \"Extension Verb\"", nameof(id));
            }
            extension = items[0];
            verb = items[1];
        }

        public string Extension
        {
            get { return extension; }
        }

        public string Verb
        {
            get { return verb; }
        }

        /// <summary>
        /// Equality compares extension and verb.
        /// </summary>
        public bool Equals(VerbKey other)
        {
            return extension == other.extension && verb == other.verb;
        }

        public override int GetHashCode()
        {
            return extension.GetHashCode() ^ verb.GetHashCode();
        }
    }
}
