/*
 * Reads the fixed header at the start of an SFT section from a byte buffer. It keeps the raw
 * four-byte signature and the section's size and flags byte, and takes the section type from the
 * signature. A default instance has a null Signature until Parse fills it.
 */
using System;

using LorveVo.LibV.Structures;

namespace App.SftEncoding
{
    internal struct SftSectionHeader
    {

        #region Fields
        SftSectionTypeIdentifier m_eId;
        byte[] m_SafetyCode;
        uint m_uiSizeInBytes;
        byte m_RefreshTtl;
        #endregion Fields

        #region Properties

        public SftSectionTypeIdentifier Type
        {
            get { return m_eId; }
        }

        public byte[] Signature
        {
            get { return m_SafetyCode; }
        }

        public uint SizeOfSectionInBytes
        {
            get { return m_uiSizeInBytes; }
        }

        public byte Flags
        {
            get { return m_RefreshTtl; }
        }

        #endregion Properties


        /// <summary>
        /// The buffer must hold at least 9 bytes: signature at 0–3, size at 4–7, flags at 8. A
        /// shorter buffer makes the copy or conversion throw.
        /// </summary>
        public static SftSectionHeader Parse(byte[] decodeBuffer)
        {
            SftSectionHeader decodedType = new SftSectionHeader();

            // The signature goes into its own new array, so later changes to decodeBuffer do not
            // alter it.
            decodedType.m_SafetyCode = new byte[4];
            Buffer.BlockCopy(decodeBuffer, 0, decodedType.m_SafetyCode, 0, 4);

           // BitConverter follows the machine's byte order; on little-endian hardware the bytes 10
           // 00 00 00 give 16.
           decodedType.m_uiSizeInBytes = BitConverter.ToUInt32(decodeBuffer, 4);
           decodedType.m_RefreshTtl = decodeBuffer[8];
           decodedType.m_eId = SftSectionDetector.DetectSectionType(decodedType.m_SafetyCode);

           return decodedType;
        }


    }
}
