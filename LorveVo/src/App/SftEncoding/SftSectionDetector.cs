/*
 * Maps a section signature, as a byte array, to its section type. It compares the signature byte
 * by byte against each known signature constant in turn. ArraysEqual does the comparison and
 * DetectSectionType walks the list, returning Unknown for a null signature or one that matches no
 * constant.
 */
using LorveVo.LibV.Structures;

namespace App.SftEncoding
{
    internal static class SftSectionDetector
    {
        /// <summary>
        /// Two arrays are equal only when both are non-null, have the same length and match at
        /// every index.
        /// </summary>
        internal static bool ArraysEqual(byte[] a, byte[] b)
        {
            int ix = 0;

            // Null on either side counts as unequal, even when both arrays are null.
            if (a == null)
                return false;
            else if (b == null)
                return false;
            else if (a.Length != b.Length)
                return false;

            for (ix = 0; ix < a.Length; ix++)
            {
                if (a[ix] != b[ix])
                    return false;
            }

            return true;
        }

        internal static SftSectionTypeIdentifier DetectSectionType(byte[] siSignature)
        {
            // Each constant is tried in order, and the first one that matches decides the type.
            if (siSignature == null)
                return SftSectionTypeIdentifier.Unknown;
            else if (ArraysEqual(siSignature, SftConstants.DsftSignature))
                return SftSectionTypeIdentifier.Dsft;
            else if (ArraysEqual(siSignature, SftConstants.BmapSignature))
                return SftSectionTypeIdentifier.Bmap;
            else if (ArraysEqual(siSignature, SftConstants.CidxSignature))
                return SftSectionTypeIdentifier.Cidx;
            else if (ArraysEqual(siSignature, SftConstants.ContSignature))
                return SftSectionTypeIdentifier.Cont;
            else if (ArraysEqual(siSignature, SftConstants.DataSignature))
                return SftSectionTypeIdentifier.Data;
            else if (ArraysEqual(siSignature, SftConstants.IndxSignature))
                return SftSectionTypeIdentifier.Indx;
            else if (ArraysEqual(siSignature, SftConstants.PropSignature))
                return SftSectionTypeIdentifier.Prop;
            else if (ArraysEqual(siSignature, SftConstants.SmffSignature))
                return SftSectionTypeIdentifier.Smff;

            // A signature that matches none of the constants, including one of the wrong length,
            // ends up here.
            return SftSectionTypeIdentifier.Unknown;
        }
    }
}
