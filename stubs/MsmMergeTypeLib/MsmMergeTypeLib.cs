// Stands in for the interop of mergemod.dll's type library (MsmMergeTypeLib, {0ADDA82F-2C26-11D2-AD65-00A0C9AF11A6}):
// the members 007 MsmApply calls; _VtblGap methods keep the slots of the others.
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace MsmMergeTypeLib
{
    [ComImport, Guid("351A72AB-21CB-47AB-B7AA-C4D7B02EA305")]
    public interface IMsmMerge2
    {
        void OpenDatabase([MarshalAs(UnmanagedType.BStr)] string Path);
        void OpenModule([MarshalAs(UnmanagedType.BStr)] string Path, short Language);
        void CloseDatabase(bool Commit);
        void CloseModule();
        void OpenLog([MarshalAs(UnmanagedType.BStr)] string Path);
        void CloseLog();
        void _VtblGap1_1();
        IMsmErrors Errors { get; }
        void _VtblGap2_1();
        void Merge([MarshalAs(UnmanagedType.BStr)] string Feature, [MarshalAs(UnmanagedType.BStr)] string RedirectDir);
        void _VtblGap3_1();
        void ExtractCAB([MarshalAs(UnmanagedType.BStr)] string FileName);
        void _VtblGap4_2();
        void ExtractFilesEx([MarshalAs(UnmanagedType.BStr)] string Path, bool LongFileNames, out IMsmStrings FilePaths);
        void _VtblGap5_2();
        IMsmStrings ModuleFiles { get; }
    }

    [ComImport, Guid("0ADDA82A-2C26-11D2-AD65-00A0C9AF11A6")]
    public interface IMsmErrors
    {
        [DispId(0)]
        IMsmError this[int Item] { get; }
        int Count { get; }
    }

    [ComImport, Guid("0ADDA828-2C26-11D2-AD65-00A0C9AF11A6")]
    public interface IMsmError
    {
        void _VtblGap1_3();
        string DatabaseTable { [return: MarshalAs(UnmanagedType.BStr)] get; }
        IMsmStrings DatabaseKeys { get; }
    }

    [ComImport, Guid("0ADDA827-2C26-11D2-AD65-00A0C9AF11A6")]
    public interface IMsmStrings : IEnumerable
    {
        [DispId(0)]
        string this[int Item] { [return: MarshalAs(UnmanagedType.BStr)] get; }
        int Count { get; }
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    /// <summary>The merge engine's class (MsmMerge2); <c>new</c> creates it through COM.</summary>
    [ComImport, Guid("F94985D5-29F9-4743-9805-99BC3F35B678")]
    public class MsmMerge2Class
    {
    }
}
