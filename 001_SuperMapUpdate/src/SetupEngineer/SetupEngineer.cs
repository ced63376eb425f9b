using System;
using System.IO;

namespace SuperMap.Update.SetupEngineer
{
    /// <summary>
    /// 安装工程师：解压、备份、替换与回滚
    /// </summary>
    public class SetupEngineer
    {
        /// <summary>
        /// 用压缩工具将更新包解压到指定目录
        /// </summary>
        public bool Decompress(UpdateItem item, string path)
        {
            // 目录末尾的反斜杠会转义 UnZip 参数中的右引号，因此去掉
            return ZipTool.UnZip(item.DownloadFile, path.TrimEnd('\\', '/'));
        }

        /// <summary>
        /// 备份当前文件，当前文件不存在时无需备份
        /// </summary>
        public bool Backup(string currentFile, string backupFile)
        {
            try
            {
                if (File.Exists(currentFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                    File.Copy(currentFile, backupFile, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                DebugForm.TraceMessage("Backup", ex);
                return false;
            }
        }

        /// <summary>
        /// 用解压出的文件替换当前文件
        /// </summary>
        public bool Setup(string decompressedFile, string currentFile)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(currentFile));
                File.Copy(decompressedFile, currentFile, true);
                return true;
            }
            catch (Exception ex)
            {
                DebugForm.TraceMessage("Setup", ex);
                return false;
            }
        }

        /// <summary>
        /// 将备份的文件恢复到当前目录
        /// </summary>
        public void RollBack(string backupPath, string currentPath)
        {
            if (!Directory.Exists(backupPath))
            {
                return;
            }
            foreach (string backupFile in Directory.GetFiles(backupPath, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Copy(backupFile, backupFile.Replace(backupPath, currentPath), true);
                }
                catch (Exception ex)
                {
                    DebugForm.TraceMessage("RollBack", ex);
                }
            }
        }
    }
}
