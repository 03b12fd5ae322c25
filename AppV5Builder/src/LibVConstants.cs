/*
 * Holds shared string constants: a library license key and two package root paths.
 */
namespace AppV5Builder
{
    public static class LibVConstants
    {
        public const string LicenseKey = "YOUR-LIBV-LICENSE-KEY";
        public const string Root = @"Root";
        public const string RootVfs = @"Root\Vfs";
    }
}
