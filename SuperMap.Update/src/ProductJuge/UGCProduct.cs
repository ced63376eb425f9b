/*
 * Shared detection for products that keep a marker file in their Bin directory. Subclasses name
 * the type, marker and version file, and Juge returns either null or a filled Product. It also
 * sets Global.Series as a side effect, only on success, so the last successful Juge decides the
 * series.
 */
using System;
using System.IO;

namespace SuperMap.Update.ProductJuge
{
    /// <summary>
    /// 桌面、地图编辑器与 Java 组件产品共同的识别步骤：产品目录下有 IsUGCDirectory 认可的 Bin 目录，
    /// 其中有该产品的标识文件；版本取自版本文件，系列写入 Global.Series，语言按语系目录判断。
    /// </summary>
    abstract class UGCProduct : IProduct
    {
        /// <summary>
        /// 产品类型
        /// </summary>
        protected abstract ProductType ProductType { get; }

        /// <summary>
        /// Bin 目录中标识产品的文件
        /// </summary>
        protected abstract string MarkerFile { get; }

        /// <summary>
        /// Bin 目录中提供版本与位数的文件
        /// </summary>
        protected abstract string VersionFile { get; }

        public Product Juge(string path)
        {
            // Windows 下目录名不区分大小写，这里按同样的规则查找 Bin 目录
            string binPath = null;
            // Only the direct subdirectories are searched, and the first one named bin in any
            // letter case is used.
            foreach (string dir in Directory.GetDirectories(path))
            {
                if (string.Equals(Path.GetFileName(dir), "bin", StringComparison.OrdinalIgnoreCase))
                {
                    binPath = dir;
                    break;
                }
            }
            // A missing Bin directory, one that IsUGCDirectory rejects, or a missing marker file
            // each yield null.
            if (binPath == null || !Product.IsUGCDirectory(binPath) || !File.Exists(Path.Combine(binPath, MarkerFile)))
            {
                return null;
            }
            string versionFile = Path.Combine(binPath, VersionFile);
            if (!File.Exists(versionFile))
            {
                return null;
            }

            Product product = new Product();
            product.ProductType = ProductType;
            string version = Product.GetVersion(versionFile);
            // 无版本信息时按 6.0.0.0 处理，与 Product.NeedToUpate 一致
            product.Version = string.IsNullOrEmpty(version) ? "6.0.0.0" : version;
            Global.Series = new Version(product.Version).Major == 7 ? "7C" : "6R";
            product.Series = Global.Series;
            product.Platform = GetPlatform(versionFile);

            product.Language = Product.GetLanguage(binPath);
            return product;
        }

        /// <summary>
        /// 由版本文件的 PE 头判断运行平台
        /// </summary>
        protected virtual Platforms GetPlatform(string versionFile)
        {
            // Virtual so that ObjectJavaProduct can read an ELF header on Linux instead.
            return Product.UnmanagedDllIs64Bit(versionFile) ? Platforms.Win64 : Platforms.Win32;
        }
    }
}
