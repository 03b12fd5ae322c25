using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using App.SftEncoding;
using LorveVo.LibV.Exceptions;

namespace LorveVo.LibV.Structures
{
    /// <summary>
    /// The base class for the virtual registry key and value entries.
    /// </summary>
    public abstract class VirtualRegistryEntry
    {
        /// <summary>
        /// The configuration that the virtual registry key or value is
        /// added to.
        /// </summary>
        protected internal VirtualEnvironmentConfiguration _parentEnvironment;

        /// <summary>
        /// Backing variable for the Name property; stores the name
        /// without any decoding being applied to it.
        /// </summary>
        protected String _name;

        /// <summary>
        /// Backing variable for the Name property; stores the name in a
        /// decoded form, which may include an end-of-string character.
        /// </summary>
        protected String _decodedName;

        /// <summary>
        /// Backing variable for the Path property; stores the full path
        /// of the virtual registry key or value, including the key or
        /// value name, without any decoding or additions being applied
        /// to it.
        /// </summary>
        private String _rawPath;

        /// <summary>
        /// Backing variable for the Path property; stores the full path
        /// of the virtual registry key or value in a decoded form, which
        /// may include an end-of-string character.
        /// </summary>
        private String _decodedPath;

        /// <summary>
        /// Attributes that the virtual registry key or value are with
        /// regard to.
        /// </summary>
        protected VirtualRegistryAttributes _registryAttributes;

        /// <summary>
        /// Flags that apply only to the value of the Path and Name
        /// properties; in particular, they are used to store whether
        /// those properties have encoded values present.
        /// </summary>
        private VirtualRegistryIMStatusAttributes _intermediateValueEncodingStatus;

        /// <summary>
        /// Gets or sets the attributes that this virtual registry key
        /// or value is defined with.
        /// </summary>
        public VirtualRegistryAttributes RegistryAttributes
        {
            get
            {
                return _registryAttributes;
            }
            set
            {
                _registryAttributes = value;
            }
        }

        /// <summary>
        /// Gets or (internally) sets the intermediate value encoding
        /// status encountered for the value of this virtual registry
        /// entry.
        /// </summary>
        public VirtualRegistryIMStatusAttributes IntermediateValueEncodingStatus
        {
            get
            {
                return _intermediateValueEncodingStatus;
            }
            internal set
            {
                _intermediateValueEncodingStatus = value;
            }
        }

        /// <summary>
        /// The date and time when the key or value entry was
        /// last written.
        /// </summary>
        protected DateTime _lastWrite;

        /// <summary>
        /// Gets or (internally) sets the date and time when the key or
        /// value entry was last written.
        /// </summary>
        public DateTime LastWritten
        {
            get
            {
                return _lastWrite;
            }
            internal set
            {
                _lastWrite = value;
            }
        }

        #region Events
        /// <summary>
        /// Internal event handler storage variable that's invoked when a
        /// change is made to the virtual registry entry.
        /// </summary>
        private EventHandler<RenameEventArgs> _entryChanged;

        /// <summary>
        /// Internal event with explicit add and remove methods that is
        /// raised when the virtual registry entry changes.
        /// </summary>
        internal event EventHandler<RenameEventArgs> Changed
        {
            add
            {
                EventHandler<RenameEventArgs> prev, curr;
                do
                {
                    prev = _entryChanged;
                    curr = (EventHandler<RenameEventArgs>)
                        Delegate.Combine(prev, value);
                }
                while (Interlocked.CompareExchange(
                           ref _entryChanged, curr, prev) != prev);
            }

            remove
            {
                EventHandler<RenameEventArgs> prev, curr;
                do
                {
                    prev = _entryChanged;
                    curr = (EventHandler<RenameEventArgs>)
                        Delegate.Remove(prev, value);
                }
                while (Interlocked.CompareExchange(
                           ref _entryChanged, curr, prev) != prev);
            }
        }

        /// <summary>
        /// Internal method to allow events to be triggered in derived
        /// classes.
        /// </summary>
        /// <param name="e">The event data to pass to the handlers.
        /// </param>
        internal void OnChanged(RenameEventArgs e)
        {
            if (_entryChanged != null)
            {
                _entryChanged(this, e);
            }
        }
        #endregion

