/*
 * Decides whether stored license bytes form a usable license, and reads edition, status,
 * activation and expiry from them. LicenseHolder exposes one shared LicenseInfo, which picks a
 * path by data length. 19-byte data goes through LicenseHeader parsing with a cached header.
 * 15-byte data is XORed with a key-derived SHA-1 stream in KeyedCipher and then read by
 * LicenseHeaderParser, which checks a two-byte checksum and a one-byte hash check before unpacking
 * bit fields from a 64-bit payload. Replace data through SetLicense so the cached header is
 * reparsed.
 */
namespace Helpers
{
  using System;
  using System.Text;

  using Lorvevo.LibV.IntegrationSubsystems;
  using Lorvevo.LibV.PackageFiles;

  internal static class LicenseHolder
  {
    /// <summary>
    /// Single shared instance; LicenseGate returns this same object, so license state set through
    /// either is seen by both.
    /// </summary>
    internal static readonly LicenseInfo Instance = new LicenseInfo();

    internal static LicenseInfo LicenseGate { get { return Instance; } }

    internal sealed class LicenseInfo
    {
      private LicenseHeader cachedHeader;
      private string productKey;
      private byte[] licenseData;

      public byte[] LicenseData
      {
        get { return licenseData; }
        set { licenseData = value; }
      }

      /// <summary>
      /// For level 3 the stored key is returned only if the header parsed from LicenseData with
      /// that key is both valid and authentic. Level 2 returns the stored key unchecked, and any
      /// other level yields null.
      /// </summary>
      public string ProductKey
      {
        get
        {
          if (KeyVersion == 3)
          {
            LicenseHeader header = LicenseHeader.Parse(LicenseData, productKey);
            if (!header.IsValid())
            {
              return null;
            }

            if (!header.IsAuthentic())
            {
              return null;
            }

            return productKey;
          }

          if (KeyVersion == 2)
          {
            return productKey;
          }

          return null;
        }
      }

      /// <summary>
      /// Level is chosen purely by byte count: 15 bytes give 2, 19 bytes give 3, and null or any
      /// other length gives 0.
      /// </summary>
      public int KeyVersion
      {
        get
        {
          if (LicenseData == null)
          {
            return 0;
          }

          if (LicenseData.Length == 15)
          {
            return 2;
          }

          if (LicenseData.Length == 19)
          {
            return 3;
          }

          return 0;
        }
      }

      /// <summary>
      /// Reuses the parsed header until it is missing or reports invalid, then parses again with
      /// the current data and ProductKey.
      /// </summary>
      private LicenseHeader GetHeader()
      {
        if (cachedHeader == null || !cachedHeader.IsValid())
        {
          cachedHeader = LicenseHeader.Parse(LicenseData, ProductKey);
        }

        return cachedHeader;
      }

      private LicenseEdition Edition
      {
        get
        {
          if (LicenseData == null)
          {
            return LicenseEdition.None;
          }

          if (KeyVersion < 3)
          {
            return LicenseEdition.Legacy;
          }

          LicenseHeader header = GetHeader();
          return header.GetEdition();
        }
      }

      public LicenseStatus Status
      {
        get
        {
          if (LicenseData == null)
          {
            return LicenseStatus.None;
          }

          // For pre-level-3 data the status is the 3-bit field at bits 13 to 15 of the decoded
          // payload, cast directly to LicenseStatus.
          if (KeyVersion < 3)
          {
            return (LicenseStatus)KeyedCipher.DecryptEdition(ProductKey, LicenseData);
          }

          LicenseHeader header = GetHeader();
          return header.GetStatus();
        }
      }

      private ActivationState Activation
      {
        get
        {
          if (LicenseData == null)
          {
            return ActivationState.None;
          }

          if (KeyVersion < 3)
          {
            // Activation comes from the 8-bit field at bits 5 to 12 of the decoded payload.
            return (ActivationState)KeyedCipher.DecryptCode(ProductKey, LicenseData);
          }

          LicenseHeader header = GetHeader();
          return header.GetActivation();
        }
      }

      /// <summary>
      /// Pre-level-3 data carries a date only for Evaluation status; other statuses give null.
      /// </summary>
      public DateTime? GetExpiration()
      {
        if (KeyVersion < 3)
        {
          if (Status == LicenseStatus.Evaluation)
          {
            return KeyedCipher.DecryptDate(ProductKey, LicenseData);
          }

          return null;
        }

        LicenseHeader header = GetHeader();
        return header.GetExpiration();
      }

      public bool IsHeaderValid()
      {
        if (KeyVersion < 3)
        {
          return KeyedCipher.DecryptIsValid(ProductKey, LicenseData);
        }

        return GetHeader().IsValid();
      }

      public bool IsActive()
      {
        if (Activation != ActivationState.Activated && Activation != ActivationState.Reactivated)
        {
          return false;
        }

        return true;
      }

