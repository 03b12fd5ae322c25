using System;

namespace Lorvevo.LibV.Exceptions
{
  /// <summary>
  /// Exception thrown if the windows installer package could not be decoded as expected
  /// </summary>
  public class MsiDecodingException : Exception
  {
    /// <summary>
    /// Internal, so only this assembly can throw it; callers can only catch it.
    /// </summary>
    internal MsiDecodingException(string message) : base(message)
    { }
  }
}
