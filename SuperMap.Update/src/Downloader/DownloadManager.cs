/*
 * Keeps one shared list of Downloader objects and relays each one's Ending event as DownloadEnded,
 * with that downloader in the event arguments. Add subscribes to Ending before appending, and
 * RemoveDownload pauses, unsubscribes and then removes. The rate and progress totals are summed
 * over a copy of the list taken with ToArray. The persisted list is given this manager when the
 * manager is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Keeps the list of downloads.
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// Created once when the class initialises; the private constructor leaves Instance as the
        /// only way to reach it.
        /// </summary>
        private static readonly DownloadManager g_instance = new DownloadManager();
        private readonly List<Downloader> m_downloads = new List<Downloader>();

        /// <summary>
        /// The download list saved when the window closes during a download.
        /// </summary>
        public PersistedDownloadList persistedList;

        /// <summary>
        /// Occurs when a download in the list ends.
        /// </summary>
        public event EventHandler<DownloaderEventArgs> DownloadEnded;

        private DownloadManager()
        {
            persistedList = new PersistedDownloadList(this);
        }

        public static DownloadManager Instance
        {
            get { return g_instance; }
        }

        public List<Downloader> Downloads
        {
            get { return m_downloads; }
        }

        /// <summary>
        /// The rate of all downloads in bytes per second.
        /// </summary>
        public double TotalDownloadRate
        {
            get { return m_downloads.ToArray().Sum(d => d.Rate); }
        }

        /// <summary>
        /// The progress of all downloads in percent.
        /// </summary>
        public double Progress
        {
            get
            {
                Downloader[] downloads = m_downloads.ToArray();
                long size = downloads.Sum(d => d.FileSize);
                // The percentage is total bytes moved over total size, for example (500 + 1500) *
                // 100.0 / (1000 + 3000) = 50; a total size of 0 yields 0 rather than a division by
                // zero.
                return size == 0 ? 0 : downloads.Sum(d => d.Transfered) * 100.0 / size;
            }
        }

        public Downloader Add(ResourceLocation rl, ResourceLocation[] mirrors, string localFile, int segments, bool autoStart)
        {
            Downloader downloader = new Downloader(rl, mirrors, localFile, segments);
            Add(downloader, autoStart);
            return downloader;
        }

        public void Add(Downloader downloader, bool autoStart)
        {
            downloader.Ending += new EventHandler(downloader_Ending);
            lock (m_downloads)
            {
                m_downloads.Add(downloader);
            }
            if (autoStart)
            {
                downloader.Start();
            }
        }

        public void RemoveDownload(int index)
        {
            Downloader downloader = m_downloads[index];
            downloader.Pause();
            // A new delegate for the same method on the same object removes the one that Add
            // attached.
            downloader.Ending -= new EventHandler(downloader_Ending);
            lock (m_downloads)
            {
                m_downloads.RemoveAt(index);
            }
        }

        public void PauseAll()
        {
            foreach (Downloader downloader in m_downloads.ToArray())
            {
                downloader.Pause();
            }
        }

        /// <summary>
        /// Pauses and removes every download, and drops the DownloadEnded handlers.
        /// </summary>
        public void Dispose()
        {
            // Walking from the last index down means each RemoveAt leaves the indices still to
            // visit in place; counting upward would skip entries.
            for (int i = m_downloads.Count - 1; i >= 0; i--)
            {
                RemoveDownload(i);
            }
            DownloadEnded = null;
        }

        private void downloader_Ending(object sender, EventArgs e)
        {
            if (DownloadEnded != null)
            {
                // The handler's sender is cast to Downloader, the object whose Ending fired.
                DownloadEnded(this, new DownloaderEventArgs((Downloader)sender));
            }
        }
    }
}
