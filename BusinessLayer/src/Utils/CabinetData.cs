/*
 * Value type grouping a cabinet's name, sequence number and disk id, all set together by its
 * constructor.
 */
using VALVINEX.Common.CabCompressor;
using System.Security.Cryptography;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    public struct CabinetData
    {
        public string CabName;
        public int Sequence;
        public int DiskId;

        public CabinetData(string name,int sequnce,int diskId)
        {
            CabName = name;
            Sequence = sequnce;
            DiskId = diskId;
        }
    }
}
