/*
 * Supplies the product type, marker file and version file that UGCProduct.Juge checks. Version and
 * platform come from the same library as in MapEditorProduct.
 */
namespace SuperMap.Update.ProductJuge
{
    /// <summary>
    /// 桌面产品：Bin 目录中有桌面程序 SuperMap.Desktop.Startup.exe。
    /// 桌面的 Bin 目录也满足 ObjectsDotNETProduct，因此检测列表中排在它之前。
    /// </summary>
    class DeskproDotNETProduct : UGCProduct
    {
        protected override ProductType ProductType
        {
            get { return ProductType.SuperMapDeskproDotNET; }
        }

        protected override string MarkerFile
        {
            get { return "SuperMap.Desktop.Startup.exe"; }
        }

        protected override string VersionFile
        {
            get { return "SuperMap.Data.dll"; }
        }
    }
}
