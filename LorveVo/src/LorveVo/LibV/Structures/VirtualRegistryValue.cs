/*
 * Holds one value of a virtual registry tree: its name, kind, data, attribute flags and the
 * offsets of intermediate values inside its text. Names and string data pass through
 * IntermediateValueManager for the owning environment's file format version, or for Unknown when
 * there is no environment. Encoding yields the offsets that are later used for decoding in Data
 * and for writing a header in SerializeData. The kind must be set before Data is assigned, because
 * the Data setter converts by kind and then copies the data flags into the parent keys. Values can
 * be cloned into another environment and ordered by path or by name.
 */
using System;
using Lorvevo.LibV;
using LorveVo.LibV.Exceptions;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using LorveVo.LibV.Encoder;
using App.SftEncoding;

namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// Default ordering compares RawPath, or Name when RawPath is null; the nested comparers order
	/// by the stored (possibly encoded) name.
	/// </summary>
	public class VirtualRegistryValue : VirtualRegistryEntry, System.IComparable<VirtualRegistryValue>
	{
		#region Variables
        /// <summary>
        /// Value type
        /// </summary>
        RegistryValueKind valueKind;
        /// <summary>
        /// Parent key
        /// </summary>
        VirtualRegistryKey parentKey;

        /// <summary>
        /// Value data
        /// </summary>
        object valueData;

        /// <summary>
        /// Intermediate value offsets
        /// </summary>
        IList<int> intermediateOffsets = null;
		#endregion
		
		#region Private methods
			/// <summary>
			/// The flags are OR-ed in, so bits already set on _registryAttributes stay set. Every
			/// constructor except the parameterless one calls this before SetEncodedName.
			/// </summary>
			void SetInitialAttributes()
			{
				this._registryAttributes |= VirtualRegistryAttributes.ValueHasData;
				this._registryAttributes |= VirtualRegistryAttributes.CapturedWhileMonitoring;
				this._registryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;
				this._inMainRegistry = true;
			}
		#endregion
		
		#region For SftManager.ReadVirtualRegistryValue
		/// <summary>
		/// Leaves every field at its default and sets no flags; CloneForEnvironment fills the
		/// fields in directly afterwards.
		/// </summary>
		internal VirtualRegistryValue () { }
		
		/// <summary>
		/// Reads and writes this class's own parentKey field, which is separate from the base
		/// _parentKey used by Name and SetEncodedName; the Data setter updates both.
		/// </summary>
		internal VirtualRegistryKey ParentKey {
			get { return this.parentKey; }
			set { this.parentKey = value; }
		}
		
		/// <summary>
		/// Creates a String value with no data: valueData stays null, so Data returns null until it
		/// is assigned.
		/// </summary>
		internal VirtualRegistryValue (string Value)
		{
			this.ValidateName (Value);
			this.SetInitialAttributes ();
			
			this.SetEncodedName (Value);
			
			this.valueKind = RegistryValueKind.String;
			
			base.UpdateRegistryFlags ();
		}
		#endregion
		
		#region Contructors
		
		/// <summary>
		/// Constructor for registry value
		/// </summary>
		/// <param name="valueName">Name of the registry value</param>
		/// <param name="valueKind">Type of the value [REG_DWORD, REG_SZ, etc. </param>
		/// See Microsoft SDK: http://msdn.microsoft.com/en-us/library/windows/desktop/ms724884%28v=vs.85%29.aspx
		public VirtualRegistryValue (string valueName, RegistryValueKind valueKind)
		{
			// A null name passes validation; only the empty string is rejected.
			this.ValidateName (valueName);
			this.SetInitialAttributes ();

			this.SetEncodedName (valueName);

			this.valueKind = valueKind;

			base.UpdateRegistryFlags ();
		}
		
		/// <summary>
		/// Constructor for registry value
		/// </summary>
		/// <param name="valueName">Name of the registry value</param>
		/// <param name="valueKind">Type of the value [REG_DWORD, REG_SZ, etc. </param>
		/// <param name="valueData">Data for the value</param>
		public VirtualRegistryValue (string valueName, RegistryValueKind valueKind, object valueData)
		{
			// The kind is stored before Data because the setter picks its conversion by valueKind;
			// the setter also runs UpdateRegistryFlags, so this constructor does not call it
			// directly.
			this.ValidateName (valueName);
			this.SetInitialAttributes ();
			
			this.SetEncodedName (valueName);
			
			this.valueKind = valueKind;
			this.Data = valueData;
		}
		
		/// <summary>
		/// Constructor for registry value
		/// </summary>
		/// <param name="parentKeyInRegistry">Registry key to get value from</param>
		/// <param name="valueName">Name of the registry value</param>
		public VirtualRegistryValue (RegistryKey parentKeyInRegistry, string valueName)
		{

            // The name is not validated here, because it comes from a value that already exists in
            // the given key.
            this.SetInitialAttributes();

            this.SetEncodedName (valueName);

			// DoNotExpandEnvironmentNames keeps %VAR% references in ExpandString data as written
			// in the registry, instead of expanding them for the current machine.
			RegistryValueKind rvk = parentKeyInRegistry.GetValueKind(valueName);
			object ValueData = parentKeyInRegistry.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
			
			// A null result with kind Unknown is kept as an empty Unknown value; a null result
			// with any other kind throws SftException.
			if (ValueData != null) {
				this.valueKind = rvk;
				
				// Negative values are reinterpreted as unsigned
				if ((rvk == RegistryValueKind.DWord && (int)ValueData < 0) || (rvk == RegistryValueKind.QWord && (long)ValueData < 0))
				{
					// The int is reinterpreted bit for bit: -1 gives bytes FF FF FF FF, which
					// ToUInt32 reads as 4294967295.
					if (rvk == RegistryValueKind.DWord)
						// Assume 32bit structure
						this.Data = BitConverter.ToUInt32(BitConverter.GetBytes((int)ValueData), 0);
					if (rvk == RegistryValueKind.QWord)
					{
                        // Assume 64bit structure
                        {
                            // Same reinterpretation for 64 bits: -1 becomes 18446744073709551615.
                            this.Data = BitConverter.ToUInt64(BitConverter.GetBytes((long)ValueData), 0);
						}
					}
				}
				else {
					if (rvk == RegistryValueKind.Binary)
					{
						byte[] x = (byte[])ValueData;
						
						// The limit is 512 * 1024 = 524288 bytes; a 600000-byte value keeps only
						// its first 524288 bytes.
						if (x.Length <= 512 * 1024)
							this.Data = ValueData;
						else
						{
							byte[] truncated = new byte[512 * 1024];
							Buffer.BlockCopy(x, 0, truncated, 0, truncated.Length);
							this.Data = truncated;
						}
					}
					else
						
						this.Data = ValueData;
				}
			}
			else if (rvk == RegistryValueKind.Unknown)
			{
				this.valueKind = rvk;
				this.Data = null;
			}
			else				
				throw new SftException("Specified registry value '" + valueName + "' cannot be found or accessed under '" + parentKeyInRegistry.Name + "' -key");
		}
		#endregion
		
		#region Property macros
		void ValidateName (string Name)
		{
			// Throws ArgumentException with the parameter name "registryValueName", whatever the
			// caller's argument was called.
			if (Name != null && Name.Equals (""))
				throw new ArgumentException ("Registry value name cannot be empty", "registryValueName");
		}
		
		/// <summary>
		/// Clearing _decodedName drops any decoded name cached earlier for the old _name.
		/// </summary>
		void SetEncodedName (string Name)
		{
			this._decodedName = null;

			// The flag is set first and then toggled off by XOR on the paths that need no
			// encoding, so it ends cleared whatever its earlier state was.
			this.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;

			if (Name == null)
			{
				this._name = Name;
				this.IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
				return;
			}

			IList<int> offsets = null;
			string encodedName;

			// The encoder reports the positions of intermediate values through offsets; its count
			// decides below whether the encoded or the original name is stored.
			if (this._parentEnvironment != null)
				encodedName = IntermediateValueManager.Version (this._parentEnvironment.FileformatVersion).EncodeString (Name, false, true, false, true, out offsets);
			else
				encodedName = IntermediateValueManager.Version (SftFileformatVersion.Unknown).EncodeString (Name, false, true, false, true, out offsets);

			// The duplicate check against _parentKey runs before _name is changed.
			if (this._parentKey != null && this._parentKey.ContainsValue (Name))
				throw new ArgumentException ("Key with specified name exists already in parent registry key!");

			// Any offset means the name held intermediate values, so the encoded form is stored
			// and the flag stays set.
			if (offsets.Count > 0)
			{
				this._name = encodedName;
				return;
			}

			this._name = Name;
			this.IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
		}
		#endregion
		
		#region Public properties
		
		/// <summary>
		/// The comparison ignores case with invariant lowercasing, so renaming "Path" to "PATH"
		/// returns at once and leaves the stored name unchanged.
		/// </summary>
		public string Name {
			set
			{
				this.ValidateName (value);

				if (this.Name == value || (this.Name != null && value != null && this.Name.ToLowerInvariant().Equals(value.ToLowerInvariant())))
					return;

				// The old raw name is captured before SetEncodedName overwrites _name, so the
				// rename event can report it.
				string oldName = this.RawName;

				this.SetEncodedName (value);

				// The path is rebuilt from the parent's raw path and the encoded name, e.g. parent
				// "HKLM\Soft" and name "App" give "HKLM\Soft\App".
				if (this._parentKey != null)
					this.RawPath = this._parentKey.RawPath + "\\" + this._name;

				base.UpdateRegistryFlags ();

				if (this._parentKey != null)
					this._parentKey.UpdateRegistryFlags ();

				// The event fires only when the stored raw name actually differs from the old one.
				if (this.RawName != null && !this.RawName.Equals(oldName))
					this.OnChanged (new RenameEventArgs (this, oldName, RenameTarget.RegistryValue));
			}
			
			get	{
				return base.Name; }
		}
		
        /// <summary>
        /// Value type of this registry value
        /// </summary>
		public RegistryValueKind ValueType {
			get	{
				return this.valueKind; }
			// Changing the kind does not convert valueData; Data then reads the old data under the
			// new kind.
			internal set	{
				this.valueKind = value; }
		}

		/// <summary>
		/// Value data  of this registry value.
		/// Retrieved value will have intermediate values decoded.
		/// </summary>
		public object Data
        {
            // String kinds are decoded with the stored offsets; every other kind returns the
            // stored object as it is.
            get
            {
                // REG_SZ and REG_EXPAND_SZ
                if (this.valueKind == RegistryValueKind.String || this.valueKind == RegistryValueKind.ExpandString)
                    return this.GetStringData();

                // REG_MULTI_SZ
                if (this.valueKind == RegistryValueKind.MultiString)
                    return this.GetMultiStringData();

                return this.valueData;
            }

            set
            {
                // Old offsets are dropped first; only the string and multi-string branches fill
                // them again.
                this.intermediateOffsets = null;

                // REG_SZ and REG_EXPAND_SZ
                if (this.valueKind == RegistryValueKind.String || this.valueKind == RegistryValueKind.ExpandString)
                {
                    // Only a real string is encoded; another object, e.g. the int 5, is stored as
                    // "5" without encoding, so the offsets stay null.
                    if (value == null)
                        this.valueData = null;
                    else if (value is string)
                        this.valueData = this._parentEnvironment != null ? IntermediateValueManager.Version(this._parentEnvironment.FileformatVersion).EncodeString(value.ToString(), false, true, true, out this.intermediateOffsets) : IntermediateValueManager.Version(SftFileformatVersion.Unknown).EncodeString(value.ToString(), false, true, true, out this.intermediateOffsets);
                    else
                        this.valueData = value.ToString();
                }
                // REG_MULTI_SZ
                else if (this.valueKind == RegistryValueKind.MultiString)
                {
                    // A value that is not a string array is wrapped into a one-element array, e.g.
                    // 42 becomes ["42"].
                    if (value == null)
                        this.valueData = null;
                    else if (value is string[])
                        this.SetMultiStringData((string[])value);
                    else
                    {
                        string[] strings = new string[1];
                        strings[0] = value.ToString();
                        this.SetMultiStringData(strings);
                    }
                }
                // REG_BINARY
                else if (this.valueKind == RegistryValueKind.Binary)
                {
                    // null is not a byte[], so assigning null to a binary value also throws.
                    if (!(value is byte[]))
                        throw new ArgumentException("Cannot assign non-byte[] value to binary");

                    this.valueData = value;
                }
                // REG_DWORD
                else if (this.valueKind == RegistryValueKind.DWord)
                {
                    // Convert.ToUInt32 accepts numbers and numeric strings, e.g. "10" becomes 10;
                    // -1 overflows and is rethrown as ArgumentException, and null converts to 0.
                    if (value is uint)
                        this.valueData = value;

                    try
                    {
                        this.valueData = System.Convert.ToUInt32(value);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException("Cannot assign value to DWORD", e);
                    }
                }
                // REG_QWORD
                else if (this.valueKind == RegistryValueKind.QWord)
                {
                    // Same rules in 64 bits with Convert.ToUInt64: null converts to 0, and a
                    // negative number is rethrown as ArgumentException.
                    if (value is ulong)
                        this.valueData = value;

                    try
                    {
                        this.valueData = System.Convert.ToUInt64(value);
                    }
                    catch (Exception exception)
                    {
                        throw new ArgumentException("Cannot assign value to QWORD", exception);
                    }
                }

                // Unknown stores the object unchanged; a kind with no branch here keeps its
                // previous valueData.
                if (this.valueKind == RegistryValueKind.Unknown)
                    this.valueData = value;

                // Set and then XOR-cleared when no offsets exist, so the bit ends set only when
                // encoding found intermediate values.
                this.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;

                if (this.intermediateOffsets == null || this.intermediateOffsets.Count == 0)
                    this.IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;

                // The value's own flags are updated before the ValueHasData bit is read for the
                // parent below.
                base.UpdateRegistryFlags();

                // The parent reached through the base _parentKey gets this value's data state:
                // each bit is set when it holds here and cleared with the OR-then-XOR pattern
                // otherwise.
                if (this._parentKey != null)
                {
                    if ((this._registryAttributes & VirtualRegistryAttributes.ValueHasData) == VirtualRegistryAttributes.ValueHasData)
                        this._parentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueHasData;
                    else
                    {
                        this._parentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueHasData;
                        this._parentKey.RegistryAttributes ^= VirtualRegistryAttributes.ValueHasData;
                    }

                    // This tests the assigned argument, not valueData, so assigning null to a
                    // DWORD clears the parent's bit even though 0 is stored.
                    if (value != null)
                        this._parentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;
                    else
                    {
                        this._parentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;
                        this._parentKey.RegistryAttributes ^= VirtualRegistryAttributes.ValueIsVirtualized;
                    }

                    if ((this.IntermediateValueEncodingStatus & VirtualRegistryIMStatusAttributes.DataHasEncodedValues) == VirtualRegistryIMStatusAttributes.DataHasEncodedValues)
                        this._parentKey.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                    else
                    {
                        this._parentKey.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                        this._parentKey.IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                    }

                    this._parentKey.UpdateRegistryFlags();
                }

                // The same flags are copied into the parent held in this class's parentKey field,
                // which the reader sets through ParentKey.
                if (this.ParentKey != null)
                {
                    if ((this._registryAttributes & VirtualRegistryAttributes.ValueHasData) == VirtualRegistryAttributes.ValueHasData)
                        this.ParentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueHasData;
                    else
                    {
                        this.ParentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueHasData;
                        this.ParentKey.RegistryAttributes ^= VirtualRegistryAttributes.ValueHasData;
                    }

                    if (value != null)
                        this.ParentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;
                    else
                    {
                        this.ParentKey.RegistryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;
                        this.ParentKey.RegistryAttributes ^= VirtualRegistryAttributes.ValueIsVirtualized;
                    }

                    if ((this.IntermediateValueEncodingStatus & VirtualRegistryIMStatusAttributes.DataHasEncodedValues) == VirtualRegistryIMStatusAttributes.DataHasEncodedValues)
                        this.ParentKey.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                    else
                    {
                        this.ParentKey.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                        this.ParentKey.IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                    }

                    this.ParentKey.UpdateRegistryFlags();
                }
            }
        }

		/// <summary>
		/// Returns the stored form, which for strings is the encoded text. The setter clears the
		/// offsets, so assign RawData before IntermediateOffsets.
		/// </summary>
		public object RawData {
			get	{
				return this.valueData; }
			internal set	{
				this.valueData = value;
				this.intermediateOffsets = null; }
		}
		#endregion
		
		#region Functions

        /// <summary>
        /// Returns the raw data of value. String data carries a header with the
        /// intermediate value offsets when such offsets are present.
        /// </summary>
        /// <param name="appendTerminator">Appends a terminating null character to string data</param>
        /// <returns></returns>
		internal byte[] SerializeData (bool appendTerminator)
		{
            // If we are empty, then don't bother...
            if (this.valueData == null)
                return null;

            // The result of each kind is built into data; kinds without a case return null.
            byte[] data = null;
			string text = null;

            switch (this.valueKind)
            {
                // REG_SZ, REG_EXPAND_SZ and REG_MULTI_SZ
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                case RegistryValueKind.MultiString:
                    {
                        // The parts are joined with \0 separators and the last separator is
                        // removed, e.g. ["a","b"] gives "a\0b", or "a\0b\0" when a terminator is
                        // requested.
                        if (this.valueKind == RegistryValueKind.MultiString)
                        {
                            // Assemble whole string array
                            System.Text.StringBuilder builder = new System.Text.StringBuilder ();
                            // The cast relies on SetMultiStringData having stored a string array.
                            string[] strings = (string[])this.valueData;

                            for (int i = 0; i < strings.Length; i++)
                            {
                                builder.Append (strings[i]);
                                builder.Append ('\0'); // Separator
                            }

                            // Remove last \0
                            if (builder.Length > 0)
                                builder.Remove (builder.Length - 1, 1);

                            text = builder.ToString();
                            builder = null;
                        }
                        else
                            // Convert to string...
                            text = (string)this.valueData;

                        // Add terminator if the caller wants to
                        if (appendTerminator)
                            text += '\0';

                        // Without offsets the bytes are the UTF-16LE text alone, two bytes per
                        // character.
                        if (this.intermediateOffsets == null || this.intermediateOffsets.Count == 0)
                        {
                            data = System.Text.Encoding.Unicode.GetBytes (text);
                            break;
                        }

                        // Header: two bytes set to 1, a 4-byte offset count, then 4 bytes per
                        // offset, written in the machine's byte order by BitConverter. With 2
                        // offsets and text "ab\0", the header is 6 + 8 = 14 bytes, for 20 bytes in
                        // total.
                        byte[] textBytes = System.Text.Encoding.Unicode.GetBytes(text);
                        // Add the length of the data bytes, count into the buffer length
                        int headerLength = 6 + this.intermediateOffsets.Count * 4;
                        data = new byte[headerLength + textBytes.Length];
                        // Set the data
                        data[0] = 1;
                        data[1] = 1;
                        // Copy offsets count
                        Buffer.BlockCopy(BitConverter.GetBytes(this.intermediateOffsets.Count), 0, data, 2, 4);

                        for (int i = 0; i < this.intermediateOffsets.Count; i++)
                            // Copy offset value
                            Buffer.BlockCopy(BitConverter.GetBytes(this.intermediateOffsets[i]), 0, data, 6 + i * 4, 4);

                        // Copy string
                        Buffer.BlockCopy (textBytes, 0, data, headerLength, textBytes.Length);
                        break;
                    }
                // REG_BINARY
                case RegistryValueKind.Binary:
                    // The stored array itself is returned, not a copy.
                    data = (byte[])this.valueData;
                    break;
                // REG_DWORD
                case RegistryValueKind.DWord:
                    // Unboxing needs a boxed uint, as the Data setter stores; another boxed type
                    // placed through RawData throws InvalidCastException.
                    data = BitConverter.GetBytes ((uint)this.valueData);
                    break;
                // REG_QWORD
                case RegistryValueKind.QWord:
                    data = BitConverter.GetBytes ((ulong)this.valueData);
                    break;
                default:
                    break;
            }

            return data;
		}
			
		/// <summary>
		/// Decodes the stored text with the offsets captured at encoding time, using the
		/// environment's format version or Unknown.
		/// </summary>
		string GetStringData ()
		{			
            // If we are empty, then don't bother...
            if (this.valueData == null)
                return null;

            // REG_SZs are supported only...
            switch (this.valueKind)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    break;
                default:
                    throw new System.IO.InvalidDataException("Virtual registry value is not in string format");
            }

            string decoded = null;

            if (this._parentEnvironment != null)
                decoded = IntermediateValueManager.Version(this._parentEnvironment.FileformatVersion).DecodeString((string)this.valueData, this.intermediateOffsets);
            else
                decoded = IntermediateValueManager.Version(SftFileformatVersion.Unknown).DecodeString((string)this.valueData, this.intermediateOffsets);

            return decoded;
		}
		
		string[] GetMultiStringData ()
		{
			// The kind is checked before the null test, so a wrong kind throws even when there is
			// no data.
			if (this.valueKind != RegistryValueKind.MultiString)
				throw new System.IO.InvalidDataException("Virtual registry value is not in multistring format");

			// If we are empty, then don't bother...
			if (this.valueData == null)
				return null;

			string[] storedStrings = (string[])this.valueData;

			// An empty array is returned as a new empty array without decoding.
			if (storedStrings.Length == 0)
				return new string[0];

			// The array is rejoined exactly as SetMultiStringData joined it, so the stored offsets
			// point into the same text.
			System.Text.StringBuilder builder = new System.Text.StringBuilder ();

			for (int i = 0; i < storedStrings.Length; i++) {
				builder.Append (storedStrings[i]);
				builder.Append ('\0'); // separator
			}

			// Remove last \0
			builder.Remove (builder.Length - 1, 1);

			string decoded;

			if (this._parentEnvironment != null)
				decoded = IntermediateValueManager.Version (this._parentEnvironment.FileformatVersion).DecodeString (builder.ToString(), this.intermediateOffsets);
			else
				decoded = IntermediateValueManager.Version (SftFileformatVersion.Unknown).DecodeString (builder.ToString(), this.intermediateOffsets);

			// new char[1] holds a single '\0', so the decoded text is split back into its parts,
			// e.g. "x\0y" gives ["x","y"], and a stored [""] gives back [""].
			return decoded.Split (new char[1]);
		}


		/// <summary>
		/// The offsets are computed over the joined text, not per element, which GetMultiStringData
		/// and SerializeData rely on when they rebuild that text.
		/// </summary>
		void SetMultiStringData (string[] strings)
		{
			if (this.valueKind != RegistryValueKind.MultiString)
				throw new System.IO.InvalidDataException("Virtual registry value is not in multistring format");

			// A null array leaves valueData unchanged; the Data setter handles null before calling
			// here.
			if (strings == null)
				return;

			if (strings.Length == 0)
			{
				this.valueData = new string[0];
				return;
			}

			System.Text.StringBuilder builder = new System.Text.StringBuilder ();

			for (int i = 0; i < strings.Length; i++) {
				builder.Append (strings[i]); 
				builder.Append ('\0'); // separator
			}

			// Remove last \0
			builder.Remove (builder.Length - 1, 1);

			string encoded;

			if (this._parentEnvironment != null)
				encoded = IntermediateValueManager.Version (this._parentEnvironment.FileformatVersion).EncodeString (builder.ToString(), false, true, true, out this.intermediateOffsets);
			else
				encoded = IntermediateValueManager.Version (SftFileformatVersion.Unknown).EncodeString (builder.ToString(), false, true, true, out this.intermediateOffsets);

			// A part that itself contains '\0' is split as well, e.g. ["a\0b"] is stored as
			// ["a","b"].
			this.valueData = encoded.Split (new char[1]);
		}

        /// <summary>
        /// Exposes the live offsets list, not a copy.
        /// </summary>
        public IList<int> IntermediateOffsets
        {
            get { return this.intermediateOffsets; }
            internal set { this.intermediateOffsets = value; }
        }

		internal VirtualRegistryValue CloneForEnvironment (VirtualEnvironmentConfiguration Environment)
		{
            // The parameterless constructor skips name encoding and the duplicate check; the
            // encoded _name is copied directly below.
            VirtualRegistryValue clone = new VirtualRegistryValue();

            clone._registryAttributes = this._registryAttributes;
            clone.IntermediateValueEncodingStatus = this.IntermediateValueEncodingStatus;

            // The offsets go into a new list, so the clone's offsets change independently of this
            // value.
            if (this.intermediateOffsets != null)
            {
                clone.intermediateOffsets = new System.Collections.Generic.List<int>();
                foreach (int offset in this.intermediateOffsets)
                    clone.intermediateOffsets.Add(offset);
            }

            // No parent key is copied, so the clone starts without a parent and is bound to the
            // given environment.
            clone._lastWrite = this._lastWrite;
            clone.RawPath = this.RawPath;
            clone._name = this._name;
            clone._parentEnvironment = Environment;
            clone._inMainRegistry = this._inMainRegistry;
            clone.InExplicitUserRegistry = this.InExplicitUserRegistry;
            clone.InImplicitUserRegistry = this.InImplicitUserRegistry;
            clone.InExplicitSystemRegistry = this.InExplicitSystemRegistry;
            clone.InImplicitSystemRegistry = this.InImplicitSystemRegistry;

            if (this.valueData != null)
            {
                switch (this.valueKind)
                {
                    // Strings are immutable, so the clone shares the same string object.
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        clone.valueData = this.valueData;
                        break;
                    // The cast unboxes, and assigning to object boxes the number again for the
                    // clone.
                    case RegistryValueKind.DWord:
                        clone.valueData = (uint)this.valueData;
                        break;
                    // Binary data is copied into a new array of the same length, so changing one
                    // value's bytes does not affect the other.
                    case RegistryValueKind.Binary:
                        clone.valueData = new byte[((byte[])this.valueData).Length];
                        ((byte[])this.valueData).CopyTo((byte[])clone.valueData, 0);
                        break;
                    case RegistryValueKind.QWord:
                        clone.valueData = (ulong)this.valueData;
                        break;
                    // A new array is made, while the strings in it are shared.
                    case RegistryValueKind.MultiString:
                        string[] copiedStrings = new string[((string[])this.valueData).Length];

                        int targetIndex = 0;
                        string[] sourceStrings = (string[])this.valueData;
                        for (int sourceIndex = 0; sourceIndex < sourceStrings.Length; sourceIndex++)
                        {
                            string item = sourceStrings[sourceIndex];
                            copiedStrings[targetIndex] = item;
                            targetIndex++;
                        }
                        clone.valueData = copiedStrings;
                        break;
                    // For these numeric kinds the clone keeps null data.
                    case (RegistryValueKind)5:
                    case (RegistryValueKind)6:
                    case (RegistryValueKind)8:
                    case (RegistryValueKind)9:
                    case (RegistryValueKind)10:
                        break;
                    // Any other kind shares the same data object with the clone.
                    default:
                        clone.valueData = this.valueData;
                        break;
                }
            }

            // The kind is set last, directly rather than through Data, so nothing is re-encoded or
            // converted.
            clone.valueKind = this.valueKind;

            return clone;				
		}
		#endregion

        #region IComparable<VirtualRegistryValue> Members
		/// <summary>
        /// Compares this entity to the other
		/// </summary>
        /// <param name="e">Other registry value</param>
		/// <returns></returns>
		int IComparable<VirtualRegistryValue>.CompareTo (VirtualRegistryValue e) {

            // A null value sorts before this one.
            if (e == null)
                return 1;

            // Without a path the names are compared with String.CompareTo, which uses the current
            // culture.
            if (this.RawPath == null)
                return this.Name.CompareTo(e.Name);

            return this.RawPath.CompareTo(e.RawPath);
        }
        #endregion

        #region IComparer<VirtualRegistryValue> Members

        internal sealed class CultureNameComparer : IComparer<VirtualRegistryValue>
        {
            public int Compare(VirtualRegistryValue x, VirtualRegistryValue y)
            {
                // Uses invariant culture on the stored names; IgnoreSymbols skips punctuation and
                // white space, so "a-b" and "ab" compare equal.
                return string.Compare(x._name, y._name, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreSymbols | System.Globalization.CompareOptions.StringSort);
            }
        }

        /// <summary>
        /// Compares ignoring cases
        /// </summary>
        internal sealed class OrdinalIgnoreCaseNameComparer : IComparer<VirtualRegistryValue>
        {
            public int Compare(VirtualRegistryValue x, VirtualRegistryValue y)
            {
                // Ordinal comparison ignoring case on the stored names, so "Value" and "VALUE"
                // compare as 0.
                return String.Compare(x._name, y._name, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.OrdinalIgnoreCase);
            }
        }
        #endregion
    }
}
