using System;
using System.Linq;
using System.Text;

namespace BusinessLayer.Tables
{
    /// <summary>
    /// Tells whether text can be stored in a package of the given code page without loss; code
    /// page 0 (neutral) holds 7-bit ASCII only. A code page that is not known (-1 when it could
    /// not be read) gives nothing to check against, so the text passes.
    /// </summary>
    internal static class CodePageChecker
    {
        public static bool FitCodePage(string text, int codePage)
        {
            if (string.IsNullOrEmpty(text))
                return true;
            if (codePage == 0)
                return text.All(c => c < 128);
            try
            {
                Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(text);
                return true;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException)
            {
                return true;
            }
        }
    }
}
