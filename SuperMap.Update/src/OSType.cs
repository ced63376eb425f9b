/*
 * Operating system kinds, with Unknown first as the zero default.
 */
namespace SuperMap.Update
{
    public enum OSType
    {
        Unknown,
        Windows,
        Linux,
    }
}
