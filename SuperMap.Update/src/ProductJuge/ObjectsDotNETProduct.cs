/*
 * Recognizes an installation whose bin subfolder passes Product.IsUGCDirectory and holds
 * SuperMap.*.dll assemblies, then describes it from SuperMap.Data.dll. The file version of that
 * DLL picks the series, its bitness picks the platform, and the bin folder gives the language.
 * IsDotNET gates Juge, and Juge returns null when either that check fails or the data DLL is
 * absent.
 */
using System.IO;

namespace SuperMap.Update.ProductJuge
{
    class ObjectsDotNETProduct : IProduct
    {
        public Product Juge(string path)
        {
            Product product = null;

            if (IsDotNET(path))
            {
                string binPath = Path.Combine(path, "Bin");

                string dataPath = Path.Combine(binPath, "SuperMap.Data.dll");

                if (File.Exists(dataPath))
                {
                    var version = Product.GetVersion(dataPath);

                    // System.Version needs a well-formed version string and throws on one it
                    // cannot parse.
                    var majorVersion = new System.Version(version);

                    // Major version 7 maps to series 7C and any other major version to 6R. The
                    // series is written to the shared Global.Series first and then copied into the
                    // product.
                    if (majorVersion.Major == 7)
                    {
                        Global.Series = "7C";
                    }
                    else
                    {
                        Global.Series = "6R";
                    }

                    product = new Product();
                    product.Series = Global.Series;

                    product.ProductType = ProductType.SuperMapObjectsDotNET;

                    // The platform follows the bitness reported for the data DLL, not the bitness
                    // of the current process.
                    if (Product.UnmanagedDllIs64Bit(dataPath))
                    {
                        product.Platform = Platforms.Win64;
                    }
                    else
                    {
                        product.Platform = Platforms.Win32;
                    }
                    product.Version = version;

                    product.Language = Product.GetLanguage(binPath);
                }
            }
            return product;
        }

        private static bool IsDotNET(string path)
        {
            bool isDotNET = false;
            string[] subDirs = Directory.GetDirectories(path, "bin", SearchOption.TopDirectoryOnly);

            string subpath = string.Empty;

            if (subDirs.Length > 0)
            {
                subpath = subDirs[0];
                if (Product.IsUGCDirectory(subpath))
                {
                    string[] subdataFiles = Directory.GetFiles(subpath, "SuperMap.*.dll", SearchOption.TopDirectoryOnly);

                    // A single matching assembly is enough to treat the folder as a .NET
                    // installation.
                    if (subdataFiles.Length > 0)
                    {
                        isDotNET = true;
                    }
                }
            }

            return isDotNET;
        }
    }
}
