// Stands in for COM's creation and release of mergemod.dll's merge engine where COM cannot create it (Mono).
using System;
using System.Runtime.InteropServices;
using MsmMergeTypeLib;

namespace MsmMergeEngine
{
    public static class MsmMergeFactory
    {
        /// <summary>The merge engine through COM where COM can create it, else the stand-in.</summary>
        public static IMsmMerge2 Create()
        {
            try
            {
                return (IMsmMerge2)new MsmMerge2Class();
            }
            catch (DllNotFoundException)
            {
                // No COM (Mono): ole32.dll is not there.
                return new MsmMerge2();
            }
        }

        public static void Release(IMsmMerge2 obj)
        {
            if (Marshal.IsComObject(obj))
                Marshal.ReleaseComObject(obj);
        }
    }
}
