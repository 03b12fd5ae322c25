using System;
using System.Security.AccessControl;

namespace LorveVo.LibV.Structures
{
    public static class SftConstants
    {
        /// <summary>
        /// Four-byte section signatures, each the ASCII codes of the letters in the trailing
        /// comment. The arrays are shared, and callers must not modify them.
        /// </summary>
        public static readonly byte[] SmffSignature = new byte[] { 83, 77, 70, 70 }; //  ,  'S' , 'M' , 'F' , 'F'
        public static readonly byte[] DsftSignature = new byte[] { 68, 83, 70, 84 }; //  ,  'D' , 'S' , 'F' , 'T'
        public static readonly byte[] PropSignature = new byte[] { 80, 82, 79, 80 }; //  ,  'P' , 'R' , 'O' , 'P'
        public static readonly byte[] IndxSignature = new byte[] { 73, 78, 68, 88 }; //  ,  'I' , 'N' , 'D' , 'X'
        public static readonly byte[] CidxSignature = new byte[] { 67, 73, 68, 88 }; //  ,  'C' , 'I' , 'D' , 'X'
        public static readonly byte[] BmapSignature = new byte[] { 66, 77, 65, 80 }; //  ,  'B' , 'M' , 'A' , 'P'
        public static readonly byte[] ContSignature = new byte[] { 67, 79, 78, 84 }; //  ,  'C' , 'O' , 'N' , 'T'
        public static readonly byte[] DataSignature = new byte[] { 68, 65, 84, 65 }; //  ,  'D' , 'A' , 'T' , 'A'
        public static readonly byte[] SecdSignature = new byte[] { 83, 69, 67, 68 }; //  ,  'S' , 'E' , 'C' , 'D'

        public static class SecurityDescriptors
        {
            /// <summary>
            /// An SDDL descriptor in which the owner and group are Everyone (WD) and one allow ACE
            /// grants Everyone full file access (FA).
            /// </summary>
            public static readonly RawSecurityDescriptor EveryoneDescriptor =
                new RawSecurityDescriptor("O:WDG:WDD:(A;;FA;;;WD)");
        }

        public static class Guids
        {
            /// <summary>
            /// A GUID with all 16 bytes set to 0xff, the highest possible value.
            /// </summary>
            public static readonly Guid MaxGuid = new Guid(new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff });
        }

    }
}
