// Stand-in for the vendor's licence-key runtime (Aladdin.HASP), which no registry serves.
// The real runtime talks to the licence manager service and the keys, a licence server; this
// stand-in always refuses: every call answers HaspStatus.Refused and hands back nothing.
namespace Aladdin.HASP
{
    public enum HaspStatus
    {
        StatusOk = 0,
        Refused = 1
    }

    public enum HaspFileId
    {
        ReadWrite = 0
    }

    public class Hasp
    {
        public HaspStatus Login(string vendorCode, string scope)
        {
            return HaspStatus.Refused;
        }

        public HaspFile GetFile(HaspFileId fileId)
        {
            return new HaspFile();
        }

        public static HaspStatus GetInfo(string scope, string format, string vendorCode, ref string info)
        {
            info = null;
            return HaspStatus.Refused;
        }

        public static HaspStatus Transfer(string action, string scope, string vendorCode, string recipient, ref string info)
        {
            info = null;
            return HaspStatus.Refused;
        }

        public static HaspStatus Update(string update, ref string ack)
        {
            ack = null;
            return HaspStatus.Refused;
        }
    }

    public class HaspFile
    {
        public HaspStatus FileSize(ref int size)
        {
            size = 0;
            return HaspStatus.Refused;
        }

        public HaspStatus Read(ref string data)
        {
            data = null;
            return HaspStatus.Refused;
        }

        public HaspStatus Write(string data)
        {
            return HaspStatus.Refused;
        }
    }
}
