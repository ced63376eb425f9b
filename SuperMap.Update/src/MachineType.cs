/*
 * Backed by ushort, matching the two-byte machine field of the PE file header.
 */
namespace SuperMap.Update
{
    /// <summary>
    /// PE 文件头中的机器类型
    /// </summary>
    public enum MachineType : ushort
    {
        IMAGE_FILE_MACHINE_I386 = 0x014c,
        IMAGE_FILE_MACHINE_IA64 = 0x0200,
        IMAGE_FILE_MACHINE_AMD64 = 0x8664
    }
}
