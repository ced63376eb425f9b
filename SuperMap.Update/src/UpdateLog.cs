/*
 * Collects the update log text in one shared in-memory buffer, then writes it all out at once as
 * UTF-8 with ToFile.
 */
using System.IO;
using System.Text;

namespace SuperMap.Update
{
    /// <summary>
    /// 更新日志，安装完成后写入 update.log
    /// </summary>
    public class UpdateLog
    {
        private static readonly UpdateLog g_instance = new UpdateLog();
        private readonly StringBuilder m_builder = new StringBuilder();

        public static UpdateLog Instance
        {
            get { return g_instance; }
        }

        public void Append(string text)
        {
            m_builder.Append(text);
        }

        public void AppendLine(string text)
        {
            m_builder.AppendLine(text);
        }

        public void AppendLine()
        {
            m_builder.AppendLine();
        }

        public void ToFile(string path)
        {
            // This replaces any existing file. The buffer is not cleared, so a second ToFile
            // writes all the earlier text again.
            File.WriteAllText(path, m_builder.ToString(), Encoding.UTF8);
        }
    }
}
