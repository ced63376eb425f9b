/*
 * Writes license-manager settings, and reads or writes a key's read/write memory file. SetConfig
 * builds one <config> XML string in a fixed order: remote-access flags, then access restrictions
 * that are cleared and rebuilt, then server addresses that are cleared and rebuilt, then a
 * writeconfig element. It passes that string to Toolkit.AdminSet, which uses the shared admin
 * connection. Each of the three memory methods logs in to the key named by keyId with
 * Toolkit.VendorCode. Only after a StatusOk login does it open the ReadWrite file to query its
 * size, read it or write it, and errorMessage always holds the text of the last status obtained.
 */
using System;
using System.Linq;
using System.Text;

namespace SuperMap.License
{
    /// <summary>
    /// SuperMap.License API 配置工具类
    /// </summary>
    public class ConfigureTools
    {
        /// <summary>
        /// 配置加密锁管理进程常规配置
        /// 包括广播搜索，访问本地以及其他服务器的锁，指定进程 IP，设置可执行状态。
        /// </summary>
        /// <param name="AccessToRemote">指示是否访问本地以及其他服务器的锁</param>
        /// <param name="ServerIPs">指定加密锁管理进程 IP 地址集合，即让客户机查找具有此 IP  地址的服务器上的加密锁</param>
        /// <param name="AccessFromRemote">允许或拒绝访问加密锁管理进程中的加密锁</param>
        /// <param name="ExceptIPs">允许或拒绝访问特定 IP 地址和 IP 地址结构的加密锁</param>
        /// <returns>加密锁管理进程的返回值</returns>
        public static SafeNet.Sentinel.AdminStatus SetConfig(bool AccessToRemote, string[] ServerIPs, bool AccessFromRemote, string[] ExceptIPs)
        {
            // Elements are appended in the order the manager receives them, and each *_clear
            // element comes before the entries that rebuild its list.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<config>");
            // One flag drives both accesstoremote and broadcastsearch, so remote access and
            // broadcast search are switched on or off together.
            int flag = AccessToRemote ? 1 : 0;
            sb.Append(string.Format("<accesstoremote>{0}</accesstoremote>", flag));
            sb.Append(string.Format("<broadcastsearch>{0}</broadcastsearch>", flag));
            sb.Append("<access_restrictions_clear/>");
            if (AccessFromRemote == true)
            {
                sb.Append("<accessfromremote>1</accessfromremote>");
                // ExceptIPs is used only when it is non-null and none of its entries is null or
                // empty, so one empty entry discards the whole list. An empty array passes the
                // check and produces only allow=all. Each listed address becomes a deny rule,
                // written before the closing allow=all.
                if (ExceptIPs != null && !Array.Exists(ExceptIPs, string.IsNullOrEmpty))
                {
                    for (int i = 0; i < ExceptIPs.Length; i++)
                    {
                        sb.Append(string.Format("<access_restriction>deny={0}</access_restriction>", ExceptIPs[i].Trim()));
                    }
                    sb.Append("<access_restriction>allow=all</access_restriction>");
                }
            }
            else
            {
                if (ExceptIPs == null || Array.Exists(ExceptIPs, string.IsNullOrEmpty))
                {
                    sb.Append("<accessfromremote>0</accessfromremote>");
                }
                else
                {
                    for (int i = 0; i < ExceptIPs.Length; i++)
                    {
                        sb.Append(string.Format("<access_restriction>allow={0}</access_restriction>", ExceptIPs[i].Trim()));
                    }
                    sb.Append("<accessfromremote>1</accessfromremote>");
                    sb.Append("<access_restriction>deny=all</access_restriction>");
                }
            }
            sb.Append("<serveraddrs_clear/>");
            // This is the same all-or-nothing check used for ExceptIPs. Any null or empty entry
            // means no serveraddr is written, so the address list stays cleared.
            if (ServerIPs != null && !Array.Exists(ServerIPs, string.IsNullOrEmpty))
            {
                for (int i = 0; i < ServerIPs.Length; i++)
                {
                    sb.Append(string.Format("<serveraddr>{0}</serveraddr>", ServerIPs[i].Trim()));
                }
            }
            sb.Append("<writeconfig />");
            sb.Append("</config>");
            // The status from AdminSet is returned unchanged. If the first attempt failed,
            // AdminSet has already retried once against 127.0.0.1.
            SafeNet.Sentinel.AdminStatus status = Toolkit.AdminSet(sb.ToString());
            return status;
        }

