using System;

namespace Lorvevo.LibV.Exceptions
{
  /// <summary>
  /// Exception thrown if the Dynamic configuration data could not be encoded as expected
  /// </summary>
  public class DynamicConfigurationEncodingException : Exception
  {
    /// <summary>
    /// Internal: only this assembly throws it.
    /// </summary>
    internal DynamicConfigurationEncodingException(string message)
      : base(message)
    {}

    /// <summary>
    /// Keeps the underlying failure as InnerException, preserving its stack trace.
    /// </summary>
    internal DynamicConfigurationEncodingException(string message, Exception innerException)
      : base(message, innerException)
    { }
  }
}
