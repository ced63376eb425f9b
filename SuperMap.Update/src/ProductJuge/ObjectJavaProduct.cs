/*
 * Plugs the Java component's marker file and its OS-dependent version file into UGCProduct.Juge.
 * On Linux it reads the platform from the ELF header instead of the PE header.
 */
using System.IO;

namespace SuperMap.Update.ProductJuge
{
    /// <summary>
    /// Java 组件：Bin 目录中有 com.supermap.data.jar。版本与位数取自本地库
    /// SuBase.dll（Windows）或 libSuBase.so（Linux），Linux 下也能识别。
    /// </summary>
    class ObjectJavaProduct : UGCProduct
    {
        protected override ProductType ProductType
        {
            get { return ProductType.SuperMapObjectsJava; }
        }

        protected override string MarkerFile
        {
            get { return "com.supermap.data.jar"; }
        }

        protected override string VersionFile
        {
            get { return UpdatePreparer.GetCurrentOS() == OSType.Linux ? "libSuBase.so" : "SuBase.dll"; }
        }

        protected override Platforms GetPlatform(string versionFile)
        {
            // Off Linux the version file is a Windows library, so the base PE check applies.
            if (UpdatePreparer.GetCurrentOS() != OSType.Linux)
            {
                return base.GetPlatform(versionFile);
            }
            // ELF 头第 5 个字节为 2 表示 64 位
            using (FileStream fs = new FileStream(versionFile, FileMode.Open, FileAccess.Read))
            {
                // Any other byte gives Linux32, including -1 when the file is shorter than five
                // bytes.
                fs.Seek(4, SeekOrigin.Begin);
                return fs.ReadByte() == 2 ? Platforms.Linux64 : Platforms.Linux32;
            }
        }
    }
}
