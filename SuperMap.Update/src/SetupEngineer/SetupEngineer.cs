/*
 * Carries out the install steps for a downloaded package: it unzips the package with ZipTool,
 * copies a current file aside before overwriting it with the unzipped copy, and copies the whole
 * backup folder back over the current folder on rollback. For any file, Backup has to run before
 * Setup, or RollBack has nothing to restore. A copy that fails returns false and writes a trace
 * message; it never throws.
 */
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
            // A current file that does not exist counts as a successful backup, so a file that is
            // new in the package never blocks Setup.
            return !File.Exists(currentFile) || Copy(currentFile, backupFile, "Backup");
        }

        /// <summary>
        /// 用解压出的文件替换当前文件
        /// </summary>
        public bool Setup(string decompressedFile, string currentFile)
        {
            return Copy(decompressedFile, currentFile, "Setup");
        }

        /// <summary>
        /// 复制文件，目标目录不存在时先创建；失败时记入调试信息
        /// </summary>
        private static bool Copy(string sourceFile, string targetFile, string step)
        {
            try
            {
                // The target folder is created first, so a package can add files in folders the
                // installation does not have yet.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                // The last argument set to true lets the copy overwrite an earlier backup or the
                // file being replaced.
                File.Copy(sourceFile, targetFile, true);
                return true;
            }
            catch (Exception ex)
            {
                // The step name tells the trace apart: "Backup" or "Setup".
                DebugForm.TraceMessage(step, ex);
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
                    // Every occurrence of backupPath in the file path is replaced, so a file keeps
                    // its place below the folder: "C:\bak\Bin\a.dll" goes to "C:\app\Bin\a.dll"
                    // when backupPath is "C:\bak" and currentPath is "C:\app".
                    File.Copy(backupFile, backupFile.Replace(backupPath, currentPath), true);
                }
                catch (Exception ex)
                {
                    // A file that fails is traced and skipped, and the remaining files are still
                    // restored.
                    DebugForm.TraceMessage("RollBack", ex);
                }
            }
        }
    }
}
