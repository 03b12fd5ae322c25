namespace Helpers
{
  using System;

  internal enum LicenseStatus : byte
  {
    None = 0,
    Evaluation = 1,
    Full = 2,
    Subscription = 3,
    Revoked = 4,
    Disabled = 5,
    Suspended = 6
  }

  internal enum LicenseEdition : byte
  {
    None = 0,
    Legacy = 1,
    Standard = 2,
    Enterprise = 3
  }

  internal enum ActivationState : byte
  {
    None = 0,
    Activated = 1,
    Reactivated = 2
  }

  /// <summary>
  /// Turns a licence key as typed (hyphens already dropped) into its bytes: the key is Base32
  /// text (RFC 4648 alphabet). Any other character throws FormatException.
  /// </summary>
  internal static class DataDecoder
  {
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    internal static byte[] Decode(string key)
    {
      string text = key.Trim().TrimEnd('=').ToUpperInvariant();
      byte[] result = new byte[text.Length * 5 / 8];
      int buffer = 0, bits = 0, index = 0;
      foreach (char c in text)
      {
        int value = Alphabet.IndexOf(c);
        if (value < 0)
          throw new FormatException("Licence key contains a character outside its alphabet");
        buffer = (buffer << 5) | value;
        bits += 5;
        if (bits >= 8)
        {
          bits -= 8;
          if (index < result.Length)
            result[index++] = (byte)(buffer >> bits);
          buffer &= (1 << bits) - 1;
        }
      }
      return result;
    }
  }

  /// <summary>
  /// A version 3 licence: 15 bytes of header (payload and checksum, read by LicenseHeaderParser)
  /// and 4 bytes of issuer signature over the header and the product key.
  /// </summary>
  internal sealed class LicenseHeader
  {
    private readonly byte[] data;

    private LicenseHeader(byte[] data)
    {
      this.data = data;
    }

    internal static LicenseHeader Parse(byte[] data, string productKey)
    {
      return new LicenseHeader(data);
    }

    public bool IsValid()
    {
      return data != null && data.Length == 19 && LicenseHeaderParser.HeaderMatches(data);
    }

    /// <summary>
    /// The signature can only be checked with the issuer's verification key, and this build
    /// carries none: no licence is authentic here.
    /// </summary>
    public bool IsAuthentic()
    {
      return false;
    }

    public LicenseStatus GetStatus()
    {
      return IsValid() ? (LicenseStatus)LicenseHeaderParser.GetEdition(data) : LicenseStatus.None;
    }

    public LicenseEdition GetEdition()
    {
      return IsValid() ? (LicenseEdition)(data[14] & 0x07) : LicenseEdition.None;
    }

    public ActivationState GetActivation()
    {
      return IsValid() ? (ActivationState)LicenseHeaderParser.GetCode(data) : ActivationState.None;
    }

    public DateTime? GetExpiration()
    {
      LicenseStatus status = GetStatus();
      if (status != LicenseStatus.Evaluation && status != LicenseStatus.Subscription)
        return null;
      return LicenseHeaderParser.GetExpiryDate(data);
    }
  }
}