      /// <summary>
      /// Returns false when not activated or reactivated, when status is None, Revoked, Disabled or
      /// Suspended, when a Subscription expiration lies in the past, or when the edition is None;
      /// otherwise true.
      /// </summary>
      public bool IsExpired()
      {
        if (Activation != ActivationState.Activated && Activation != ActivationState.Reactivated)
        {
          return false;
        }

        LicenseStatus status = Status;
        switch (status)
        {
          case LicenseStatus.None:
          case LicenseStatus.Revoked:
          case LicenseStatus.Disabled:
          case LicenseStatus.Suspended:
            return false;
        }

        if (Status == LicenseStatus.Subscription)
        {
          DateTime? expiration = GetExpiration();
          if (expiration.HasValue)
          {
            DateTime now = DateTime.UtcNow;
            // TotalDays above zero means the current UTC time is past the expiration, e.g. one
            // hour past gives about 0.04.
            if (now.Subtract(GetExpiration().Value).TotalDays > 0d)
            {
              return false;
            }
          }
        }

        if (Edition == LicenseEdition.None)
        {
          return false;
        }

        return true;
      }

      public byte[] GetLicense() { return LicenseData; }

      /// <summary>
      /// Clears cachedHeader as well, so the next GetHeader parses the new bytes; assigning
      /// LicenseData directly keeps the old header.
      /// </summary>
      public void SetLicense(byte[] data) { LicenseData = data; cachedHeader = null; }

      public int GetLicenseLevel() { return KeyVersion; }

      public bool VerifyKey() { return ProductKey != null; }

      public bool VerifySignature() { return KeyVersion >= 3 && GetHeader().IsAuthentic(); }

      /// <summary>
      /// Short-circuits left to right, so null data returns false before any key, checksum or
      /// activation lookup runs.
      /// </summary>
      public bool IsValid() { return LicenseData != null && VerifyKey() && IsSupported() && IsHeaderValid() && IsActive(); }

      /// <summary>
      /// Below level 3 the checksum is checked on the raw bytes, whereas IsHeaderValid checks it
      /// after XOR with the key stream.
      /// </summary>
      public bool IsSupported()
      {
        return KeyVersion >= 3 || LicenseHeaderParser.HeaderMatches(LicenseData);
      }
    }
  }

  internal static class KeyedCipher
  {
    /// <summary>
    /// Returns a copy XORed with the 20-byte SHA-1 of the key's UTF-16 bytes, repeated cyclically:
    /// byte 20 reuses hash byte 0. Applying it twice restores the input. A null key is hashed as an
    /// empty string.
    /// </summary>
    private static byte[] XorObFuscator(byte[] input, string obfuscator)
    {
      byte[] result = new byte[input.Length];
      Buffer.BlockCopy(input, 0, result, 0, input.Length);

      if (obfuscator == null)
      {
        obfuscator = "";
      }

      byte[] obfuscatorBytes = Encoding.Unicode.GetBytes(obfuscator);

      System.Security.Cryptography.SHA1 sha1hash = System.Security.Cryptography.SHA1.Create();

      byte[] increment = sha1hash.ComputeHash(obfuscatorBytes);

      int j = 0, i = 0;

      for (i = 0; i < result.Length; i++)
      {
        result[i] = (byte)(result[i] ^ increment[j]);
        j++;

        if (j >= increment.Length)
        {
          j = 0;
        }
      }

      return result;
    }

    internal static bool DecryptIsValid(string obfuscator, byte[] serialNumberData)
    {
      byte[] input = XorObFuscator(serialNumberData, obfuscator);

      bool ketchup = LicenseHeaderParser.HeaderMatches(input);

      return ketchup;
    }

    public static DateTime DecryptDate(string obfuscator, byte[] serialNumberData)
    {
      byte[] input = XorObFuscator(serialNumberData, obfuscator);

      DateTime expirationDate = LicenseHeaderParser.GetExpiryDate(input);

      return expirationDate;
    }

    internal static byte DecryptEdition(string obfuscator, byte[] serialNumberData)
    {
      byte[] input = XorObFuscator(serialNumberData, obfuscator);

      byte option = LicenseHeaderParser.GetEdition(input);

      return option;
    }

    internal static byte DecryptCode(string obfuscator, byte[] serialNumberData)
    {
      byte[] input = XorObFuscator(serialNumberData,obfuscator);

      byte id = LicenseHeaderParser.GetCode(input);

      return id;
    }
  }

  internal static class LicenseHeaderParser
  {
    /// <summary>
    /// True when the checksum stored at bytes 10 and 12 equals the one recomputed over the other
    /// bytes of the first 15.
    /// </summary>
    internal static bool HeaderMatches(byte[] input)
    {
      ushort computed =
        LicenseHeaderParser.ComputeCheckSumFromKeySection(input);

      ushort fromInput =
        LicenseHeaderParser.GetCheckSumFromKeySection(input);

      return (computed == fromInput);
    }

