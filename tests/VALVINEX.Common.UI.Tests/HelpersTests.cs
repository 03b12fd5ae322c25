/*
 * Checks three UI helpers: size formatting, zipping a folder and opening a link. The size cases
 * cover each unit and the trim flag. The archive test builds a small folder tree in a temporary
 * directory, zips it and reads the archive back. The link test makes sure a blank link leaves the
 * process working directory as it was.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using VALVINEX.Common.UI.Feedback;
using VALVINEX.Common.UI.Helpers;
using Xunit;

namespace VALVINEX.Common.UI.Tests
{
    public class HelpersTests
    {
        [Theory]
        [InlineData(1610612736L, false, "1,5 GB")]
        [InlineData(2147483648L, true, "2 GB")]
        [InlineData(1572864L, false, "1,5 MB")]
        [InlineData(1024L, false, "1,0 KB")]
        [InlineData(1023L, true, "1023 Bytes")]
        public void SizeStringsTruncateToOneDecimalWithComma(long bytes, bool trim, string expected)
        {
            Assert.Equal(expected, SizeStringsHelper.CreateSizeString(bytes, trim));
        }

        [Fact]
        public void ArchiveFolderZipsTheFolderContentsAtTheArchiveRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var source = Directory.CreateDirectory(Path.Combine(root, "report")).FullName;
            File.WriteAllText(Path.Combine(source, "latest.log"), "log line");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "more.txt"), "more");
            // The output folder does not exist yet; the archive is still expected to be written
            // there.
            var output = Path.Combine(root, "feedback");

            ArchiveHelper.ArchiveFolder(source, "App_FeedbackReport.zip", output);

            using (var zip = ZipFile.Read(Path.Combine(output, "App_FeedbackReport.zip")))
            {
                var names = zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).OrderBy(n => n).ToArray();
                // Entry names are relative to the source folder, with no "report" prefix, and
                // nested files use forward slashes, as DotNetZip names them.
                Assert.Equal(new[] { "latest.log", "sub/more.txt" }, names);
                using (var reader = new StreamReader(zip["latest.log"].OpenReader()))
                {
                    Assert.Equal("log line", reader.ReadToEnd());
                }
            }

            // Cleanup runs only after the zip is disposed, since an open archive would block
            // deleting it.
            Directory.Delete(root, true);
        }

        [Fact]
        public void OpenLinkIgnoresABlankRelativeLinkAndKeepsTheWorkingDirectory()
        {
            var saved = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var start = Environment.CurrentDirectory;
            try
            {
                UrlHelper.OpenLink("   ");
                Assert.Equal(start, Environment.CurrentDirectory);
            }
            finally
            {
                // The working directory is restored before the delete, because a folder that is
                // the current directory cannot be removed on Windows.
                Environment.CurrentDirectory = saved;
                Directory.Delete(start);
            }
        }
    }
}
