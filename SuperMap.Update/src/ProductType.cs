/*
 * Product kinds, listed with Null first so an unset value defaults to it.
 */
namespace SuperMap.Update
{
    public enum ProductType
    {
        Null,
        SuperMapObjectsDotNET,
        SuperMapObjectsJava,
        SuperMapLicenseManager,
        SuperMapDeskproDotNET,
        SuperMapMapEditor,
        SuperMapLicenseCenter,
    }
}
