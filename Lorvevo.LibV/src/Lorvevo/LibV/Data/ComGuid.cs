/*
 * Holds a GUID-like value that may not be a valid GUID, keeping raw bytes alongside a Guid that is
 * set only when the input can be read as one. The string constructor records how the text was
 * written (brace counts, where dashes fell among the hex digits, which digits were lowercase,
 * whether an odd digit was left over), so ToString can rebuild that text for invalid values or
 * ones with lowercase digits, and it caches the result. Equality, hashing and ordering use the
 * Guid when it is set and fall back to the bytes otherwise. Parse failures in the constructors are
 * caught and recorded in the internal log, leaving the value invalid.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lorvevo.LibV.Data
{
	public struct ComGuid : IEquatable<ComGuid>, IComparable<ComGuid>
	{
		/// <summary>
		/// Guid.ToByteArray order for the Guid constructor, the caller's own array for the byte
		/// constructor, and hex digits in text order for the string constructor; null for a null
		/// array or default(ComGuid).
		/// </summary>
		private readonly byte[] bytes;

		/// <summary>
		/// Set only when the input forms a real Guid; IsValidGuid, equality, hashing and ordering
		/// all branch on it.
		/// </summary>
		private readonly Guid? guid;

		/// <summary>
		/// Accepts both letter cases; any other character makes the indexer throw
		/// KeyNotFoundException, which the string constructor catches.
		/// </summary>
		private static readonly SortedList<char, byte> HexDigitValues = new SortedList<char, byte>
		{
			{
				'0',
				0
			},
			{
				'1',
				1
			},
			{
				'2',
				2
			},
			{
				'3',
				3
			},
			{
				'4',
				4
			},
			{
				'5',
				5
			},
			{
				'6',
				6
			},
			{
				'7',
				7
			},
			{
				'8',
				8
			},
			{
				'9',
				9
			},
			{
				'A',
				10
			},
			{
				'B',
				11
			},
			{
				'C',
				12
			},
			{
				'D',
				13
			},
			{
				'E',
				14
			},
			{
				'F',
				15
			},
			{
				'a',
				10
			},
			{
				'b',
				11
			},
			{
				'c',
				12
			},
			{
				'd',
				13
			},
			{
				'e',
				14
			},
			{
				'f',
				15
			}
		};

		private static readonly SortedList<byte, char> UpperHexDigits = new SortedList<byte, char>
		{
			{
				0,
				'0'
			},
			{
				1,
				'1'
			},
			{
				2,
				'2'
			},
			{
				3,
				'3'
			},
			{
				4,
				'4'
			},
			{
				5,
				'5'
			},
			{
				6,
				'6'
			},
			{
				7,
				'7'
			},
			{
				8,
				'8'
			},
			{
				9,
				'9'
			},
			{
				10,
				'A'
			},
			{
				11,
				'B'
			},
			{
				12,
				'C'
			},
			{
				13,
				'D'
			},
			{
				14,
				'E'
			},
			{
				15,
				'F'
			}
		};

		private static readonly SortedList<byte, char> LowerHexDigits = new SortedList<byte, char>
		{
			{
				0,
				'0'
			},
			{
				1,
				'1'
			},
			{
				2,
				'2'
			},
			{
				3,
				'3'
			},
			{
				4,
				'4'
			},
			{
				5,
				'5'
			},
			{
				6,
				'6'
			},
			{
				7,
				'7'
			},
			{
				8,
				'8'
			},
			{
				9,
				'9'
			},
			{
				10,
				'a'
			},
			{
				11,
				'b'
			},
			{
				12,
				'c'
			},
			{
				13,
				'd'
			},
			{
				14,
				'e'
			},
			{
				15,
				'f'
			}
		};

		/// <summary>
		/// Indexes among the hex digits only, in ascending order, of digits that were lowercase in
		/// the parsed string; null when there were none.
		/// </summary>
		private byte[] lowerCasePositions;

		private int openingBraces;

		private int closingBraces;

		/// <summary>
		/// Digit index before which each dash appeared, e.g. "1234-5678" stores 4; empty for the
		/// Guid and byte constructors.
		/// </summary>
		private List<int> dashPositions;

		/// <summary>
		/// True when the string had an odd number of hex digits, so the last byte holds only a high
		/// nibble.
		/// </summary>
		private bool hasTrailingNibble;

		/// <summary>
		/// Because ComGuid is a struct, the cache lives only in the copy ToString was called on.
		/// </summary>
		private string cachedString;

		public static readonly ComGuid Empty = new ComGuid(Guid.Empty);

		public bool IsValidGuid
		{
			get
			{
				return this.guid != null;
			}
		}

		public bool IsEmptyGuid
		{
			get
			{
				return this.Equals(Empty);
			}
		}

		public Guid GetValidGuid()
		{
			if (!this.IsValidGuid)
			{
				throw new InvalidOperationException("Current GUID value does not conform to official GUID specification");
			}
			return this.guid.Value;
		}

		/// <summary>
		/// Valid values return Guid.ToByteArray, which byte-swaps the first three groups relative
		/// to the text; otherwise a new copy of the bytes field is returned, so callers cannot
		/// change it.
		/// </summary>
		public byte[] ToByteArray()
		{
			if (this.guid != null)
			{
				return this.guid.Value.ToByteArray();
			}
			return new List<byte>(this.bytes).ToArray();
		}

		/// <summary>
		/// new Guid(byte[]) accepts exactly 16 bytes; any other length or null is caught and
		/// logged, leaving the value invalid with bytes referring to b itself.
		/// </summary>
		public ComGuid(byte[] b)
		{
			this.lowerCasePositions = null;
			this.dashPositions = new List<int>(4);
			this.openingBraces = 0;
			this.closingBraces = 0;
			this.hasTrailingNibble = false;
			this.guid = null;
			this.bytes = b;
			this.cachedString = null;
			try
			{
				this.guid = new Guid(b);
			}
			catch (Exception e)
			{
				global::Helpers.InternalLogStore.Record(e);
			}
		}

		public ComGuid(Guid g)
		{
			this.lowerCasePositions = null;
			this.dashPositions = new List<int>(4);
			this.openingBraces = 0;
			this.closingBraces = 0;
			this.hasTrailingNibble = false;
			this.cachedString = null;
			this.guid = g;
			this.bytes = g.ToByteArray();
		}

		/// <summary>
		/// A null string or any character other than a hex digit, brace or dash throws inside the
		/// try; bytes then stays empty because it is assigned only after the loop.
		/// </summary>
		public ComGuid(string g)
		{
			this.lowerCasePositions = null;
			this.dashPositions = new List<int>(4);
			this.openingBraces = 0;
			this.closingBraces = 0;
			this.guid = null;
			this.bytes = new byte[0];
			this.hasTrailingNibble = false;
			this.cachedString = null;
			try
			{
				List<byte> byteList = new List<byte>(5);
				List<byte> lowerCaseList = new List<byte>(5);
				// Each pair of hex digits forms one byte, high nibble first; braces and dashes are
				// counted or recorded but do not advance digitIndex.
				bool highNibble = true;
				int byteIndex = 0;
				int digitIndex = 0;
				for (int i = 0; i < g.Length; i++)
				{
					if (g[i].Equals('{'))
					{
						this.openingBraces++;
					}
					else if (g[i].Equals('}'))
					{
						this.closingBraces++;
					}
					else if (g[i].Equals('-'))
					{
						this.dashPositions.Add(digitIndex);
					}
					else
					{
						if (highNibble)
						{
							// High nibble: 'A' gives 10 << 4 = 0xA0, stored as a new byte.
							byte b = (byte)((ComGuid.HexDigitValues[g[i]] << 4) & 240);
							byteList.Add(b);
							highNibble = false;
							if (char.IsLower(g[i]))
							{
								// i minus the braces and dashes seen so far is the digit index,
								// e.g. 'a' in "{1-a" at i = 3 gives 3 - 1 - 1 = 1.
								lowerCaseList.Add((byte)(i - this.openingBraces - this.dashPositions.Count));
							}
						}
						else
						{
							// The low nibble is ORed in, so "A5" gives 0xA0 | 5 = 0xA5, and the
							// next digit starts a new byte.
							byteList[byteIndex] = (byte)(byteList[byteIndex] | ComGuid.HexDigitValues[g[i]]);
							highNibble = true;
							byteIndex++;
							if (char.IsLower(g[i]))
							{
								lowerCaseList.Add((byte)(i - this.openingBraces - this.dashPositions.Count));
							}
						}
						digitIndex++;
					}
				}
				this.hasTrailingNibble = !highNibble;
				this.bytes = byteList.ToArray();
				// Only 16 complete bytes go to Guid's string parser, which still throws into the
				// catch below for layouts it does not accept.
				if (this.bytes.Length == 16 && !this.hasTrailingNibble)
				{
					this.guid = new Guid(g);
				}
				if (lowerCaseList.Count > 0)
				{
					this.lowerCasePositions = lowerCaseList.ToArray();
				}
			}
			catch (Exception e)
			{
				global::Helpers.InternalLogStore.Record(e);
			}
		}

		/// <summary>
		/// Invalid values hash the bytes as hash * 31 + byte with wrapping overflow, e.g. {1, 2}
		/// gives (0 * 31 + 1) * 31 + 2 = 33; null bytes give 0.
		/// </summary>
		public override int GetHashCode()
		{
			if (this.guid != null)
			{
				return this.guid.Value.GetHashCode();
			}
			int hash = 0;
			if (this.bytes != null)
			{
				unchecked
				{
					foreach (byte value in this.bytes)
					{
						hash = hash * 31 + value;
					}
				}
			}
			return hash;
		}

		/// <summary>
		/// A valid value equals an equal Guid or ComGuid, or an invalid ComGuid with identical
		/// bytes; an invalid value equals a Guid only when its bytes are null and the Guid is
		/// Guid.Empty.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this.guid != null)
			{
				if (obj is Guid)
				{
					return ((Guid)obj).Equals(this.guid.Value);
				}
				if (obj is ComGuid)
				{
					ComGuid comGuid = (ComGuid)obj;
					if (comGuid.guid != null)
					{
						return comGuid.guid.Value.Equals(this.guid.Value);
					}
					if (comGuid.bytes.Length != this.bytes.Length)
					{
						return false;
					}
					for (int i = 0; i < comGuid.bytes.Length; i++)
					{
						if (!comGuid.bytes[i].Equals(this.bytes[i]))
						{
							return false;
						}
					}
					return true;
				}
				return false;
			}
			else
			{
				if (obj is Guid)
				{
					return this.bytes == null && ((Guid)obj).Equals(Guid.Empty);
				}
				if (obj is ComGuid)
				{
					ComGuid comGuid = (ComGuid)obj;
					if (comGuid.bytes == null)
					{
						return false;
					}
					// Null bytes count as all zeros, so a ComGuid made from a null array equals
					// Empty and IsEmptyGuid is true for it.
					if (this.bytes == null)
					{
						for (int j = 0; j < comGuid.bytes.Length; j++)
						{
							if (!comGuid.bytes[j].Equals((byte)0))
							{
								return false;
							}
						}
						return true;
					}
					if (comGuid.bytes.Length != this.bytes.Length)
					{
						return false;
					}
					for (int k = 0; k < comGuid.bytes.Length; k++)
					{
						if (!comGuid.bytes[k].Equals(this.bytes[k]))
						{
							return false;
						}
					}
					return true;
				}
				return false;
			}
		}

		private string Repeat(char character, int count)
		{
			if (count == 0)
			{
				return "";
			}
			StringBuilder stringBuilder = new StringBuilder(count);
			for (int i = 0; i < count; i++)
			{
				stringBuilder.Append(character);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Shorter byte arrays sort before longer ones. Two valid values are ordered as Guids; other
		/// arrays of equal length are ordered byte by byte, with the first difference deciding.
		/// </summary>
		public int CompareTo(ComGuid other)
		{
			if (this.bytes == null || other.bytes == null)
			{
				// Null bytes sort first: this null against non-null gives 0 - 1 = -1, and two
				// nulls give 0.
				return (this.bytes == null ? 0 : 1) - (other.bytes == null ? 0 : 1);
			}
			if (this.guid != null && other.guid != null)
			{
				return this.guid.Value.CompareTo(other.guid.Value);
			}
			if (this.bytes.Length != other.bytes.Length)
			{
				return this.bytes.Length.CompareTo(other.bytes.Length);
			}
			for (int i = 0; i < this.bytes.Length; i++)
			{
				int comparison = this.bytes[i].CompareTo(other.bytes[i]);
				if (comparison != 0)
				{
					return comparison;
				}
			}
			return 0;
		}

		public override string ToString()
		{
			if (this.cachedString != null)
			{
				return this.cachedString;
			}
			// Valid values with no lowercase digits are written by Guid.ToString in its dashed
			// 8-4-4-4-12 form and uppercased, so dash positions from the input are not kept; only
			// the brace counts come back, all opening braces first and all closing ones last.
			if (this.guid != null && this.lowerCasePositions == null)
			{
				this.cachedString = string.Format("{0}{1}{2}", this.Repeat('{', this.openingBraces), this.guid.Value.ToString().ToUpperInvariant(), this.Repeat('}', this.closingBraces));
				return this.cachedString;
			}
			if (this.bytes == null)
			{
				// Null bytes print as Empty and nothing is cached.
				return ComGuid.Empty.ToString();
			}
			// lowerCasePositions is ascending, so a single cursor walks it while digitIndex counts
			// every digit written.
			int lowerCaseIndex = 0;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(this.Repeat('{', this.openingBraces));
			int digitIndex = 0;
			for (int i = 0; i < this.bytes.Length; i++)
			{
				// Dashes are checked before each digit, so a dash recorded at 4 is written between
				// the fourth and fifth digits.
				if (this.dashPositions.Contains(digitIndex))
				{
					stringBuilder.Append('-');
				}
				if (this.lowerCasePositions != null && this.lowerCasePositions.Length > lowerCaseIndex && this.lowerCasePositions[lowerCaseIndex] == digitIndex)
				{
					stringBuilder.Append(ComGuid.LowerHexDigits[(byte)((this.bytes[i] & 240) >> 4)]);
					lowerCaseIndex++;
				}
				else
				{
					stringBuilder.Append(ComGuid.UpperHexDigits[(byte)((this.bytes[i] & 240) >> 4)]);
				}
				digitIndex++;
				// With an odd digit count the last byte's low nibble was never parsed, so it is
				// not printed.
				if (i == this.bytes.Length - 1 && this.hasTrailingNibble)
				{
					break;
				}
				if (this.dashPositions.Contains(digitIndex))
				{
					stringBuilder.Append('-');
				}
				if (this.lowerCasePositions != null && this.lowerCasePositions.Length > lowerCaseIndex && this.lowerCasePositions[lowerCaseIndex] == digitIndex)
				{
					stringBuilder.Append(ComGuid.LowerHexDigits[(byte)(this.bytes[i] & 15)]);
					lowerCaseIndex++;
				}
				else
				{
					stringBuilder.Append(ComGuid.UpperHexDigits[(byte)(this.bytes[i] & 15)]);
				}
				digitIndex++;
			}
			stringBuilder.Append(this.Repeat('}', this.closingBraces));
			this.cachedString = stringBuilder.ToString();
			return this.cachedString;
		}

		bool IEquatable<ComGuid>.Equals(ComGuid b)
		{
			// Boxes b and defers to Equals(object).
			return this.Equals(b);
		}
	}
}
