/*
 * Models one value under a virtual registry key of a package: a value type, the data held as a
 * .NET object that matches that type, and a 16-bit attribute word whose 0x0040 bit marks encoded
 * data and whose 0x0002 bit marks deletion. Values are built either from a type with a default or
 * caller-supplied payload, or from a packed table entry whose raw bytes are decoded by type;
 * GetRawValueKind packs the type and attributes back into that entry form. The Data setter checks
 * each payload against the current ValueType, so ChangeValueType switches the type first and then
 * stores converted data. Edits to data, type or flags throw while the owning package reports it is
 * saving. Marking a value deleted first blanks it to an empty REG_NONE blob.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lorvevo.LibV.Data
{
    /// <summary>
    /// Represents a value associated with a registry key.
    /// </summary>
    public class VirtualizedRegistryValue : VirtualizedRegistryEntry, IDisposable
    {
        /// <summary>
        /// Runtime type follows ValueType: ParseableString for REG_SZ and REG_EXPAND_SZ,
        /// ParseableString[] for REG_MULTI_SZ, uint for both DWORD kinds, ulong for REG_QWORD, and
        /// byte[] for the remaining kinds. The Data setter rejects payloads of any other type for
        /// the current kind.
        /// </summary>
        private Object _data;
        /// <summary>
        /// Only set by Dispose(bool); nothing else in the class reads it.
        /// </summary>
        private bool disposed;
        private VirtualizedRegistryValueKind _valueType;
        /// <summary>
        /// Upper 16 bits of the packed table entry (see GetRawValueKind). The bit 0x0040 backs
        /// DataIsEncoded and the bit 0x0002 backs IsDeleted; other bits are carried through
        /// unchanged.
        /// </summary>
        internal ushort Attributes { get; set; }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the VirtualizedRegistryValue class.
        /// </summary>
        /// <param name="name">Name of the virtualized registry value.</param>
        /// <param name="valueType">Type of the registry value to initialize for.</param>
        /// <param name="parentPackage">Package containing the registry value.</param>
        public VirtualizedRegistryValue(string name, VirtualizedRegistryValueKind valueType, AppVPackage parentPackage)
            : base(name, parentPackage)
        {
            // Checked after the base constructor has already received parentPackage, because the
            // switch below needs parentPackage.Parser.
            if (parentPackage == null)
            {
                throw new ArgumentNullException(@"parentPackage");
            }

            // Type is set before any data so the defaults below match it.
            ValueType = valueType;

            switch (ValueType)
            {
                case VirtualizedRegistryValueKind.REG_SZ:
                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                    // String kinds start as a ParseableString built from null rather than as a
                    // null reference, so later casts to ParseableString in ChangeValueType
                    // succeed.
                    _data = new ParseableString(null, true, parentPackage.Parser, ParseContext.VirtualRegistry);
                    break;

                case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                    // An empty ParseableString array, so REG_MULTI_SZ data is never null after
                    // construction.
                    _data = new List<ParseableString>(0).ToArray();
                    break;

                case VirtualizedRegistryValueKind.REG_DWORD:
                    _data = (uint)0;
                    break;
                case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                    _data = (uint)0;
                    break;

                case VirtualizedRegistryValueKind.REG_QWORD:
                    _data = (ulong)0;
                    break;

                case VirtualizedRegistryValueKind.REG_NONE:
                case VirtualizedRegistryValueKind.REG_BINARY:
                case VirtualizedRegistryValueKind.REG_LINK:
                case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                    _data = new byte[0];
                    break;
            }
        }

        /// <summary>
        /// Initializes a new instance of the VirtualizedRegistryValue class and supplies the initial value of the registry value.
        /// </summary>
        /// <param name="name">Name of the virtualized registry value.</param>
        /// <param name="valueType">Type of the registry value to initialize for.</param>
        /// <param name="valueData">Initial data to put into the registry value.</param>
        /// <param name="parentPackage">Package containing the value.</param>
        public VirtualizedRegistryValue(string name, VirtualizedRegistryValueKind valueType, Object valueData, AppVPackage parentPackage)
            : base(name, parentPackage)
        {
            if (parentPackage == null)
            {
                throw new ArgumentNullException(@"parentPackage");
            }

            ValueType = valueType;

            // Same defaults as the other public constructor; they are in place before Data is
            // assigned, so a caller payload that the setter rejects ends in an exception instead
            // of a half-built value.
            switch (ValueType)
            {
                case VirtualizedRegistryValueKind.REG_SZ:
                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                    _data = new ParseableString(null, true, parentPackage.Parser, ParseContext.VirtualRegistry);
                    break;

                case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                    _data = new List<ParseableString>(0).ToArray();
                    break;

                case VirtualizedRegistryValueKind.REG_DWORD:
                    _data = (uint)0;
                    break;
                case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                    _data = (uint)0;
                    break;

                case VirtualizedRegistryValueKind.REG_QWORD:
                    _data = (ulong)0;
                    break;

                case VirtualizedRegistryValueKind.REG_NONE:
                case VirtualizedRegistryValueKind.REG_BINARY:
                case VirtualizedRegistryValueKind.REG_LINK:
                case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                    _data = new byte[0];
                    break;
            }

            // Goes through the Data setter, so valueData must fit valueType (for example a uint
            // for REG_DWORD or REG_QWORD, a string for REG_SZ) or ArgumentOutOfRangeException is
            // thrown; the setter also sets DataIsEncoded for string payloads.
            Data = valueData;
        }

        /// <summary>
        /// Initializes a new instance of the VirtualizedRegistryValue class based off of a table entry.
        /// </summary>
        /// <param name="name">Name of the value to create.</param>
        /// <param name="attr">Attributes of the value to create.</param>
        /// <param name="data">Raw value data, converted according to the value type.</param>
        /// <param name="parentPackage">Package containing the value.</param>
        internal VirtualizedRegistryValue(string name, uint attr, byte[] data, AppVPackage parentPackage)
            : base(name, parentPackage)
        {
            // The low byte is the type and the high 16 bits are the attributes; bits 8 to 15 are
            // dropped. For attr 0x00420001 the type is 0x01 and the attributes are 0x0042, so both
            // the encoded bit 0x0040 and the deleted bit 0x0002 are set.
            uint typeAttr = attr & 0x000000ff;
            uint attributes = (attr & 0xffff0000) >> 16;
            ValueType = (VirtualizedRegistryValueKind)typeAttr;

            switch (ValueType)
            {
                case VirtualizedRegistryValueKind.REG_SZ:
                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                    // Encoding.Unicode reads the bytes as UTF-16 little-endian; trailing NUL
                    // terminators are trimmed before the text is wrapped.
                    _data = new ParseableString(Encoding.Unicode.GetString(data).TrimEnd('\0'), true, parentPackage.Parser, ParseContext.VirtualRegistry);
                    break;

                case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                    {
                        string stringData = Encoding.Unicode.GetString(data);
                        string[] tokens = stringData.TrimEnd('\0').Split('\0');
                        // The terminators are trimmed first, so "a\0b\0\0" gives a and b. Data
                        // with no strings splits into one empty token, which is dropped.
                        if (tokens.Length == 1 && tokens[0].Length == 0)
                            Array.Resize(ref tokens, 0);

                        // Each token becomes its own ParseableString; an empty middle token from
                        // "a\0\0b" stays as an empty string.
                        List<ParseableString> strings = new List<ParseableString>(tokens.Length);

                        foreach (string s in tokens)
                        {
                            ParseableString str = new ParseableString(s, true, GetParser(VariableParser.IsX64), ParseContext.VirtualRegistry);
                            strings.Add(str);
                        }

                        _data = strings.ToArray();
                    }
                    break;

                case VirtualizedRegistryValueKind.REG_DWORD:
                    // Reads the first four bytes in machine byte order; BitConverter throws if
                    // fewer than four bytes are given.
                    _data = BitConverter.ToUInt32(data, 0);
                    break;
                case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                    {
                        // Swaps bytes 0 with 3 and 1 with 2 in the caller's array itself, then
                        // reads in machine order. On a little-endian machine the bytes 12 34 56 78
                        // become 78 56 34 12 and yield 0x12345678.
                        byte b = data[0];
                        data[0] = data[3];
                        data[3] = b;

                        b = data[1];
                        data[1] = data[2];
                        data[2] = b;

                        _data = BitConverter.ToUInt32(data, 0);
                    }
                    break;

                case VirtualizedRegistryValueKind.REG_QWORD:
                    // Needs at least eight bytes, read in machine byte order.
                    _data = BitConverter.ToUInt64(data, 0);
                    break;

                case VirtualizedRegistryValueKind.REG_NONE:
                case VirtualizedRegistryValueKind.REG_BINARY:
                case VirtualizedRegistryValueKind.REG_LINK:
                case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                    // The caller's array is kept as is, not copied, so later changes to it show
                    // through Data.
                    _data = data;
                    break;

                default:
                    break;
            }

            // Assigned straight from the table, so DataIsEncoded and IsDeleted reflect the stored
            // flags; the Data setter is not used here, so no saving check or encoding detection
            // runs.
            Attributes = (ushort)attributes;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the type of this value.
        /// </summary>
        public VirtualizedRegistryValueKind ValueType
        {
            get
            {
                // The internal setter changes only the type tag; code that calls it must also
                // store data of the matching runtime type, as ChangeValueType and BlankOut do.
                return _valueType;
            }
            internal set
            {
                _valueType = value;
            }
        }

        #endregion Properties

        #region Misc methods

        /// <summary>
        /// Gets the native data to be saved to the manifest composition table (type + attrs).
        /// </summary>
        /// <returns>The type + attrs.</returns>
        internal uint GetRawValueKind()
        {
            // Inverse of the table-entry constructor: type in the low bits, attributes shifted
            // into the upper 16 bits. Type 0x04 with attributes 0x0040 packs to 0x00400004.
            uint typeAttr = (uint)ValueType;
            uint attrsAttr = (uint)Attributes << 16;

            return typeAttr | attrsAttr;
        }

        /// <summary>
        /// Changes the value type of an existing registry value.
        /// </summary>
        /// <param name="targetType">The new type which the value data should be coerced to.</param>
        public void ChangeValueType(VirtualizedRegistryValueKind targetType)
        {
            // Checked before anything changes, so a refused call leaves type and data as they
            // were.
            if ((Package != null) && (Package.IsSaving))
            {
                throw new InvalidOperationException("Package is currently saving, cannot change registry value properties.");
            }

            VirtualizedRegistryValueKind original = ValueType;
            // Must happen before the Data assignments below, because the setter validates each
            // payload against the new type; assigning first would be rejected. If the value is
            // marked deleted, the setter ignores those assignments and only the type changes.
            ValueType = targetType;

            // The outer switch picks the source kind and each inner switch the target; a target
            // inside the same group hits a no-op case or no case at all and keeps the data.
            switch (original)
            {
                case VirtualizedRegistryValueKind.REG_SZ:
                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                    switch (targetType)
                    {
                        case VirtualizedRegistryValueKind.REG_SZ:
                        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                            break;

                        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                            // A copy of the single string becomes the only element; the
                            // ParseableString[] branch of the setter then rebuilds it again from
                            // its Encoded text.
                            Data = new ParseableString[] { ((ParseableString)Data).Clone() };
                            break;

                        case VirtualizedRegistryValueKind.REG_DWORD:
                        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                            // String text is not parsed into numbers or bytes; numeric and binary
                            // targets start from zero or empty.
                            Data = (uint)0;
                            break;

                        case VirtualizedRegistryValueKind.REG_QWORD:
                            Data = (ulong)0;
                            break;

                        case VirtualizedRegistryValueKind.REG_NONE:
                        case VirtualizedRegistryValueKind.REG_BINARY:
                        case VirtualizedRegistryValueKind.REG_LINK:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                        case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                            Data = new byte[0];
                            break;
                    }
                    break;

                case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                    switch (targetType)
                    {
                        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                            break;

                        case VirtualizedRegistryValueKind.REG_SZ:
                        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                            {
                                ParseableString[] multiStrings = (ParseableString[])Data;
                                // Only the first string survives; the rest are dropped. An empty
                                // array gives an empty string.
                                Data = (multiStrings.Length > 0)
                                           ? multiStrings[0]
                                           : new ParseableString(null, true, Package, ParseContext.VirtualRegistry);
                            }
                            break;

                        case VirtualizedRegistryValueKind.REG_DWORD:
                        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                            Data = (uint)0;
                            break;

                        case VirtualizedRegistryValueKind.REG_QWORD:
                            Data = (ulong)0;
                            break;

                        case VirtualizedRegistryValueKind.REG_NONE:
                        case VirtualizedRegistryValueKind.REG_BINARY:
                        case VirtualizedRegistryValueKind.REG_LINK:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                        case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                            Data = new byte[0];
                            break;
                    }
                    break;

                case VirtualizedRegistryValueKind.REG_DWORD:
                case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                    switch (targetType)
                    {
                        case VirtualizedRegistryValueKind.REG_DWORD:
                        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                            break;

                        case VirtualizedRegistryValueKind.REG_SZ:
                        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                            // Numbers become their invariant-culture decimal text, so 42 becomes
                            // "42" regardless of locale.
                            Data = new ParseableString(((uint)Data).ToString(CultureInfo.InvariantCulture), true, Package, ParseContext.VirtualRegistry);
                            break;

                        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                            Data = new ParseableString[] { new ParseableString(((uint)Data).ToString(CultureInfo.InvariantCulture), true, Package, ParseContext.VirtualRegistry) };
                            break;

                        case VirtualizedRegistryValueKind.REG_QWORD:
                            // Widening is lossless: 0xFFFFFFFF becomes 0x00000000FFFFFFFF.
                            Data = (ulong)(uint)Data;
                            break;

                        case VirtualizedRegistryValueKind.REG_NONE:
                        case VirtualizedRegistryValueKind.REG_BINARY:
                        case VirtualizedRegistryValueKind.REG_LINK:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                        case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                            // Four bytes in machine byte order, which the REG_DWORD branch further
                            // down reads back to the same number.
                            Data = BitConverter.GetBytes((uint)Data);
                            break;
                    }
                    break;

                case VirtualizedRegistryValueKind.REG_QWORD:
                    switch (targetType)
                    {
                        case VirtualizedRegistryValueKind.REG_SZ:
                        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                            Data = new ParseableString(((ulong)Data).ToString(CultureInfo.InvariantCulture), true, Package, ParseContext.VirtualRegistry);
                            break;

                        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                            Data = new ParseableString[] { new ParseableString(((ulong)Data).ToString(CultureInfo.InvariantCulture), true, Package, ParseContext.VirtualRegistry) };
                            break;

                        case VirtualizedRegistryValueKind.REG_DWORD:
                        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                            // Keeps only the low 32 bits: 0x100000005 becomes 5.
                            Data = (uint)((ulong)Data & 0xffffffff);
                            break;

                        case VirtualizedRegistryValueKind.REG_NONE:
                        case VirtualizedRegistryValueKind.REG_BINARY:
                        case VirtualizedRegistryValueKind.REG_LINK:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                        case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                            // Eight bytes in machine byte order.
                            Data = BitConverter.GetBytes((ulong)Data);
                            break;
                    }
                    break;

                case VirtualizedRegistryValueKind.REG_NONE:
                case VirtualizedRegistryValueKind.REG_BINARY:
                case VirtualizedRegistryValueKind.REG_LINK:
                case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                    switch (targetType)
                    {
                        case VirtualizedRegistryValueKind.REG_BINARY:
                        case VirtualizedRegistryValueKind.REG_LINK:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                        case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                        case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                            break;

                        case VirtualizedRegistryValueKind.REG_SZ:
                        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                            // Blob contents are not decoded as text; the string starts empty.
                            Data = new ParseableString(null, true, Package, ParseContext.VirtualRegistry);
                            break;

                        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                            // Unlike the conversion from an empty REG_MULTI_SZ, this gives one
                            // empty string rather than none.
                            Data = new ParseableString[] { new ParseableString(null, true, Package, ParseContext.VirtualRegistry) };
                            break;

                        case VirtualizedRegistryValueKind.REG_DWORD:
                        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                            // Blobs of at least 4 bytes are converted, reading the first 4 in
                            // machine byte order; shorter blobs and null become zero.
                            if ((Data != null) && (((byte[])Data).Length >= 4))
                            {
                                Data = BitConverter.ToUInt32((byte[])Data, 0);
                            }
                            else
                            {
                                Data = (uint)0;
                            }
                            break;

                        case VirtualizedRegistryValueKind.REG_QWORD:
                            // Reads 8 bytes for a 64-bit value; shorter blobs and null are left
                            // as they are.
                            if ((Data != null) && (((byte[])Data).Length >= 8))
                            {
                                Data = BitConverter.ToUInt64((byte[])Data, 0);
                            }
                            break;
                    }
                    break;
            }
        }

        #endregion Misc methods

        #region Value-specific properties

        /// <summary>
        /// Gets or sets the data of a registry value.
        /// </summary>
        public Object Data
        {
            get
            {
                return _data;
            }

            set
            {
                // Checked before the deleted test, so writes during a save throw even on deleted
                // values.
                if ((Package != null) && (Package.IsSaving))
                {
                    throw new InvalidOperationException("Package is currently saving, cannot change registry value contents.");
                }

                // A deleted value keeps its blanked data; every later assignment is silently
                // ignored, including the ones made by ChangeValueType.
                if (IsDeleted)
                {
                    return;
                }

                // need to handle specific value datatype too :(
                if (value is String)
                {
                    // The type check is in each branch; a null value matches no branch and ends in
                    // the final throw.
                    if ((ValueType != VirtualizedRegistryValueKind.REG_SZ) && (ValueType != VirtualizedRegistryValueKind.REG_EXPAND_SZ))
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing strings");
                    }

                    String v = value as String;
                    // Plain strings pass false as the second argument, while the
                    // ParseableString-based branches below pass their Encoded text with true.
                    ParseableString data = new ParseableString(v, false, GetParser(VariableParser.IsX64), ParseContext.VirtualRegistry);

                    // The flag is set whenever the encoded and unencoded forms of the stored text
                    // differ, and cleared when they match.
                    DataIsEncoded = !(String.Compare(data.Unencoded, data.Encoded) == 0);

                    _data = data;
                }
                else if (value is String[])
                {
                    if (ValueType != VirtualizedRegistryValueKind.REG_MULTI_SZ)
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing multi-strings");
                    }

                    String[] strings = value as String[];

                    List<ParseableString> parseableStrings = new List<ParseableString>(strings.Length);

                    bool hasEncodedStrings = false;

                    // The flag is set if any one element has differing forms; an empty array
                    // clears it.
                    foreach (String str in strings)
                    {
                        ParseableString pStr = new ParseableString(str, false, GetParser(VariableParser.IsX64), ParseContext.VirtualRegistry);
                        hasEncodedStrings |= !(String.Compare(pStr.Unencoded, pStr.Encoded) == 0);

                        parseableStrings.Add(pStr);
                    }

                    _data = parseableStrings.ToArray();

                    DataIsEncoded = hasEncodedStrings;
                }
                else if (value is ReadOnlyParseableString)
                {
                    if ((ValueType != VirtualizedRegistryValueKind.REG_SZ) && (ValueType != VirtualizedRegistryValueKind.REG_EXPAND_SZ))
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing strings");
                    }

                    // Tested before the ParseableString branch so a read-only input is copied into
                    // a new ParseableString from its Encoded text instead of being stored as
                    // given.
                    ParseableString data = new ParseableString((value as ReadOnlyParseableString).Encoded, true, GetParser(VariableParser.IsX64), ParseContext.VirtualRegistry);

                    DataIsEncoded = !(String.Compare(data.Unencoded, data.Encoded) == 0);

                    _data = data;
                }
                else if (value is ParseableString)
                {
                    if ((ValueType != VirtualizedRegistryValueKind.REG_SZ) && (ValueType != VirtualizedRegistryValueKind.REG_EXPAND_SZ))
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing strings");
                    }

                    // Stored by reference without a copy, so later edits to the caller's object
                    // change this value too.
                    ParseableString str = (ParseableString)value;

                    DataIsEncoded = !(String.Compare(str.Unencoded, str.Encoded) == 0);

                    _data = str;
                }
                else if (value is ReadOnlyParseableString[])
                {
                    if (ValueType != VirtualizedRegistryValueKind.REG_MULTI_SZ)
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing multi-strings");
                    }

                    ReadOnlyParseableString[] strings = value as ReadOnlyParseableString[];

                    List<ParseableString> parseableStrings = new List<ParseableString>(strings.Length);

                    bool hasEncodedStrings = false;

                    foreach (ReadOnlyParseableString str in strings)
                    {
                        // Each element is rebuilt from its Encoded text with this value's parser,
                        // so the stored array shares no objects with the input.
                        ParseableString pStr = new ParseableString(str.Encoded, true, GetParser(VariableParser.IsX64), ParseContext.VirtualRegistry);
                        hasEncodedStrings |= !(String.Compare(pStr.Unencoded, pStr.Encoded) == 0);

                        parseableStrings.Add(pStr);
                    }

                    _data = parseableStrings.ToArray();

                    DataIsEncoded = hasEncodedStrings;
                }
                else if (value is ParseableString[])
                {
                    if (ValueType != VirtualizedRegistryValueKind.REG_MULTI_SZ)
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing multi-strings");
                    }

                    ParseableString[] strings = value as ParseableString[];
                    List<ParseableString> parseableStrings = new List<ParseableString>(strings.Length);

                    bool hasEncodedStrings = false;

                    foreach (ParseableString str in strings)
                    {
                        // Even plain ParseableString elements are rebuilt here, unlike the single
                        // ParseableString branch, which keeps the caller's object.
                        ParseableString pStr = new ParseableString(str.Encoded, true, GetParser(VariableParser.IsX64), ParseContext.VirtualRegistry);
                        hasEncodedStrings |= !(String.Compare(pStr.Unencoded, pStr.Encoded) == 0);

                        parseableStrings.Add(pStr);
                    }

                    _data = parseableStrings.ToArray();

                    DataIsEncoded = hasEncodedStrings;
                }
                else if (value is UInt32)
                {
                    // A uint is also accepted for REG_QWORD and is widened to ulong there.
                    if ((ValueType != VirtualizedRegistryValueKind.REG_DWORD) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_QWORD))
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing unsigned integer");
                    }

                    // The cast to Object keeps the two arms of the conditional from being unified
                    // to one numeric type, so a REG_DWORD value stays boxed as uint.
                    _data = (ValueType == VirtualizedRegistryValueKind.REG_QWORD)
                                ? (Object)(UInt64)(UInt32)value
                                : (UInt32)value;
                }
                else if (value is UInt64)
                {
                    // A ulong is accepted only for REG_QWORD; it is never narrowed for the DWORD
                    // kinds.
                    if (ValueType != VirtualizedRegistryValueKind.REG_QWORD)
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing unsigned long");
                    }

                    _data = (UInt64)value;
                }
                else if (value is byte[])
                {
                    // All six blob kinds accept a byte array, REG_NONE included; the array is
                    // stored by reference.
                    if ((ValueType != VirtualizedRegistryValueKind.REG_BINARY) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_LINK) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_RESOURCE_LIST) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST) &&
                        (ValueType != VirtualizedRegistryValueKind.REG_NONE))
                    {
                        throw new ArgumentOutOfRangeException("value", @"Incompatible value type for storing byte array");
                    }

                    _data = value;
                }
                else
                {
                    // Reached for null and for any other runtime type such as int or long, even
                    // when the number would fit.
                    throw new ArgumentOutOfRangeException("value", @"Unsupported value data to store for the specified value type");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the contents of the registry value are encoded.
        /// </summary>
        public virtual bool DataIsEncoded
        {
            get
            {
                // Bit 0x0040 of the attribute word; it is stored in the table entry, so
                // GetRawValueKind carries it.
                return ((Attributes & 0x0040) == 0x0040);
            }

            internal set
            {
                if ((Package != null) && (Package.IsSaving))
                {
                    throw new InvalidOperationException("Package is currently saving, cannot change registry value properties.");
                }

                if (value)
                {
                    Attributes |= 0x0040;
                }
                else
                {
                    // Forcing the bit on and then XOR-ing it clears only that bit: 0x0042 becomes
                    // 0x0002, and 0x0002 stays 0x0002.
                    Attributes |= 0x0040;
                    Attributes = (ushort)(Attributes ^ 0x0040);
                }
            }
        }

        #endregion Value-specific properties

        #region Value-specific methods

        /// <summary>
        /// Erases the registry value's type, resets it to REG_NONE, sets the value to a 0-valued 32-bit binary blob.
        /// Used when the value is marked as deleted.
        /// </summary>
        private void BlankOut()
        {
            // The type is switched first so that the Data setter accepts the byte array.
            ValueType = VirtualizedRegistryValueKind.REG_NONE;
            // Four zero bytes; this runs before the deleted bit is set, since the Data setter
            // ignores writes once IsDeleted is true.
            Data = new byte[4];
        }

        #endregion Value-specific methods

        #region Base class overridden methods

        /// <summary>
        /// Gets or sets whether the entry has been deleted.
        /// </summary>
        public override bool IsDeleted
        {
            get
            {
                // Bit 0x0002 of the attribute word, the same bit the table-entry constructor reads
                // from attr bit 0x00020000.
                return ((Attributes & 0x0002) == 0x0002);
            }

            set
            {
                if ((Package != null) && (Package.IsSaving))
                {
                    throw new InvalidOperationException("Package is currently saving, cannot change registry value properties.");
                }

                if (value)
                {
                    // Blanking must come before the bit is set; the other order would make the
                    // Data assignment in BlankOut a no-op.
                    BlankOut();  // we have to do this to get rid of the data attached to these if we delete the value
                    Attributes |= 0x0002;
                }
                else
                {
                    // Clearing the bit the same way as DataIsEncoded does; the type and data
                    // erased by BlankOut are not restored.
                    Attributes |= 0x0002;
                    Attributes = (ushort)(Attributes ^ 0x0002);
                }
            }
        }

        /// <summary>
        /// Gets the path of the registry key containing the value, or an empty path if there is none.
        /// </summary>
        public ParseableString Path
        {
            get
            {
                // A new read-only empty string is made on each call when the value has no parent
                // key.
                return ((Parent == null)
                            ? new ReadOnlyParseableString(String.Empty, false, Package, ParseContext.VirtualRegistry)
                            : Parent.Path);
            }
        }

        /// <summary>
        ///  Dispose.
        /// </summary>
        public void Dispose()
        {
            // Only records that disposal happened; no data or package state is released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected dispose.
        /// </summary>
        /// <param name="disposing">Whether we are disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are harmless: after the first, the flag is already set and nothing
            // else runs.
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        #endregion Base class overridden methods
    }
}
