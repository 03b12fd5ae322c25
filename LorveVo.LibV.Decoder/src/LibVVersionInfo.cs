/*
 * Holds the library's version parts as compile-time string constants, joined into dotted version
 * strings.
 */
#region


#endregion

namespace Lorvevo.LibV
{
  public static class LibVVersionInfo
  {
    internal const string MAJORVERSION = "6";
    internal const string MINORVERSION = "6";
    internal const string REVISIONVERSION = "1";
    public const string BUILDVERSION = "2100";

    /// <summary>
    /// Evaluates to "6.6"; Version then adds the revision to give "6.6.1".
    /// </summary>
    public const string ShortVersion = MAJORVERSION + "." + MINORVERSION;
    public const string Version = ShortVersion + "." + REVISIONVERSION;

    /// <summary>
    /// Joins all four parts with dots, giving "6.6.1.2100".
    /// </summary>
    public const string FullVersion = Version + "." + BUILDVERSION;
  }
}
