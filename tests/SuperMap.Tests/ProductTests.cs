/*
 * Checks product detection by building a temporary folder for each product kind, running
 * Product.Juge on it, and deleting it afterwards. It also pins down the rules the update relies
 * on: version comparison, reading product.xml, splitting a download into segments, reading the
 * machine type of a DLL, and taking a file name from a URL.
 */
using System.Collections.Generic;
using System.IO;
using SuperMap.Update;
using SuperMap.Update.Downloader;
using Xunit;

namespace SuperMap.Tests
{
    /// <summary>
    /// Recognising the product (each detector on a folder made here) and the rules the jobs rest on.
    /// </summary>
    public class ProductTests
    {
        /// <summary>
        /// Returns the new bin path so that callers can add the marker files that identify each
        /// product.
        /// </summary>
        private static string MakeBin(string root, string binName)
        {
            string bin = Path.Combine(root, binName);
            Directory.CreateDirectory(bin);
            // IsUGCDirectory on Linux wants more than 15 lib*.so files.
            for (int i = 0; i < 16; i++)
            {
                File.WriteAllText(Path.Combine(bin, "libSu" + i + ".so"), string.Empty);
            }
            return bin;
        }

        /// <summary>
        /// The folder is deleted even if building it or detection throws, so assertions only read
        /// values that Juge has already returned.
        /// </summary>
        private static Product JugeNewFolder(System.Action<string> make)
        {
            string root = TestFolders.NewTemp();
            try
            {
                make(root);
                return Product.Juge(root);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void EachDetectorRecognisesItsFolder()
        {
            Product desktop = JugeNewFolder(root =>
            {
                string bin = MakeBin(root, "Bin");
                // The zh-CN subfolder is what makes the language CHS.
                Directory.CreateDirectory(Path.Combine(bin, "zh-CN"));
                File.WriteAllText(Path.Combine(bin, "SuperMap.Desktop.Startup.exe"), string.Empty);
                // The compiled DLL supplies the version, and its x64 machine type gives Win64.
                TestFolders.CompileVersionDll(Path.Combine(bin, "SuperMap.Data.dll"), "7.1.2.3", "x64");
            });
            Assert.Equal(ProductType.SuperMapDeskproDotNET, desktop.ProductType);
            Assert.Equal("7.1.2.3", desktop.Version);
            Assert.Equal("SuperMap iDesktop 7C", Product.GetProductTypeName(desktop));
            Assert.Equal(Platforms.Win64, desktop.Platform);
            Assert.Equal(Language.CHS, desktop.Language);

            Product editor = JugeNewFolder(root =>
            {
                string bin = MakeBin(root, "bin");
                File.WriteAllText(Path.Combine(bin, "iMapEditor.exe"), string.Empty);
                TestFolders.CompileVersionDll(Path.Combine(bin, "SuperMap.Data.dll"), "6.1.0.0", "x86");
            });
            Assert.Equal(ProductType.SuperMapMapEditor, editor.ProductType);
            Assert.Equal("6R", editor.Series);
            Assert.Equal(Platforms.Win32, editor.Platform);
            Assert.Equal(Language.ENU, editor.Language);

            // ObjectsDotNET looks for "bin" and then reads "Bin", one folder on Windows; here two.
            Product objects = JugeNewFolder(root =>
            {
                File.WriteAllText(Path.Combine(MakeBin(root, "bin"), "SuperMap.Mapping.dll"), string.Empty);
                Directory.CreateDirectory(Path.Combine(root, "Bin", "ja-JP"));
                TestFolders.CompileVersionDll(Path.Combine(root, "Bin", "SuperMap.Data.dll"), "7.0.0.0", "x86");
            });
            Assert.Equal(ProductType.SuperMapObjectsDotNET, objects.ProductType);
            Assert.Equal(Language.JPA, objects.Language);

            Product java = JugeNewFolder(root =>
            {
                string bin = MakeBin(root, "Bin");
                File.WriteAllText(Path.Combine(bin, "com.supermap.data.jar"), string.Empty);
                // The expected platform follows the bit width of the test process itself, read
                // from IntPtr.Size.
                File.Copy(Path.Combine(TestFolders.Base, "libkernel32.so"), Path.Combine(bin, "libSuBase.so"));
            });
            Assert.Equal(ProductType.SuperMapObjectsJava, java.ProductType);
            Assert.Equal(System.IntPtr.Size == 8 ? Platforms.Linux64 : Platforms.Linux32, java.Platform);

            Product center = JugeNewFolder(root =>
            {
                File.WriteAllText(Path.Combine(root, "hasp_net_windows.dll"), string.Empty);
                File.WriteAllText(Path.Combine(root, "sntl_adminapi_net_windows.dll"), string.Empty);
                // The two licensing DLLs beside the exe identify License Center, and the version
                // comes from the exe.
                TestFolders.CompileVersionDll(Path.Combine(root, "SuperMap.LicenseCenter.exe"), "7.2.0.0", "x86");
            });
            Assert.Equal(ProductType.SuperMapLicenseCenter, center.ProductType);
            Assert.Equal("7.2.0.0", center.Version);

            // The manager's .config and .pdb are no assemblies to load.
            Product manager = JugeNewFolder(root =>
            {
                File.WriteAllText(Path.Combine(root, "LicenseRead.dll"), string.Empty);
                TestFolders.CompileVersionDll(Path.Combine(root, "SuperMapLicenseManager.exe"), "6.0.0.0", "x86");
                File.WriteAllText(Path.Combine(root, "SuperMapLicenseManager.exe.config"), "<configuration/>");
                File.WriteAllText(Path.Combine(root, "SuperMapLicenseManager.pdb"), string.Empty);
            });
            Assert.Equal(ProductType.SuperMapLicenseManager, manager.ProductType);
            Assert.Equal("6.0.0.0", manager.Version);

            // A bin folder with only library files has no product marker, so detection gives null.
            Assert.Null(JugeNewFolder(root => MakeBin(root, "Bin")));
            // Two LicenseRead files without the manager are no License Manager.
            Assert.Null(JugeNewFolder(root =>
            {
                File.WriteAllText(Path.Combine(root, "LicenseRead.dll"), string.Empty);
                File.WriteAllText(Path.Combine(root, "LicenseRead.xml"), string.Empty);
            }));
        }

        [Fact]
        public void NeedToUpateOnlyWithinTheMajorVersion()
        {
            // A null current version gives true. An empty update version, or a current version
            // that is not a number, gives false.
            Assert.True(Product.NeedToUpate("7.0.0.0", "7.0.1.0"));
            Assert.False(Product.NeedToUpate("7.0.1.0", "7.0.1.0"));
            Assert.False(Product.NeedToUpate("6.9.0.0", "7.0.0.0"));
            Assert.True(Product.NeedToUpate(null, "6.1"));
            Assert.False(Product.NeedToUpate("6.0.0.0", ""));
            Assert.False(Product.NeedToUpate("abc", "7.0"));
        }

        [Fact]
        public void FromXMLFillsTheCheckParametersAndSkipsAnUnknownPlatform()
        {
            string file = Path.Combine(TestFolders.NewTemp(), "product.xml");
            // "Mac" is not a known platform, so FromXML adds no platform parameter but still keeps
            // the version as written.
            File.WriteAllText(file, "<product name=\"SuperMapMapEditor\" version=\"7.1\" platform=\"Mac\" language=\"JPA\"/>");
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            Product product = Product.FromXML(file, parameters);
            Assert.Equal(ProductType.SuperMapMapEditor, product.ProductType);
            Assert.Equal(Language.JPA, product.Language);
            Assert.Equal("7.1", parameters["version"]);
            Assert.False(parameters.ContainsKey("platform"));
            // A missing product.xml gives null.
            Assert.Null(Product.FromXML(file + ".none", parameters));
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Fact]
        public void SegmentsKeepTheMinimumSizeAndCoverTheFile()
        {
            long min = Setting.MinSegmentSize;
            // The shared minimum is changed for one call and restored right after it, before any
            // assertion can fail and leave the change in place.
            Setting.MinSegmentSize = 300;
            CalculatedSegment[] segments = new MinSizeSegmentCalculator().GetSegments(4, new RemoteFileInfo { FileSize = 1000 });
            Setting.MinSegmentSize = min;
            // Four parts of 250 bytes would fall below the 300-byte minimum, so there are three
            // parts of 333: 0–333, 333–666 and 666–1000, with the last one ending at the file
            // size.
            Assert.Equal(3, segments.Length);
            Assert.Equal(333, segments[1].StartPosition);
            Assert.Equal(1000, segments[2].EndPosition);

            // Segments past 2 GB keep their 64-bit ends.
            segments = new MinSizeSegmentCalculator().GetSegments(2, new RemoteFileInfo { FileSize = 6L << 30 });
            Assert.Equal(3L << 30, segments[0].EndPosition);
            Assert.Equal(3L << 30, segments[1].StartPosition);
        }

        [Fact]
        public void PEMachineTypeTellsThe64BitDll()
        {
            string folder = TestFolders.NewTemp();
            // x64 should read as 64-bit and anycpu should not.
            TestFolders.CompileVersionDll(Path.Combine(folder, "a.dll"), "1.0", "x64");
            TestFolders.CompileVersionDll(Path.Combine(folder, "b.dll"), "1.0", "anycpu");
            Assert.True(Product.UnmanagedDllIs64Bit(Path.Combine(folder, "a.dll")));
            Assert.False(Product.UnmanagedDllIs64Bit(Path.Combine(folder, "b.dll")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GetWebFileNameTakesTheUnescapedLastPart()
        {
            // The query is dropped and %20 is unescaped, which leaves "a b.zip".
            Assert.Equal("a b.zip", Global.GetWebFileName("http://127.0.0.1:8020/p/7.0/a%20b.zip?x=1"));
        }
    }
}
