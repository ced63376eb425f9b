using System;

namespace SuperMap.License
{
    /// <summary>功能函数集合类
    /// 包括：查询加密锁管理进程的函数 AdminGet，
    ///       修改加密锁管理进程配置的函数 AdminSet，
    ///       以及加密锁调用所需的范围、格式和供应商代码
    /// </summary>
    class Toolkit
    {
        /// <summary>
        /// Shared by AdminGet and AdminSet. ChangeToIP can replace it, and the replacement lasts
        /// for the rest of the process.
        /// </summary>
        private static SafeNet.Sentinel.AdminApi g_adminApi;
        /// <summary>
        /// Epoch for feature expiry values; GetKeyInfo adds the stored seconds to this date.
        /// </summary>
        public static readonly DateTime Hasp_Start_Time = new DateTime(1970, 1, 1);
        internal static readonly string Scope = "<haspscope>" +
                                                " <vendor id=\"YOUR_VENDOR_ID\" />" +
                                               "</haspscope>";
        internal static readonly string Scope_LocalOnly = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope>" +
                                                  "    <license_manager hostname=\"localhost\" />" +
                                                  "</haspscope>";
        /// <summary>
        /// Composite-format template whose {0} is replaced by a key id through string.Format.
        /// </summary>
        internal static readonly string Scope_KeyID = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope>" +
                                                         "    <hasp id=\"{0}\" />" +
                                                         "</haspscope>";

        internal static readonly string VendorCode = "YOUR_VENDOR_CODE";
        /// <summary>
        /// The GetInfo reply follows this shape: hasp elements with id, type and attached
        /// attributes, then products with id before name, then features with id, name and expired
        /// attributes and a license element. GetKeyInfo parses by that shape and reads product
        /// children by position.
        /// </summary>
        internal static readonly string GetHaspInfo = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                                               "<haspformat root=\"hasp_info\">" +
                                               "<hasp>" +
                                               "        <attribute name=\"id\" />" +
                                               "        <attribute name=\"type\" />" +
                                               "        <attribute name=\"attached\" /> " +
                                               "        <product>" +
                                               "           <element name=\"id\"/>" +
                                               "           <element name=\"name\"/>" +
                                               "           <feature>" +
                                               "               <attribute name=\"id\" />" +
                                               "               <attribute name=\"name\" />" +
                                               "               <attribute name=\"expired\" />" +
                                               "               <element name=\"license\" />" +
                                               "           </feature>" +
                                               "       </product>" +
                                               "</hasp>" +
                                               "</haspformat>";
        internal static readonly string GetAllFeature = "<admin>" +
                                                        "  <feature>" +
                                                        "    <element name=\"*\" />" +
                                                        "  </feature>" +
                                                        "</admin>";
        /// <summary>
        /// Used by GetKeyInfo for each product. It selects detachable, maxseats, seatsfree and
        /// detachedcount by exactly these element names.
        /// </summary>
        internal static readonly string GetAllDetachInfo = "<admin>" +
                                                           "  <product>" +
                                                           "    <element name=\"productid\" />" +
                                                           "    <element name=\"productname\" />" +
                                                           "    <element name=\"detachable\" />" +
                                                           "    <element name=\"maxseats\" />" +
                                                           "    <element name=\"seatsfree\" />" +
                                                           "    <element name=\"detachedcount\" />" +
                                                           "  </product>" +
                                                           "</admin>";

        internal static readonly string GetAllProductInfo = "<admin>" +
                                                           "  <product>" +
                                                           "    <element name=\"*\" />" +
                                                           "  </product>" +
                                                           "</admin>";

        internal static readonly string GetAllHaspInfo = "<admin>" +
                                                         "  <hasp>" +
                                                         "    <element name=\"*\" />" +
                                                         "  </hasp>" +
                                                         "</admin>";

        /// <summary>
        /// An exception here is rethrown from the static constructor. The runtime then wraps it in
        /// TypeInitializationException, and Toolkit stays unusable for the rest of the process.
        /// </summary>
        static Toolkit()
        {
            try
            {
                g_adminApi = new SafeNet.Sentinel.AdminApi("localhost", 1947, "");
                g_adminApi.connect();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// adminGet 失败以后调用此函数
        /// </summary>
        /// <param name="status">返回值</param>
        /// <returns>成功替换 IP 地址，返回true</returns>
        private static bool ChangeToIP(SafeNet.Sentinel.AdminStatus status)
        {
            bool bRet = false;
            // Any non-OK status triggers the switch, not only connection failures. Each failed
            // call therefore creates and connects a new AdminApi before the single retry.
            if (status != SafeNet.Sentinel.AdminStatus.StatusOk)
            {
                g_adminApi = new SafeNet.Sentinel.AdminApi("127.0.0.1", 1947, "");
                g_adminApi.connect();

                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// 查询加密锁管理进程
        /// </summary>
        /// <param name="scope">查询范围</param>
        /// <param name="format">查询格式</param>
        /// <param name="target">返回 XML 文档字符串</param>
        /// <returns>调用成功，返回成功返回码，失败返回失败返回码</returns>
        public static SafeNet.Sentinel.AdminStatus AdminGet(string scope, string format, ref string target)
        {
            SafeNet.Sentinel.AdminStatus status = SafeNet.Sentinel.AdminStatus.StatusOk;
            // The retry uses the same scope, format and target. When a retry happens, target holds
            // the output of the second attempt.
            status = g_adminApi.adminGet(scope, format, ref target);
            if (ChangeToIP(status))
            {
                status = g_adminApi.adminGet(scope, format, ref target);
            }
            return status;
        }


        /// <summary>
        /// 修改服务中心的配置
        /// </summary>
        /// <param name="config">写入进程的配置</param>
        /// <returns>成功返回 0</returns>
        public static SafeNet.Sentinel.AdminStatus AdminSet(string config)
        {
            SafeNet.Sentinel.AdminStatus status = SafeNet.Sentinel.AdminStatus.StatusOk;
            string target = "";
            // target receives the manager's reply, but only the status is returned to the caller.
            status = g_adminApi.adminSet(config, ref target);
            if (ChangeToIP(status))
            {
                status = g_adminApi.adminSet(config, ref target);
            }
            return status;
        }
    }
}