    /// <summary>
    /// Gathers bytes 11, 13, 5, 3, 7, 4, 0 and 9 into an 8-byte key and XOR-folds its SHA-1 hash
    /// into one byte. That byte must equal input[1]; otherwise 0 is returned. On success the key is
    /// read as a 64-bit value in machine byte order. Inputs shorter than 14 bytes throw.
    /// </summary>
    internal static ulong DecodePayload(byte[] input)
    {
      byte[] key = new byte[8];
      key[0] = input[11];
      key[1] = input[13];
      key[2] = input[5];
      key[3] = input[3];
      key[4] = input[7];
      key[5] = input[4];
      key[6] = input[0];
      key[7] = input[9];

      System.Security.Cryptography.SHA1 sha1hash = System.Security.Cryptography.SHA1.Create();

      byte[] hash = sha1hash.ComputeHash(key);

      byte fromInput = 0;

      foreach (byte b in hash)
      {
        fromInput = (byte)(fromInput ^ b);
      }

      if(fromInput != input[1])
      {
        return 0;
      }

      return BitConverter.ToUInt64(key, 0);
    }

    public static DateTime GetExpiryDate(byte[] input)
    {
       ulong asULong = DecodePayload(input);

      // Bits 16 to 25 hold a day count of 0 to 1023; counts above 1000 mean no expiry and return
      // DateTime.MaxValue, while e.g. 30 gives the base date plus 30 days.
      ulong days = (asULong >> 16) & (0x3ffUL);

      if(days > 1000)
      {
        return DateTime.MaxValue;
      }


      DateTime start = GetBaseDate(input);

      DateTime end = start.AddDays(days);

      return end;
    }

    /// <summary>
    /// Unpacks year (bits 26 to 37), month (38 to 41), day (42 to 46) and seconds after midnight
    /// (47 to 63).
    /// </summary>
    internal static DateTime GetBaseDate(byte[] input)
    {
     
      ulong asULong = DecodePayload(input);

      ulong day = (asULong >> 42) & (0x1f);

      ulong month = (asULong >> 38) & (0xf);

      ulong year = (asULong >> 26) & (0xfff);

      ulong seconds = (asULong >> 47) & (0x1ffff);

      // A zero payload from a failed hash check gives year, month and day 0, which makes the
      // DateTime constructor throw ArgumentOutOfRangeException.
      DateTime result = new DateTime((int)year, (int)month, (int)day, 0, 0, 0, 0);

      return result.AddSeconds(seconds);
    }

    internal static byte GetEdition(byte[] input)
    {
      ulong asULong = DecodePayload(input);

      ulong id = (asULong >> 13) & (0x07);

      return Convert.ToByte(id);
    }

    internal static byte GetCode(byte[] input)
    {
      ulong asULong = DecodePayload(input);

      ulong option = ((asULong >> 5) & (0x00FF));

      return Convert.ToByte(option);
    }

    private static ushort ComputeCheckSumFromKeySection(byte[] input)
    {
      byte[] temp = BuildChecksumBytes(input);

      return BitConverter.ToUInt16(temp, 0);
    }

    private static ushort GetCheckSumFromKeySection(byte[] input)
    {
      // Byte 10 becomes the low byte and byte 12 the high byte on little-endian machines, matching
      // how BuildChecksumBytes' result is read back.
      byte[] temp = new byte[2] { input[10], input[12] };

      return BitConverter.ToUInt16(temp, 0);
    }

    /// <summary>
    /// Needs at least 15 input bytes. Each byte other than 10 and 12 XORs (b ^ 0xAA) into the high
    /// byte and (b ^ 0x55) into the low byte; e.g. a lone 0x01 contributes 0xAB54. Bytes 10 and 12
    /// are skipped because they hold the checksum itself.
    /// </summary>
    internal static byte[] BuildChecksumBytes(byte[] input)
    {
      byte[] temp = new byte[15];

      Buffer.BlockCopy(input, 0, temp, 0, temp.Length);

      temp[10] = 0x00;
      temp[12] = 0x00;

      ushort temp1 = 0;
      ushort temp2 = 0;
      ushort checksum = 0;

      for (int i = 0; i < temp.Length; i++)
      {
        switch (i)
        {
          case 10:
          case 12:
            continue;
          default:
            temp1 = (ushort)((temp[i] ^ 0xaa) << 8);
            temp2 = (ushort)(temp[i] ^ 0x55);
            checksum ^= temp1;
            checksum ^= temp2;
            break;
        }
      }
      return BitConverter.GetBytes(checksum);
    }
  }
}
