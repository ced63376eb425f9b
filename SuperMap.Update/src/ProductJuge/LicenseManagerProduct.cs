using System;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Collections;

namespace SuperMap.Update.ProductJuge
{
    public class LicenseManagerProduct : IProduct
    {
        public Product Juge(string path)
        {
            string[] files = Directory.GetFiles(path);
            int licenseReadCount = 0;
            string licenseManagerFile = string.Empty;
            foreach (string file in files)
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                // A name containing both words counts only as a LicenseRead file because of the
                // else-if; with several matching executables, the last one listed is kept.
                if (fileName.Contains("LicenseRead"))
                {
                    licenseReadCount++;
                }
                // Only the LicenseManager program is loaded below; its .config or .pdb is no assembly.
                else if (fileName.Contains("LicenseManager") && Path.GetExtension(file).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    licenseManagerFile = file;
                }
            }
            Product product=null ;
            // The counter counts the LicenseRead files; the LicenseManager program must be there too.
            if (licenseReadCount > 0 && licenseManagerFile.Length > 0)//必须2个文件都在一个目录
            {
                // A file that is not a loadable .NET assembly makes LoadFile throw out of Juge.
                Assembly assembly = Assembly.LoadFile(licenseManagerFile);
                //读取LicenseManager的版本号
                string[] names = assembly.GetManifestResourceNames();
                string version = string.Empty;
                foreach (string name in names)
                {
                    // Only the first resource whose name contains this text is read; the break
                    // after it ends the search whether or not a Version key was found.
                    if (name.Contains("SuperMap.Properties.Resources.resources"))
                    {
                        Stream stream = assembly.GetManifestResourceStream(name);
                        if (stream == null)
                        {
                            break;
                        }
                        using (ResourceReader reader = new ResourceReader(stream))
                        {
                            IDictionaryEnumerator enumerator = reader.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                if (enumerator.Key.ToString().Equals("Version"))
                                {
                                    version = enumerator.Value.ToString();
                                    break;
                                }
                            }
                        }
                        break;
                    }
                }
                product = new Product();
                product.ProductType = ProductType.SuperMapLicenseManager;
                product.Platform = Platforms.Win32;
                product.Version = string.IsNullOrEmpty(version)?"6.0.0.0":version;
                Version ver = new Version(product.Version);
                if (ver.Major == 7)
                {
                    Global.Series = "7C";
                }
                else
                {
                    Global.Series = "6R";
                }
                product.Series = Global.Series;
                Language lang = Language.ENU;
                string[] descDirs = Directory.GetDirectories(path, "*-*");//默认生成的语系目录为zh-CN, en-US
                // There is no break, so among zh-CN and ja-JP directories the last one listed
                // wins. en-US directories do not change the value, so ENU stays only when neither
                // zh-CN nor ja-JP appears.
                foreach (string dir in descDirs)
                {
                    if (dir.Contains("zh-CN"))
                    {
                        lang = Language.CHS;
                    }
                    else if (dir.Contains("ja-JP"))
                    {
                        lang = Language.JPA;
                    }
                }
                product.Language = lang;
            }
            return product;
        }
    }

    
}
