using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lorvevo.LibV.Data
{
    /// <summary>
    /// A string with an encoded (tokenised) and a decoded form.
    /// </summary>
    public interface IParseableString
    {
        string Encoded { get; }

        string Unencoded { get; }
    }

    /// <summary>
    /// Base of registry keys and values: a name, the key holding it and the owning package.
    /// </summary>
    public abstract class VirtualizedRegistryEntry : AppVPackageObjectBase
    {
        private ParseableString _name;

        internal VirtualizedRegistryEntry(AppVPackage package)
        {
            Package = package;
        }

        /// <summary>
        /// The name is given in plain form and encoded with the package's parser; without a
        /// package it stays unset (the derived constructors then refuse the null package).
        /// </summary>
        internal VirtualizedRegistryEntry(string name, AppVPackage package)
            : this(package)
        {
            if (package != null)
                _name = new ReadOnlyParseableString(name, false, package.Parser, ParseContext.VirtualRegistry);
        }

        /// <summary>
        /// Renaming an entry that already sits in a key moves it under its new name there.
        /// </summary>
        public ParseableString Name
        {
            get { return _name; }
            set
            {
                bool alreadyExists;
                if (Parent != null && _name != null && value != null
                    && !Parent.RenameEntry(this, _name.Encoded ?? string.Empty, value.Encoded ?? string.Empty, out alreadyExists) && alreadyExists)
                    throw new ArgumentException("An entry with this name already exists in the key");
                _name = value;
            }
        }

        public VirtualizedRegistryKey Parent { get; internal set; }

        public AppVPackage Package
        {
            get { return GetPackage(); }
            internal set { SetPackage(value); }
        }

        public abstract bool IsDeleted { get; set; }

        /// <summary>The package's parser (a parser of this machine without a package).</summary>
        internal VariableParser GetParser(bool is64Bit)
        {
            return Package != null && Package.Parser != null ? Package.Parser : VariableParser.CreateParser(null);
        }
    }

    /// <summary>
    /// Read-only view of the keys or values of a key.
    /// </summary>
    public class RegistryEntriesCollection<T> : ReadOnlyCollection<T> where T : VirtualizedRegistryEntry
    {
        internal RegistryEntriesCollection(IEnumerable<T> entries)
            : base(new List<T>(entries))
        {
        }
    }
}
