// Stand-in for the vendor's licence-manager admin API (SafeNet.Sentinel), which no registry serves.
// The real API talks to the licence manager service on port 1947, a licence server; this stand-in
// connects to nothing and always refuses: every call answers AdminStatus.Refused and hands back nothing.
namespace SafeNet.Sentinel
{
    public enum AdminStatus
    {
        StatusOk = 0,
        Refused = 1
    }

    public class AdminApi
    {
        public AdminApi(string host, ushort port, string password)
        {
        }

        public AdminStatus connect()
        {
            return AdminStatus.Refused;
        }

        public AdminStatus adminGet(string scope, string format, ref string info)
        {
            info = null;
            return AdminStatus.Refused;
        }

        public AdminStatus adminSet(string config, ref string status)
        {
            status = null;
            return AdminStatus.Refused;
        }
    }
}