        /// <summary>
        /// Gets the decoded name of the virtual registry entry.
        /// </summary>
        public String Name
        {
            get
            {
                if (_name == null)
                {
                    return null;
                }

                if (_decodedName == null)
                {
                    _decodedName = 
                        ((_intermediateValueEncodingStatus &
                          VirtualRegistryIMStatusAttributes.
                              NameOrPathHasEncodedValues) ==
                         VirtualRegistryIMStatusAttributes.
                             NameOrPathHasEncodedValues) ?
                        (_parentEnvironment != null) ?
                        IntermediateValueManager.Version(
                            _parentEnvironment.FileformatVersion).DecodeString(
                                _name) :
                        IntermediateValueManager.Version(
                            SftFileformatVersion.Unknown).DecodeString(
                                _name) :
                        _name;
                }

                return _decodedName;
            }
        }

        /// <summary>
        /// Gets or sets the raw virtual name for the virtual registry
        /// entry.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Setting this property to a different name results in the
        /// cached decoded name being cleared.
        /// </para>
        /// </remarks>
        public String RawName
        {
            get
            {
                return _name;
            }
            internal set
            {
                _name = value;
                _decodedName = null;
            }
        }

            /// <summary>
            /// Gets the decoded virtual path of the virtual registry
            /// entry or the empty string if the entry is located in the root.
            /// </summary>
            public String Path
        {
            get
            {
                if (_rawPath == null)
                {
                    return null;
                }

                if (_decodedPath == null)
                {
                    _decodedPath =
                        ((_intermediateValueEncodingStatus &
                          VirtualRegistryIMStatusAttributes.
                              NameOrPathHasEncodedValues) ==
                         VirtualRegistryIMStatusAttributes.
                             NameOrPathHasEncodedValues) ?
                        (_parentEnvironment != null) ?
                        IntermediateValueManager.Version(
                            _parentEnvironment.FileformatVersion).DecodeString(
                                RawPath) :
                        IntermediateValueManager.Version(
                            SftFileformatVersion.Unknown).DecodeString(
                                RawPath) :
                        _rawPath;
                }

                return _decodedPath;
            }
        }

        /// <summary>
        /// Gets or sets the raw virtual path for the virtual registry entry.
        /// The raw path specifies the full path of the virtual entry,
        /// including the virtual name of the entry.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Setting this property to a different path results in the cached
        /// decoded path being cleared.
        /// </para>
        /// </remarks>
        public String RawPath
        {
            get
            {
                return _rawPath;
            }
            protected internal set
            {
                _rawPath = value;
                _decodedPath = null;
            }
        }


        /// <summary>
        /// The status of the registry entry with regard to being part of
        /// the system registry, as explicitly defined.
        /// </summary>
        private bool _inExplicitSystemRegistry;

        /// <summary>
        /// Gets or sets whether this registry entry is explicitly defined as
        /// being part of the system registry.
        /// </summary>
        public bool InExplicitSystemRegistry
        {
            get
            {
                return _inExplicitSystemRegistry;
            }
            internal set
            {
                _inExplicitSystemRegistry = value;

                if (value)
                {
                    _inImplicitSystemRegistry = true;
                }
            }
        }

        /// <summary>
        /// The status of the registry entry with regard to being part of
        /// the user registry, as explicitly defined.
        /// </summary>
        private bool _inExplicitUserRegistry;

        /// <summary>
        /// Gets or sets whether this registry entry is explicitly defined as
        /// being part of the user registry.
        /// </summary>
        public bool InExplicitUserRegistry
        {
            get
            {
                return _inExplicitUserRegistry;
            }
            internal set
            {
                _inExplicitUserRegistry = value;

                if (value)
                {
                    _inImplicitUserRegistry = true;
                    _inExplicitSystemRegistry = false;
                    _inImplicitSystemRegistry = false;
                }
                else
                {
                    _inImplicitUserRegistry = false;
                    InExplicitSystemRegistry = true;
                }
            }
        }

        /// <summary>
        /// The status of the registry entry with regard to being part of
        /// the system registry, as implicitly defined.
        /// </summary>
        private bool _inImplicitSystemRegistry;

        /// <summary>
        /// Gets or sets whether this registry entry is implicitly defined as
        /// being part of the system registry.
        /// </summary>
        public bool InImplicitSystemRegistry
        {
            get
            {
                return _inImplicitSystemRegistry;
            }
            internal set
            {
                _inImplicitSystemRegistry = value;
            }
        }

