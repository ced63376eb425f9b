/*
 * Recognizes a product from the names of files directly inside the given folder. It builds a
 * Win32, Chinese-language Product for it, or returns null when too few names match; the version
 * read from the executable decides the shared Global.Series.
 */
using System.IO;

namespace SuperMap.Update.ProductJuge
{
    class LicenseCenterProduct : IProduct
    {
        public Product Juge(string path)
        {
            //BIN目录下的子文件
            string[] subfiles = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);

            int iSubFileCount = 0;
            string sLicenseCenterFile = string.Empty;

            foreach (var subfile in subfiles)
            {
                var fileName = Path.GetFileName(subfile);

                // Each file that matches one of the three name fragments adds one to the count.
                // Only the executable's path is kept, for reading the version.
                if (fileName.Contains("hasp_net_windows.dl"))
                {
                    iSubFileCount++;
                }
                else if (fileName.Contains("sntl_adminapi_net_windows.dll"))
                {
                    iSubFileCount++;
                }
                else if (fileName.Contains("SuperMap.LicenseCenter.exe"))
                {
                    iSubFileCount++;
                    sLicenseCenterFile = subfile;
                }
            }

            Product product = null;

            // At least three matching files are needed before a product is reported.
            if (iSubFileCount > 2)
            {
                var version = Product.GetVersion(sLicenseCenterFile);

                product = new Product();
                product.ProductType = ProductType.SuperMapLicenseCenter;
                product.Platform = Platforms.Win32;
                product.Version = string.IsNullOrEmpty(version) ? "7.0.0.0" : version;

                var v = new System.Version(product.Version);
                // Only major version 7 changes the shared Global.Series. For any other version,
                // whatever value earlier code left there is copied into the product.
                if (v.Major == 7)
                {
                    Global.Series = "7C";
                }

                product.Series = Global.Series;
                product.Language = Language.CHS;
            }

            return product;
        }
    }
}
