/*
 * Supplies the product type, marker file and version file for UGCProduct.Juge. It shares its
 * version file with DeskproDotNETProduct and differs only in its marker.
 */
namespace SuperMap.Update.ProductJuge
{
    /// <summary>
    /// 地图编辑器：Bin 目录中有编辑器程序 iMapEditor.exe。
    /// 它的 Bin 目录也满足 ObjectsDotNETProduct，因此检测列表中排在它之前。
    /// </summary>
    class MapEditorProduct : UGCProduct
    {
        protected override ProductType ProductType
        {
            get { return ProductType.SuperMapMapEditor; }
        }

        protected override string MarkerFile
        {
            get { return "iMapEditor.exe"; }
        }

        protected override string VersionFile
        {
            get { return "SuperMap.Data.dll"; }
        }
    }
}