        /// <summary>
        /// The status of the registry entry with regard to being part of
        /// the user registry, as implicitly defined.
        /// </summary>
        private bool _inImplicitUserRegistry;

        /// <summary>
        /// Gets or sets whether this registry entry is implicitly defined as
        /// being part of the user registry.
        /// </summary>
        public bool InImplicitUserRegistry
        {
            get
            {
                return _inImplicitUserRegistry;
            }
            internal set
            {
                _inImplicitUserRegistry = value;
            }
        }

        /// <summary>
        /// The status of the registry entry with regard to being part of
        /// the main registry.
        /// </summary>
        protected bool _inMainRegistry;

        /// <summary>
        /// Gets or sets whether this registry entry is explicitly defined as
        /// being part of the main (ie both system AND user) registry.
        /// </summary>
        public bool InMainRegistry
        {
            get
            {
                return _inMainRegistry;
            }
            internal set
            {
                _inMainRegistry = value;
            }
        }

        /// <summary>
        /// The parent key of the registry entry.
        /// </summary>
        protected VirtualRegistryKey _parentKey;

        /// <summary>
        /// Gets or sets the parent virtual registry key of the registry entry.
        /// </summary>
        public VirtualRegistryKey Parent
        {
            get
            {
                return _parentKey;
            }
            internal set
            {
                _parentKey = value;
            }
        }

        /// <summary>
        /// Detect if an entry is part of the user registry; the values of
        /// the system registry properties and the user registry properties
        /// are modified accordingly.
        /// </summary>
        internal void UpdateRegistryFlags()
        {
            // inherit directly from enclosing user path
            if (_parentKey != null &&
                _parentKey.InExplicitUserRegistry)
            {
                InExplicitUserRegistry = true;
            }
            else
            {
                InExplicitUserRegistry = false;
            }

            // a key whose name or path has encoded values is part of the
            // user registry
            if (this is VirtualRegistryKey &&
                (((VirtualRegistryKey)this).IntermediateValueEncodingStatus &
                 VirtualRegistryIMStatusAttributes.
                     NameOrPathHasEncodedValues) ==
                VirtualRegistryIMStatusAttributes.
                    NameOrPathHasEncodedValues)
            {
                InExplicitUserRegistry = true;
            }

            // check if we are a key, else go directly to value
            if (this is VirtualRegistryKey)
            {
                VirtualRegistryKey key = (VirtualRegistryKey)this;

                foreach (VirtualRegistryValue value in key.Values)
                {
                    if (value.InExplicitUserRegistry)
                    {
                        InImplicitUserRegistry = true;
                    }

                    // values inherit the user registry status of the key
                    if (InExplicitUserRegistry)
                    {
                        value.InExplicitUserRegistry = true;
                    }
                }

                // must take care of any default value also
                if (key.Default != null)
                {
                    if (key.Default.InExplicitUserRegistry)
                    {
                        key.InImplicitUserRegistry = true;
                    }
                }

                return;
            }

            // finally, consider the value itself
            VirtualRegistryValue regvalue = this as VirtualRegistryValue;
            if (regvalue == null)
            {
                return;
            }

            // must be of string or multi-string type
            if (regvalue.ValueType !=
                    Microsoft.Win32.RegistryValueKind.String &&
                regvalue.ValueType !=
                    Microsoft.Win32.RegistryValueKind.ExpandString &&
                regvalue.ValueType !=
                    Microsoft.Win32.RegistryValueKind.MultiString)
            {
                return;
            }

            // must have encoded values
            if ((regvalue.IntermediateValueEncodingStatus &
                 VirtualRegistryIMStatusAttributes.DataHasEncodedValues) !=
                VirtualRegistryIMStatusAttributes.DataHasEncodedValues)
            {
                return;
            }

            // must have data
            if (regvalue.RawData == null)
            {
                return;
            }

            // finally, decode the data and look for any macro that only exists
            // in the user registry
            if ((_parentEnvironment != null) ?
                IntermediateValueManager
                    .Version(_parentEnvironment.FileformatVersion)
                    .IsDataOnlyForUserRegistry(
                        regvalue.RawData,
                        regvalue.IntermediateOffsets) :
                IntermediateValueManager
                    .Version(SftFileformatVersion.Unknown)
                    .IsDataOnlyForUserRegistry(
                        regvalue.RawData,
                        regvalue.IntermediateOffsets))
            {
                InExplicitUserRegistry = true;

                if (_parentKey != null)
                {
                    _parentKey.InImplicitUserRegistry = true;
                }
            }
        }

