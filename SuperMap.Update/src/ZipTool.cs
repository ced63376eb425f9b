/*
 * Downloads an external extraction tool to a local path and runs it as a hidden child process to
 * unpack archives. Url_ZipTool and FilePath are shared static state: both must be set before
 * Download, and FilePath must point at the saved tool before UnZip runs it. UnZip blocks until the
 * tool exits and reports success by exit code.
 */
using System;
using System.IO;

namespace SuperMap.Update
{
    /// <summary>
    /// 用于解压文件的压缩工具
    /// </summary>
    public class ZipTool
    {
        /// <summary>
        /// 用于下载ZipTool的http地址
        /// </summary>
        public static string Url_ZipTool = null;

        /// <summary>
        /// 保存ZipTool的文件名（包括路径）
        /// </summary>
        private static string m_filePath;
        public static string FilePath
        {
            get
            {
                return m_filePath;
            }
            set
            {
                m_filePath = value;
            }
        }

        /// <summary>
        /// 下载ZipTool并保存到本地
        /// </summary>
        public static void Download()
        {
            DebugForm.TimeConsumption("下载ZipTool工具", TimeOperation.Start);
            SuperMap.Update.Downloader.ResourceLocation resource = SuperMap.Update.Downloader.ResourceLocation.FromURL(Url_ZipTool);
            SuperMap.Update.Downloader.Downloader downloader = new SuperMap.Update.Downloader.Downloader(resource, null, m_filePath, 3);
            // Subscribed before Start so the end of the transfer is always timed.
            downloader.Ending += new EventHandler(downloader_Ending);
            downloader.Start();
        }

        private static void downloader_Ending(object sender, EventArgs e)
        {
            DebugForm.TimeConsumption("下载ZipTool工具", TimeOperation.End);
        }

        public static bool UnZip(string zipFile, string targetPath)
        {
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = m_filePath;
                // Quotes keep paths with spaces as single arguments, e.g. zipFile C:\a b.zip and
                // targetPath D:\out give x "C:\a b.zip" -aoa -o"D:\out".
                process.StartInfo.Arguments = "x \"" + zipFile + "\" -aoa -o\"" + targetPath + "\"";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(m_filePath);
                // Launching directly rather than through the shell is what lets CreateNoWindow
                // take effect.
                process.StartInfo.UseShellExecute = false;
                process.Start();
                // Waiting is required before ExitCode can be read.
                process.WaitForExit();
                // 压缩工具以非零退出码表示解压失败
                if (process.ExitCode != 0)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Start failures, such as no tool at FilePath, are logged and returned as false
                // instead of thrown.
                DebugForm.TraceMessage("UnZip", e);
                return false;
            }

            return true;
        }
    }
}
