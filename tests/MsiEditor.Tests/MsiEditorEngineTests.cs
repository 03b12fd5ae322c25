namespace MsiEditor.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.MsiDataModel;
    using Xunit;

    /// <summary>
    /// The editor's engine on a small package made with msitools' msibuild, through the msi.dll stand-in.
    /// </summary>
    public class MsiEditorEngineTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "msieditor-tests-" + Guid.NewGuid().ToString("N"));

        public MsiEditorEngineTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OpenChangeAddSaveAndReopen()
        {
            var path = MakePackage();
            using (var msi = Msi.Open(path))
            {
                var property = msi.Tables["Property"];
                Assert.Equal(new[] { "Property" }, property.KeyColumns.Select(c => c.ColumnName));
                Assert.Equal("Demo", property.Rows.GetByKeys("ProductName")["Value"]);

                property.Rows.GetByKeys("ProductName")["Value"] = "Demo 2";
                property.AddRow("ARPCONTACT", "Support");
                Assert.True(msi.IsChanged);
                msi.Save();
                Assert.False(msi.IsChanged);
            }

            using (var msi = Msi.Open(path, true))
            {
                var property = msi.Tables["Property"];
                Assert.Equal("Demo 2", property.Rows.GetByKeys("ProductName")["Value"]);
                Assert.Equal("Support", property.Rows.GetByKeys("ARPCONTACT")["Value"]);
                Assert.Equal(MsiRowState.Unchanged, property.Rows.GetByKeys("ARPCONTACT").RowState);
            }
        }

        private string MakePackage()
        {
            File.WriteAllText(Path.Combine(folder, "Directory.idt"),
                "Directory\tDirectory_Parent\tDefaultDir\r\ns72\tS72\tl255\r\nDirectory\tDirectory\r\n" +
                "TARGETDIR\t\tSourceDir\r\nProgramFilesFolder\tTARGETDIR\t.\r\nINSTALLDIR\tProgramFilesFolder\tMYAPP|My App\r\nBIN\tINSTALLDIR\tbin\r\n");
            File.WriteAllText(Path.Combine(folder, "Property.idt"),
                "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\nProductName\tDemo\r\nManufacturer\tAcme\r\n");
            var start = new ProcessStartInfo("msibuild", "test.msi -i Directory.idt Property.idt") { WorkingDirectory = folder, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            return Path.Combine(folder, "test.msi");
        }
    }
}
