/*
 * Internal contract that turns a path into a Product through Juge.
 */
namespace SuperMap.Update.ProductJuge
{
    internal interface IProduct
    {
        Product Juge(string path);
    }
}
