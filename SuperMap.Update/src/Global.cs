/*
 * Holds settings shared by the whole updater: the resume files kept beside the executable, the
 * update server from the app config, and the product series set during detection.
 */
using System;
using System.Configuration;
using System.IO;

namespace SuperMap.Update
{
    /// <summary>
    /// 全局设置与公共方法
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// 断点续传时保存的更新项列表（与更新程序同目录）
        /// </summary>
        public static readonly string ContinueProductsXmlFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContinueProducts.xml");

        /// <summary>
        /// 断点续传时保存的下载列表
        /// </summary>
        public static readonly string ContinueDownloadsXmlFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContinueDownloads.xml");

        /// <summary>
        /// 断点续传时保存的检查结果
        /// </summary>
        public static readonly string ContinuePrepareXmlFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContinuePrepare.xml");

        /// <summary>
        /// 更新服务器地址，取自配置文件中的 UpdateServer
        /// </summary>
        public static string UpdateServer = ConfigurationManager.AppSettings["UpdateServer"];

        /// <summary>
        /// 产品系列（7C 或 6R），由产品识别设置
        /// </summary>
        public static string Series;

        /// <summary>
        /// 获取网络地址中的文件名
        /// </summary>
        public static string GetWebFileName(string url)
        {
            // A URL whose path is /a/b%20c.zip, with or without a query, returns b c.zip. A
            // trailing slash returns an empty string, and a relative URL makes Uri throw.
            string path = new Uri(url).AbsolutePath;
            return Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
        }
    }
}
