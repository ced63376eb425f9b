/*
 * Collects timestamped debug messages in one process-wide list and shows them in a read-only
 * window. TraceMessage and TimeConsumption both go through Record, which also writes each message
 * to the Trace listeners. The messages and the start times each sit in a static collection with
 * its own lock, so any thread may record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace SuperMap.Update
{
    /// <summary>
    /// 调试窗口：记录异常信息与各步骤耗时，并列出已记录的信息
    /// </summary>
    public class DebugForm : Form
    {
        /// <summary>
        /// Holds every message recorded in this process, oldest first. Each form copies it once
        /// when built, so an open form never shows messages recorded after it opened.
        /// </summary>
        private static readonly List<string> g_messages = new List<string>();
        /// <summary>
        /// Start time per tag. A second Start for the same tag overwrites the first, and End
        /// removes the entry.
        /// </summary>
        private static readonly Dictionary<string, DateTime> g_startTimes = new Dictionary<string, DateTime>();

        private TextBox m_textMessages;

        public DebugForm()
        {
            this.Text = "调试信息";
            this.Width = 640;
            this.Height = 400;
            m_textMessages = new TextBox();
            m_textMessages.Multiline = true;
            m_textMessages.ReadOnly = true;
            m_textMessages.ScrollBars = ScrollBars.Both;
            m_textMessages.Dock = DockStyle.Fill;
            lock (g_messages)
            {
                m_textMessages.Lines = g_messages.ToArray();
            }
            this.Controls.Add(m_textMessages);
        }

        /// <summary>
        /// 记录异常信息
        /// </summary>
        public static void TraceMessage(string tag, Exception exception)
        {
            Record(tag + ": " + exception.GetType().Name + ": " + exception.Message);
        }

        /// <summary>
        /// 记录耗时：Start 记下开始时间，End 记录所用时间，Start | End 两者都做
        /// </summary>
        public static void TimeConsumption(string tag, TimeOperation operation)
        {
            DateTime now = DateTime.Now;
            DateTime start = now;
            lock (g_startTimes)
            {
                if ((operation & TimeOperation.Start) == TimeOperation.Start)
                {
                    g_startTimes[tag] = now;
                }
                if ((operation & TimeOperation.End) != TimeOperation.End)
                {
                    return;
                }
                // With no Start for the tag, TryGetValue leaves start at DateTime.MinValue and
                // only an end mark is recorded. Start | End together stores now and reads it
                // straight back, giving 0 ms.
                g_startTimes.TryGetValue(tag, out start);
                g_startTimes.Remove(tag);
            }
            Record(start == DateTime.MinValue ? tag + ": 结束" : string.Format("{0}: 耗时 {1} 毫秒", tag, (now - start).TotalMilliseconds));
        }

        private static void Record(string message)
        {
            // The prefix is the local time of day with milliseconds, such as 14:03:07.125.
            message = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
            lock (g_messages)
            {
                g_messages.Add(message);
            }
            Trace.WriteLine(message);
        }
    }
}
