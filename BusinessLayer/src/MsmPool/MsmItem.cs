/*
 * Holds the package code, name, size, last write time and owning pool recorded for one merge
 * module in the pool.
 */
using System;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
    public class MsmItem : IMsmItem
    {
        public MsmItem() { }

        public Guid PackageCode { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime LastWriteTime { get; set; }
        public IMsmPool Pool { get; set; }
    }
}
