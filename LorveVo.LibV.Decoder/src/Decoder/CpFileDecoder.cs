/*
 * Exposes the base class's CP file decoding as a public static call, passing the stream, package
 * and error flag through unchanged.
 */
#region

using System.IO;
using LorveVo.LibV;

#endregion

namespace LorveVo.LibV.Decoder
{
  public class CpFileDecoder : CpFileDecoderBase
  {
    public static bool DecodeCpFile( Stream cpFile, SftPackage associatedSftPackage, bool ignoreErrosInVeConfiguration )
    {
      return CpFileDecoderBase.DecodeCpFile( cpFile, associatedSftPackage, ignoreErrosInVeConfiguration );
    }
  }
}
