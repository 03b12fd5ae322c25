/*
 * Converts registry values between text and bytes during import. It unescapes bracket sequences,
 * turns comma-separated hex into bytes and decodes bytes to text by regedit format version.
 * GetValue builds an IRegistryValue from text according to the data type, and uses StringToBytes
 * for types it does not list. SetVisibleForParent marks a key's ancestors visible. The methods are
 * independent static helpers with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	internal static class RegValueHelper
	{
		/// <summary>
		/// Maps "[~]" to a NUL character and "[\[]" / "[\]]" back to literal brackets, so "a[~]b"
		/// becomes "a", NUL, "b".
		/// </summary>
		public static string UnreplaceBrackets(string str)
		{
			return str.Replace("[~]", "\0")
					  .Replace("[\\[]", "[")
					  .Replace("[\\]]", "]");
		}

		public static byte[] BytesFromRegHex(string val)
		{
			byte tempbyte = 0;
			// Tokens that do not parse as hex are dropped silently. This works because LINQ runs
			// each token through Where and then Select before it reads the next one, so tempbyte
			// still holds that token's parsed byte. For example, "41,zz,42" gives { 0x41, 0x42 }.
			return val.Replace(',', ' ')
					  .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
					  .Where(hex => Byte.TryParse(hex, NumberStyles.HexNumber, null, out tempbyte))
					  .Select(hex => tempbyte).ToArray();
		}

		public static string StringFromBytes(byte[] bytes, int regEditVersion)
		{
			try
			{
				string result = String.Empty;
				// Version 5 reads two bytes per character in machine byte order, so { 0x41, 0x00 }
				// gives "A". An odd length makes ToChar throw on the last byte, and the catch
				// below turns that into the generic exception.
				if (regEditVersion == 5)
				{
					for (int i = 0; i < bytes.Length; i += 2)
					{
						result += new String(BitConverter.ToChar(bytes, i), 1);
					}
				}
				// Version 4 widens each single byte to a character, so { 0x41, 0x00 } gives "A"
				// followed by NUL. Any other version returns an empty string.
				if (regEditVersion == 4)
				{
					for (int i = 0; i < bytes.Length; i++)
					{
						var temp = new byte[] { bytes[i], 0 };
						result += new String(BitConverter.ToChar(temp, 0), 1);
					}
				}
				return result;
			}
			catch
			{
				throw new Exception("Cann't convert bytes to string.");
			}
		}

		/// <summary>
		/// Emits two bytes per character in machine byte order, so "AB" gives 41 00 42 00 on
		/// little-endian hardware.
		/// </summary>
		public static byte[] StringToBytes(string str)
		{
			var bytes = new List<Byte>();
			foreach (var tempchar in str.ToCharArray())
			{
				bytes.AddRange(BitConverter.GetBytes(tempchar));
			}
			return bytes.ToArray();
		}

		public static IRegistryValue GetValue(string stringval, RegistryDataType type, bool encoded)
		{
			// Base64 text always becomes a binary value, whatever the declared type.
			if (encoded)
			{
				return new RegValueBinary(Convert.FromBase64String(stringval));
			}
			switch (type)
			{
				case RegistryDataType.REG_DWORD:
				case RegistryDataType.REG_QWORD:
				case RegistryDataType.REG_DWORD_BIG_ENDIAN:
					{
						ulong tmp;
						// Negative or non-numeric text fails the ulong parse and yields a value of
						// 0.
						if (ulong.TryParse(stringval, out tmp))
						{
							return new RegValueNum(tmp);
						}
						return ulong.TryParse(stringval, out tmp) ? new RegValueNum(tmp) : new RegValueNum(0);
					}
				case RegistryDataType.REG_EXPAND_SZ:
				case RegistryDataType.REG_MULTI_SZ:
				case RegistryDataType.REG_LINK:
				case RegistryDataType.REG_SZ:
					return new RegValueString(stringval);
				// Any type not listed is stored as the UTF-16 bytes of the
				// text.
				default:
					return new RegValueBinary(StringToBytes(stringval));
			}
		}
        [Obsolete("Visibility should be set in item wrappers")]
		public static void SetVisibleForParent(string actionType, TRegKey ParentKey)
		{
			// Walks up from ParentKey and stops at the first key whose flag is already set, so the
			// keys above it are left as they are. Any actionType other than "Incl"
			// (case-insensitive) sets the exclude flag. A null ParentKey does nothing.
			for (var key = ParentKey; key != null; key = key.ParentKey)
			{
				if (actionType.Equals("Incl", StringComparison.OrdinalIgnoreCase))
				{
					if (key.IsVisibleIncl) break;
					key.IsVisibleIncl = true;
				}
				else
				{
					if (key.IsVisibleExcl) break;
					key.IsVisibleExcl = true;
				}
			}
		}
	}
}