        /// <summary>
        /// 获取存储在总线加密锁中用户自定义数据区的存储空间。
        /// </summary>
        /// <param name="keyId">当前连接到总线加密锁上的设备ID。</param>
        /// <param name="size">输出所获取到大小，返回true时有意义。</param>
        /// <param name="errorMessage">输出状态信息。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public static bool GetMemorySize(string keyId, out int size, ref string errorMessage)
        {
            bool rtn = false;

            Aladdin.HASP.Hasp hasp = new Aladdin.HASP.Hasp();
            // The scope names a single key by keyId, inserted verbatim between single quotes, so
            // the login targets only that key.
            string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope>";
            scope += "    <hasp id='" + keyId + "' />";
            scope += "</haspscope>";
            Aladdin.HASP.HaspStatus status = hasp.Login(Toolkit.VendorCode, scope);

            rtn = (Aladdin.HASP.HaspStatus.StatusOk == status);
            errorMessage = status.ToString();
            // size is set to zero before the success check so it has a value even when login
            // fails. On success, FileSize overwrites it through ref.
            size = 0;

            if (rtn == true)
            {
                // This runs only after a StatusOk login. errorMessage is overwritten with the
                // FileSize status, so it reports the step that produced the result.
                Aladdin.HASP.HaspFile file = hasp.GetFile(Aladdin.HASP.HaspFileId.ReadWrite);
                status = file.FileSize(ref size);
                rtn = (Aladdin.HASP.HaspStatus.StatusOk == status);
                errorMessage = status.ToString();
            }

            return rtn;
        }

        /// <summary>
        /// 读取总线加密锁中用户自定义数据区的内容，返回读到的字符串。
        /// </summary>
        /// <param name="keyId">当前连接到总线加密锁上的设备ID。</param>
        /// <param name="data">读取到的内容。</param>
        /// <param name="errorMessage">输出状态信息。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public static bool ReadMemory(string keyId, ref string data, ref string errorMessage)
        {
            bool rtn = false;

            Aladdin.HASP.Hasp hasp = new Aladdin.HASP.Hasp();
            string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope>";
            scope += "    <hasp id='" + keyId + "' />";
            scope += "</haspscope>";
            Aladdin.HASP.HaspStatus status = hasp.Login(Toolkit.VendorCode, scope);

            rtn = (Aladdin.HASP.HaspStatus.StatusOk == status);
            errorMessage = status.ToString();
            // data starts as an empty string and stays empty when login fails. Read fills it
            // through ref.
            data = "";

            if (rtn == true)
            {
                Aladdin.HASP.HaspFile file = hasp.GetFile(Aladdin.HASP.HaspFileId.ReadWrite);
                status = file.Read(ref data);
                rtn = (Aladdin.HASP.HaspStatus.StatusOk == status);
                errorMessage = status.ToString();
            }

            return rtn;
        }

        /// <summary>
        /// 将用户自定义的字符串写入总线加密锁中用户自定义数据区。
        /// </summary>
        /// <param name="keyId">当前连接到总线加密锁上的设备ID。</param>
        /// <param name="info">输入需要存储的自定义内容。</param>
        /// <param name="errorMessage">输出状态信息。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public static bool WriteMemory(string keyId, string info, ref string errorMessage)
        {
            SafeNet.Sentinel.AdminApi admin = new SafeNet.Sentinel.AdminApi("localhost", 1947, "");
            admin.connect();

            bool rtn = false;

            Aladdin.HASP.Hasp hasp = new Aladdin.HASP.Hasp();
            string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope>";
            scope += "    <hasp id='" + keyId + "' />";
            scope += "</haspscope>";
            Aladdin.HASP.HaspStatus status = hasp.Login(Toolkit.VendorCode, scope);

            rtn = (Aladdin.HASP.HaspStatus.StatusOk == status);
            
            errorMessage = status.ToString();

            if (rtn == true)
            {
                Aladdin.HASP.HaspFile file = hasp.GetFile(Aladdin.HASP.HaspFileId.ReadWrite);
                // info is written in one call. rtn and errorMessage end up reflecting the Write
                // status, or the login status if login failed.
                status = file.Write(info);
                rtn = (Aladdin.HASP.HaspStatus.StatusOk == status);
                errorMessage = status.ToString();
            }
            return rtn;
        }
    }
}
