/*
 * Identifies which installed product a directory holds, and supplies helpers for reading a
 * product's version, language, bitness and display name. Juge hands the path to each registered
 * detector in turn and returns the first non-null Product it gets back. FromXML instead reads the
 * same fields from a product XML file and copies them into the caller's parameter dictionary.
 * NeedToUpate compares a current and an offered version string, and GetProductTypeName turns
 * ProductType plus Series into a display name.
 */
using SuperMap.Update.ProductJuge;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace SuperMap.Update
{
    /// <summary>
    /// 产品信息
    /// </summary>
    public class Product
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards; its order is the
        /// priority order that Juge uses.
        /// </summary>
        static List<IProduct> m_products;

        /// <summary>
        /// Runs once before the first static use of Product. The order matters: when several
        /// detectors would accept a path, the earlier one wins, so the two license detectors added
        /// here are tried last.
        /// </summary>
        static Product()
        {
            m_products = new List<IProduct>(); 

            m_products.Add(new DeskproDotNETProduct());
            m_products.Add(new MapEditorProduct());
            m_products.Add(new ObjectsDotNETProduct());
            m_products.Add(new ObjectJavaProduct());

            m_products.Add(new LicenseCenterProduct());
            m_products.Add(new LicenseManagerProduct());
        }
        //----属性

        /// <summary>
        /// 产品类型
        /// </summary>
        public ProductType ProductType { get; set; }
        /// <summary>
        /// 运行平台
        /// </summary>
        public Platforms Platform { get; set; }
        /// <summary>
        /// 语言种类
        /// </summary>
        public Language Language { get; set; }
        /// <summary>
        /// 版本号
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Holds a series tag such as "7C" or "6R". GetProductTypeName only tests it against "7C",
        /// so any other value, including null, picks the older names.
        /// </summary>
        public string Series { get; set; }

        //-----方法
        /// <summary>
        /// 判断路径中产品信息
        /// </summary>
        /// <param name="path"></param>
        /// <returns>若为null则表示否</returns>
        public static Product Juge(string path)
        {
            Product product = null;
            // Stops at the first detector that returns a product; if none does, product stays null
            // and null is returned.
            foreach (IProduct p in m_products)
            {
                product = p.Juge(path);
                if (product != null)
                {
                    break;
                }
            }
            return product;
        }

        /// <summary>
        /// 获取文件的版本
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetVersion(string file)
        {
            // Returns an empty string when the file is missing or carries no product version.
            string version = string.Empty;
            if (File.Exists(file))
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                if (info != null && info.ProductVersion != null)
                {
                    version = info.ProductVersion.Replace(", ", ".");
                }
            }
            return version;
        }

        /// <summary>
        /// 由 Bin 目录下的语系目录判断产品语言
        /// </summary>
        public static Language GetLanguage(string binPath)
        {
            // ENU is the result when no subdirectory matches any of the three culture names.
            Language lang = Language.ENU;
            var subdirs = Directory.GetDirectories(binPath, "*-*");

            // The first subdirectory in the returned order that contains one of the names decides,
            // so a directory holding both zh-CN and ja-JP gives whichever is listed first.
            foreach (string subdir in subdirs)
            {
                if (subdir.Contains("zh-CN"))
                {
                    lang = Language.CHS;
                    break;
                }

                if (subdir.Contains("ja-JP"))
                {
                    lang = Language.JPA;
                    break;
                }

                if (subdir.Contains("en-US"))
                {
                    lang = Language.ENU;
                    break;
                }
            }

            return lang;
        }

        /// <summary>
        /// 判断是不是iDesktopX, iObjects目录
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsUGCDirectory(string path)
        {
            bool ret = false;
            // More than 15 matching libraries at the top level count as a match: 16 returns true
            // and 15 returns false. Any OS other than Windows or Linux returns false.
            if (UpdatePreparer.GetCurrentOS() == OSType.Windows)
            {
                string[] dlls = Directory.GetFiles(path, "Su*.dll", SearchOption.TopDirectoryOnly);
                ret = dlls.Length > 15;
            }
            else if (UpdatePreparer.GetCurrentOS() == OSType.Linux)
            {
                string[] dlls = Directory.GetFiles(path, "lib*.so", SearchOption.TopDirectoryOnly);
                ret = dlls.Length > 15;
            }
            return ret;
        }


        /// <summary>
        /// Returns null when the file does not exist or has no root product element. Otherwise
        /// productParameter is filled in place under the keys product, version, platform and
        /// language, overwriting earlier values; Series is not set here.
        /// </summary>
        public static Product FromXML(string xmlFile, Dictionary<string, string> productParameter)
        {
            Product product = null;
            if (File.Exists(xmlFile))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlFile);
                XmlNode node = doc.SelectSingleNode("/product");
                if (node != null)
                {
                    product = new Product();
                    //name
                    string productTypeInXML = node.Attributes["name"].InnerText;
                    // A name outside these five leaves ProductType at its default value, though
                    // the raw name is still written to productParameter below.
                    if (productTypeInXML == "SuperMapObjectsDotNET")
                    {
                        product.ProductType = ProductType.SuperMapObjectsDotNET;
                    }
                    else if (productTypeInXML == "SuperMapObjectsJava")
                    {
                        product.ProductType = ProductType.SuperMapObjectsJava;
                    }
                    else if (productTypeInXML == "SuperMapDeskproDotNET")
                    {
                        product.ProductType = ProductType.SuperMapDeskproDotNET;
                    }
                    else if (productTypeInXML == "SuperMapMapEditor")
                    {
                        product.ProductType = ProductType.SuperMapMapEditor;
                    }
                    else if (productTypeInXML == "SuperMapLicenseCenter")
                    {
                        product.ProductType = ProductType.SuperMapLicenseCenter;
                    }
                    productParameter["product"] = productTypeInXML;
                    //version
                    string version = node.Attributes["version"].InnerText;
                    product.Version = version;
                    productParameter["version"] = version;

                    //platform
                    string platform = node.Attributes["platform"].InnerText;
                    // An unparsable platform is only traced: Platform keeps its default, the
                    // platform key is not written, and the language step still runs.
                    try
                    {
                        product.Platform = (Platforms)Enum.Parse(typeof(Platforms), platform);
                        productParameter["platform"] = platform;
                    }
                    catch (Exception ex)
                    {
                        SuperMap.Update.DebugForm.TraceMessage("PorductFormXmlPlatform", ex);
                    }

                    //language
                    string language = node.Attributes["language"].InnerText;
                    try
                    {
                        product.Language = (Language)Enum.Parse(typeof(Language), language);
                        productParameter["language"] = language;
                    }
                    catch (Exception ex)
                    {
                        SuperMap.Update.DebugForm.TraceMessage("PorductFormXmlLanguage", ex);
                    }

                }
            }
            return product;
        }

        /// <summary>
        /// 获取产品名称
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public static string GetProductTypeName(Product product)
        {
            // A type the switch does not handle yields an empty string.
            string strName = string.Empty;
            switch (product.ProductType)
            {
                case ProductType.SuperMapObjectsDotNET:
                    // Only the exact string "7C" selects the 7C name.
                    if (product.Series == "7C")
                    {
                        strName = "SuperMap iObjects .NET 7C";
                    }
                    else
                    {
                        strName = "SuperMap Objects .NET 6R(2012)";
                    }
                    break;
                case ProductType.SuperMapObjectsJava:
                    if (product.Series == "7C")
                    {
                        strName = "SuperMap iObjects Java 7C";
                    }
                    else
                    {
                        strName = "SuperMap Objects Java 6R(2012)";
                    }
                    break;
                case ProductType.SuperMapLicenseManager:
                    strName = "SuperMap License Manager";
                    break;
                case ProductType.SuperMapDeskproDotNET:
                    if (product.Series == "7C")
                    {
                        strName = "SuperMap iDesktop 7C";
                    }
                    else
                    {
                        strName = "SuperMap Deskpro .NET 6R(2012)";
                    }
                    break;
                case ProductType.SuperMapMapEditor:
                    strName = "iMapEditor 7C";
                    break;
                case ProductType.SuperMapLicenseCenter:
                    strName = "SuperMap License Center";
                    break;
            }
            return strName;
        }

        /// <summary>
        /// 判断是否需要更新
        /// </summary>
        /// <param name="current"></param>
        /// <param name="update"></param>
        /// <returns></returns>
        public static bool NeedToUpate(string current, string update)
        {
            try
            {
                // No offered version means no update.
                if (string.IsNullOrEmpty(update))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(current))
                {
                    current = "6.0.0.0";
                }
                Version cv = new Version(current);
                Version uv = new Version(update);
                if (cv.Major == uv.Major)
                {
                    if (uv > cv)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                SuperMap.Update.DebugForm.TraceMessage("ProductNeedToUpdate", ex);
            }
            return false;
        }

        /// <summary>
        /// 获取dll的PE头，判断其是否是64位dll
        /// </summary>
        /// <param name="dllPath"></param>
        /// <returns></returns>
        public static bool UnmanagedDllIs64Bit(string dllPath)
        {
            // Itanium and x64 images report true; 32-bit x86 and any other machine type report
            // false. Exceptions from reading the file reach the caller.
            switch (GetDllMachineType(dllPath))
            {
                case MachineType.IMAGE_FILE_MACHINE_IA64:
                case MachineType.IMAGE_FILE_MACHINE_AMD64:
                    return true;
                case MachineType.IMAGE_FILE_MACHINE_I386:
                    return false;
            }
            return false;
        }
        private static MachineType GetDllMachineType(string dllPath)
        {
            // Both the reader and the stream are closed in the finally block, including when the
            // header check throws.
            FileStream fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            MachineType machineType;
            try
            {
                // Offset 60 of the file holds a 32-bit offset to the header; the code jumps there
                // and reads the signature, throwing if it is not 17744.
                fs.Seek(60, SeekOrigin.Begin);
                Int32 PEOffset = br.ReadInt32();
                fs.Seek(PEOffset, SeekOrigin.Begin);
                UInt32 PEHead = br.ReadUInt32();
                if (PEHead != 17744)
                {
                    throw (new Exception("Can't find PE header"));
                }
                // The 16-bit field right after the signature is the machine type that
                // UnmanagedDllIs64Bit switches on.
                machineType = (MachineType)br.ReadUInt16();
            }
            finally
            {
                br.Close();
                fs.Close();
            }
            return machineType;
        }
    }
}
