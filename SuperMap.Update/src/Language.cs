/*
 * Language codes start at 1, so zero names no member.
 */
namespace SuperMap.Update
{
    public enum Language
    {
        CHS = 1,
        ENU = 2,
        JPA = 3,
    }
}