        /// <summary>
        /// Returns an unsigned 32-bit integer as found at a given position in
        /// a given array.
        /// </summary>
        /// <param name="data">The array containing the unsigned integer.
        /// </param>
        /// <param name="offset">The position in the array where the unsigned
        /// integer is located.
        /// </param>
        /// <returns>An unsigned 32-bit integer.</returns>
        internal static uint ReadUInt32(Byte[] data, int offset)
        {
            return BitConverter.ToUInt32(
                data, offset);
        }

        /// <summary>
        /// Returns a virtual registry key or value data contained at a given
        /// position in a given array. The convention on how to interpret the
        /// object returned is that the value type descibes the type of the
        /// return; a value type of string or expand-string denotes that a
        /// string (a String) is returned; a value type of multi-string
        /// denotes that an array of strings (a String[]) is returned; a value
        /// type of binary denotes that binary data (a Byte[]) is returned; a
        /// value type of dword denotes that an unsigned 32-bit integer (a
        /// uint) is returned; and finally, a value type of qword denotes that
        /// a unsigned 64-bit integer (a ulong) is returned. Any other value
        /// type will return a null reference.
        /// </summary>
        /// <param name="data">The array containing the key or value data.
        /// </param>
        /// <param name="offset">The position in the array where the key or
        /// value data is located.
        /// </param>
        /// <param name="length">The length of the key or value
        /// data.
        /// </param>
        /// <param name="valueType">The type of the key or value data.</param>
        /// <param name="intermediateValueEncoded">Whether a terminating null
        /// character is trimmed off string data.</param>
        /// <param name="intermediateOffsets">Receives the intermediate value
        /// offsets stored ahead of string data, if any.</param>
        /// <returns>An object.</returns>
        private static object GetValueDataAtOffset(
            Byte[] data,
            uint offset,
            uint length,
            Microsoft.Win32.RegistryValueKind valueType,
            bool intermediateValueEncoded,
            out IList<int> intermediateOffsets)
        {
            intermediateOffsets = null;

            // sanity check first
            if (data == null)
            {
                return null;
            }
            if (offset > data.Length)
            {
                throw new SftParsingException(
                    "Value data offset in virtual registry " +
                    "value is out-of-bounds", null);
            }

            int offs = (int)offset, len = (int)length;

            switch (valueType)
            {
                case Microsoft.Win32.RegistryValueKind.String:
                case Microsoft.Win32.RegistryValueKind.ExpandString:
                case Microsoft.Win32.RegistryValueKind.MultiString:
                    {
                        // data starting with two bytes of value 1 carries a
                        // table of intermediate value offsets ahead of the
                        // string itself
                        if (data[offs] == 1 &&
                            data[offs + 1] == 1)
                        {
                            int count = BitConverter.ToInt32(data, offs + 2);
                            if (count < 0 ||
                                count > (data.Length - offs - 6) / 4)
                            {
                                throw new SftParsingException(
                                    "Intermediate value offset count in " +
                                    "virtual registry value is " +
                                    "out-of-bounds", null);
                            }
                            intermediateOffsets = new List<int>(count);
                            for (int i = 0; i < count; i++)
                            {
                                intermediateOffsets.Add(
                                    BitConverter.ToInt32(
                                        data, offs + 6 + i * 4));
                            }

                            int headerLength = 6 + count * 4;
                            offs += headerLength;
                            len -= headerLength;
                        }

                        // get data
                        string stringData =
                            System.Text.Encoding.Unicode.GetString(
                                data,
                                offs,
                                len);

                        // trim off string terminating null char if present
                        if (intermediateValueEncoded)
                        {
                            if (stringData.EndsWith("\0"))
                            {
                                stringData = stringData.Substring(
                                    0, stringData.Length - 1);
                            }
                        }

                        if (valueType ==
                            Microsoft.Win32.RegistryValueKind.MultiString)
                        {
                            String[] multiStringSplitData =
                                stringData.Split(new[] { '\0' });
                            return multiStringSplitData;
                        }

                        // return result
                        return stringData;
                    }

                case Microsoft.Win32.RegistryValueKind.Binary:
                    {
                        // get data
                        byte[] binaryData = new byte[len];
                        System.Buffer.BlockCopy(
                            data, offs, binaryData, 0, len);
                        return binaryData;
                    }

                case Microsoft.Win32.RegistryValueKind.DWord:
                // big-endian double word
                case (Microsoft.Win32.RegistryValueKind)5:
                    {
                        // get data
                        uint intData = BitConverter.ToUInt32(data, offs);
                        return intData;
                    }

                case Microsoft.Win32.RegistryValueKind.QWord:
                    {
                        // get data
                        ulong intData = BitConverter.ToUInt64(data, offs);
                        return intData;
                    }

                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Factory method that constructs a virtual registry key or value
        /// object based on a given SFT file data at a given position.
        /// </summary>
        /// <param name="data">The array containing the key or value to
        /// construct.</param>
        /// <param name="offset">The position in the array where the key or
        /// value to construct is located.</param>
        /// <returns>A virtual registry key or value object, or a null
        /// reference if the entry has no name.</returns>
        internal static VirtualRegistryEntry ParseEntry(
            Byte[] data, int offset)
        {
            // consider the relevant fields
            VirtualRegistryEntry obj;
            bool isKey;

            uint ttype = BitConverter.ToUInt32(data, offset + 8);
            switch (ttype)
            {
                case 1:
                    {
                        obj = new VirtualRegistryKey();
                        isKey = true;
                        break;
                    }
                case 2:
                    {
                        obj = new VirtualRegistryValue();
                        isKey = false;
                        break;
                    }
                default:
                    {
                        throw new SftParsingException(
                            "Unexpected virtual registry entry type " +
                            "encountered", null);
                    }
            }

            uint nameOffset = BitConverter.ToUInt32(
                data, offset + 0);

            if (nameOffset == 0)
            {
                return null;
            }

            uint pathOffset = BitConverter.ToUInt32(data, offset + 12);
            uint pathLength = BitConverter.ToUInt32(data, offset + 16);
            obj._rawPath = System.Text.Encoding.Unicode.GetString(
                data, offset + (int)pathOffset, (int)pathLength);

            int lastPath = obj._rawPath.LastIndexOf('\\');

            if (lastPath >= 0)
            {
                obj._name = obj._rawPath.Substring(lastPath + 1);
            }
            else
            {
                obj._name = obj._rawPath;
            }

            // check if we have data
            uint dataOffset = BitConverter.ToUInt32(data, offset + 20);
            uint dataLength = BitConverter.ToUInt32(data, offset + 24);
            uint attributes = BitConverter.ToUInt32(data, offset + 28);
            obj._registryAttributes =
                (VirtualRegistryAttributes)attributes;
            
            // intermediate value encoded?
            var ivEncoding = data[offset + 48];
            obj.IntermediateValueEncodingStatus =
                (VirtualRegistryIMStatusAttributes)ivEncoding;

            // last write
            try
            {
                obj._lastWrite = DateTime.FromFileTimeUtc(
                    BitConverter.ToInt64(data, offset + 32));
            }
            catch
            {
                // an invalid date is ignored and left unset
            }

            // we can now obtain value type and then apply the last bits
            // to know if we can actually load the data...
            var typeValue = (Microsoft.Win32.RegistryValueKind)
                BitConverter.ToInt32(data, offset + 40);

            if (!isKey)
            {
                ((VirtualRegistryValue)obj).ValueType = typeValue;
            }

            object objData = null;
            IList<int> objIntermediateOffsets = null;
            if (dataOffset != 0)
            {
                objData = GetValueDataAtOffset(
                    data,
                    (uint)(offset + dataOffset),
                    dataLength,
                    typeValue,
                    true,
                    out objIntermediateOffsets);
            }

            // a key holds its data in a default value
            if (objData != null)
            {
                if (!isKey)
                {
                    ((VirtualRegistryValue)obj).RawData = objData;
                    ((VirtualRegistryValue)obj).IntermediateOffsets =
                        objIntermediateOffsets;
                }
                else
                {
                    var tempRegValue = new VirtualRegistryValue();
                    tempRegValue.ValueType = typeValue;
                    tempRegValue._name = null;
                    tempRegValue.RawData = objData;
                    tempRegValue.IntermediateOffsets = objIntermediateOffsets;
                    tempRegValue.IntermediateValueEncodingStatus = obj.IntermediateValueEncodingStatus;
                    ((VirtualRegistryKey)obj).Default = tempRegValue;
                }
            }

            // return result
            return obj;
        }

        /// <summary>
        /// Factory method that constructs a virtual registry key or value
        /// object based on an entry array and a separate string and data
        /// pool at a given position.
        /// </summary>
        /// <param name="data">The array containing the key or value to
        /// construct.</param>
        /// <param name="sources">The array containing the string pool.</param>
        /// <param name="offset">The position in the array where the key or
        /// value to construct is located.</param>
        /// <returns>A virtual registry key or value object.</returns>
        internal static VirtualRegistryEntry ParseEntryFromBuffers(
            Byte[] data, Byte[] sources, int offset)
        {
            VirtualRegistryEntry obj = null;

            uint ttype = ReadUInt32(data, offset + 40);
            switch (ttype)
            {
                case 1:
                {
                    obj = new VirtualRegistryKey();
                    break;
                }

                case 2:
                {
                    obj = new VirtualRegistryValue();
                    break;
                }

                default:
                {
                    throw new SftParsingException(
                        "Unexpected virtual registry entry type " +
                        "encountered", null);
                }
            }

            uint nameOffset = ReadUInt32(data, offset + 0);
            uint nameLength = ReadUInt32(data, offset + 4);
            uint dataOffset = ReadUInt32(data, offset + 8);
            uint dataLength = ReadUInt32(data, offset + 12);
            obj._name = System.Text.Encoding.Unicode.GetString(
                sources, (int)nameOffset, (int)nameLength);

            // check if we have data
            uint attributes = ReadUInt32(data, offset + 36);
            obj._registryAttributes = (VirtualRegistryAttributes)attributes;

            // intermediate value encoded?
            obj.IntermediateValueEncodingStatus = 0;
            if ((data[offset + 38] & 0x01) == 0x01) // Data
            {
                obj.IntermediateValueEncodingStatus |=
                    VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
            }
            if ((data[offset + 38] & 0x02) == 0x02) // Path
            {
                obj.IntermediateValueEncodingStatus |=
                    VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
            }

            // last write
            try
            {
                obj._lastWrite = DateTime.FromFileTimeUtc(
                    BitConverter.ToInt64(data, offset + 24));
            }
            catch
            {
                // an invalid date is ignored and left unset
            }

            // we can now obtain value type and then apply the last bits
            // to know if we can actually load the data...
            var typeValue = (Microsoft.Win32.RegistryValueKind)
                BitConverter.ToInt32(data, offset + 44);
            if (obj is VirtualRegistryValue)
            {
                ((VirtualRegistryValue)obj).ValueType = typeValue;
            }

            object objData = null;
            IList<int> objIntermediateOffsets = null;
            if (dataOffset != UInt32.MaxValue)
            {
                objData = GetValueDataAtOffset(
                    sources,
                    dataOffset,
                    dataLength,
                    typeValue,
                    true,
                    out objIntermediateOffsets);
            }

            // a key holds its data in a default value
            if (objData != null)
            {
                if (obj is VirtualRegistryValue)
                {
                    ((VirtualRegistryValue)obj).RawData = objData;
                    ((VirtualRegistryValue)obj).IntermediateOffsets =
                        objIntermediateOffsets;
                }
                else if (obj is VirtualRegistryKey)
                {
                    var tempRegValue = new VirtualRegistryValue();
                    tempRegValue.ValueType = typeValue;
                    tempRegValue._name = null;
                    tempRegValue.IntermediateOffsets = objIntermediateOffsets;
                    tempRegValue.RawData = objData;
                    tempRegValue.IntermediateValueEncodingStatus = obj.IntermediateValueEncodingStatus;
                    ((VirtualRegistryKey)obj).Default = tempRegValue;
                }
            }

            // return result
            return obj;
        }

        /// <inheritdoc />
        public override String ToString()
        {
            return this._name;
        }
    }
}
