/*
 * Posts text to the update server and returns the reply text. The server-side action is named in
 * the method query parameter. Any exception is traced and turned into null, so callers test for
 * null instead of catching.
 */
using System;
using System.Net;
using System.Text;

namespace SuperMap.Update.WebRequester
{
    /// <summary>
    /// 向更新服务器发送请求
    /// </summary>
    public static class HttpRequest
    {
        /// <summary>
        /// 以 POST 方式将内容发送到更新服务器的指定方法
        /// </summary>
        /// <param name="method">方法名，如 checkUpdate、sendError</param>
        /// <param name="content">发送的内容</param>
        /// <returns>服务器返回的文本，失败返回 null</returns>
        public static string Request(string method, string content)
        {
            try
            {
                if (method == "sendError")
                {
                    // 错误报告附带本机的系统信息
                    content += Environment.NewLine + SystemInfo.GetInfo();
                }
                using (WebClient client = new WebClient())
                {
                    // UTF-8 is used both for the posted body and for decoding the reply.
                    client.Encoding = Encoding.UTF8;
                    // For checkUpdate, the address becomes Global.UpdateServer followed by
                    // "?method=checkUpdate".
                    return client.UploadString(Global.UpdateServer + "?method=" + method, content);
                }
            }
            catch (Exception ex)
            {
                DebugForm.TraceMessage("HttpRequest." + method, ex);
                return null;
            }
        }
    }
}
