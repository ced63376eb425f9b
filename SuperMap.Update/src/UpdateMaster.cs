/*
 * Drives an update through download, decompression, backup and installation of a list of remote
 * items, and reports progress through events. Callers fill UpdateItems with ParseUpdateURL or
 * RecoverUpdateItem, set CurrentProduct and then call Update, which prepares the folders and
 * starts DownloadItems. Downloads run one at a time from a queue: each DownloadEnded callback
 * moves the finished item into m_queueItems and starts the next download. When no downloads
 * remain, SetupItems decompresses, backs up and installs every file. Meanwhile a timer reports
 * overall progress, rate and time left, and CleanUp stops everything and deletes temporary folders
 * and resume records after success or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SuperMap.Update
{
    /// <summary>
    /// 更新大师
    /// </summary>
    public class UpdateMaster
    {
        /// <summary>
        /// These folder names are relative. The constructor resolves them against the application
        /// base directory and nests the decompress folder inside the download folder.
        /// </summary>
        private static readonly string DOWNLOAD_PATH = "Tmp\\";
        private static readonly string BACKUP_PATH = "Bak\\";
        private static readonly string DECOMPRESS_PATH = "Decompress\\";

        /// <summary>
        /// Fires m_timer_Elapsed to report progress, rate and remaining time while downloads run.
        /// </summary>
        private System.Timers.Timer m_timer;

        /// <summary>
        /// Items whose download has ended and that await decompression. Instance_DownloadEnded also
        /// uses this queue as its lock object.
        /// </summary>
        private Queue<UpdateItem> m_queueItems;
        /// <summary>
        /// Downloaders that have been created but not yet started. They are dequeued one at a time.
        /// </summary>
        private Queue<Downloader.Downloader> m_queueDownloader;
        /// <summary>
        /// Downloaders that have been started and have not yet ended. Pause and restart act only on
        /// these, and setup begins once this list is empty and the pending queue is drained.
        /// </summary>
        private List<Downloader.Downloader> m_startedDownloaders;

        /// <summary>
        /// Every item of the update, whatever its state. Progress fractions and the (n/total)
        /// labels are computed against its count.
        /// </summary>
        private List<UpdateItem> m_updateItems;

        private string m_currentPath;
        private string m_downloadPath;
        private string m_backupPath;
        private string m_decompressPath;

        private Product m_currentProduct;

        private Step m_step;

        public event ProgressEventHandler DownloadProgress;
        public event ProgressEventHandler DownLoadRate;
        public event ProgressEventHandler DownloadTimeRemaining;
        public event ProgressEventHandler FileProgress;
        public event ProgressEventHandler StepChanged;

        /// <summary>
        /// 更新项列表
        /// </summary>
        public List<UpdateItem> UpdateItems
        {
            get
            {
                return this.m_updateItems;
            }
        }

        /// <summary>
        /// 当前产品
        /// </summary>
        public Product CurrentProduct
        {
            get
            {
                return this.m_currentProduct;
            }
            set
            {
                this.m_currentProduct = value;
                // Appends the product version as a subfolder of the current backup path, so
                // base\Bak\ with version 2.0 gives base\Bak\2.0\. It must be set before Update so
                // that this is the directory created and used for backups.
                m_backupPath = Path.Combine(m_backupPath, m_currentProduct.Version + "\\");
            }
        }

        /// <summary>
        /// 当前步骤
        /// </summary>
        public Step Step
        {
            get { return m_step; }
            set { m_step = value; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public UpdateMaster()
        {
            m_timer = new System.Timers.Timer();
            // The timer reports every 500 ms.
            m_timer.Interval = 500;
            m_updateItems = new List<UpdateItem>();
            m_queueItems = new Queue<UpdateItem>();
            m_queueDownloader = new Queue<Downloader.Downloader>();
            m_startedDownloaders = new List<Downloader.Downloader>();
            m_currentPath = AppDomain.CurrentDomain.BaseDirectory;
            m_downloadPath = Path.Combine(m_currentPath, DOWNLOAD_PATH);
            m_backupPath = Path.Combine(m_currentPath, BACKUP_PATH);
            // Decompressed files live under Tmp\Decompress\, so deleting the download folder in
            // CleanUp removes them as well.
            m_decompressPath = Path.Combine(m_downloadPath, DECOMPRESS_PATH);
        }

        /// <summary>
        /// Appends one item in the Wait state per entry, saving each under the download folder by
        /// the file name taken from its URL. Items already in the list are kept.
        /// </summary>
        public void ParseUpdateURL(UpdateItemInfo[] updateItemInfos)
        {
            for (int i = 0; i < updateItemInfos.Length; i++)
            {
                UpdateItem item = new UpdateItem();
                item.Url = updateItemInfos[i].Url;
                item.DownloadFile = Path.Combine(m_downloadPath, Global.GetWebFileName(item.Url));
                item.Name = updateItemInfos[i].Text;
                item.FileSize = updateItemInfos[i].Size;
                item.State = UpdateState.Wait;
                this.m_updateItems.Add(item);
            }
        }

        /// <summary>
        /// Replaces the item list with the one saved by RecordUpdateItem, which lets an interrupted
        /// update continue.
        /// </summary>
        public void RecoverUpdateItem()
        {
            using (StreamReader reader = new StreamReader(Global.ContinueProductsXmlFile))
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(List<UpdateItem>));
                this.m_updateItems = xmlSer.Deserialize(reader) as List<UpdateItem>;
            }
        }

        internal void RecordUpdateItem()
        {
            // Overwrites the resume file with the current item list.
            using (StreamWriter writer = new StreamWriter(Global.ContinueProductsXmlFile))
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(List<UpdateItem>));
                xmlSer.Serialize(writer, this.m_updateItems);
            }
        }

        /// <summary>
        /// 开始全部任务
        /// </summary>
        public void Update()
        {
            // With no items nothing happens: no folders are touched and no step events fire.
            if (m_updateItems.Count > 0)
            {
                // Leftovers from an earlier run are removed here because SetupItems installs every
                // file it finds under this folder.
                if (Directory.Exists(m_decompressPath))
                {
                    Directory.Delete(m_decompressPath, true);
                }
                Directory.CreateDirectory(m_downloadPath);
                Directory.CreateDirectory(m_backupPath);

                DownloadItems();
            }
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        void DownloadItems()
        {
            m_step = Step.Download;
            if (StepChanged != null)
            {
                StepChanged(this, new ProgressEventArgs(m_step));
            }

            // The timer handler is attached here and detached in CleanUp. The timer itself starts
            // at the end of this method.
            m_timer.Elapsed += new System.Timers.ElapsedEventHandler(m_timer_Elapsed);

            Downloader.DownloadManager.Instance.DownloadEnded += new EventHandler<Downloader.DownloaderEventArgs>(Instance_DownloadEnded);

            SystemInfo.CPU_INFO cpuInfo = new SystemInfo.CPU_INFO();
            SystemInfo.GetSystemInfo(ref cpuInfo);

            // Uses two segments per processor, so 4 processors give 8 segments for each new
            // download.
            int maxSegments = (int)cpuInfo.dwNumberOfProcessors * 2;
            // Loads previously saved downloads so that items can resume them instead of starting
            // over.
            Downloader.DownloadManager.Instance.persistedList.LoadSavedList();

            foreach (UpdateItem item in m_updateItems)
            {
                Downloader.Downloader download = null;

                // An existing download with the same URL is reused. Otherwise a new one is added
                // with the segment count computed above.
                foreach (Downloader.Downloader downloadTmp in Downloader.DownloadManager.Instance.Downloads)
                {
                    if (downloadTmp.ResourceLocation.URL == item.Url)
                    {
                        download = downloadTmp;
                        break;
                    }
                }

                if (download == null)
                {
                    Downloader.ResourceLocation rLoc =
                        Downloader.ResourceLocation.FromURL(item.Url);

                    download = Downloader.DownloadManager.Instance.Add(
                        rLoc, null, item.DownloadFile, maxSegments, false);
                }

                // Item and downloader are linked both ways: the end handler finds the item through
                // Tag, and the timer reads transferred bytes through item.Downloader.
                download.Tag = item;
                item.Downloader = download;
                m_queueDownloader.Enqueue(download);

                UpdateLog.Instance.Append("已下载项目:  ");
                UpdateLog.Instance.AppendLine(item.Name);
            }

            // Only the first queued download starts here. Instance_DownloadEnded starts each
            // following one.
            if (m_queueDownloader.Count > 0)
            {
                Downloader.Downloader download = m_queueDownloader.Dequeue();
                m_startedDownloaders.Add(download);
                UpdateItem item = download.Tag as UpdateItem;

                item.State = UpdateState.Downloading;

                //因此程序已退出，所以导致无段信息，因此将文件删除
                if (download.Segments == null || download.Segments.Count == 0)
                {
                    File.Delete(item.DownloadFile);
                }

                download.Start();

                // m_queueItems is still empty at this point, so the label counts this as item 1 of
                // the total.
                if (DownloadProgress != null)
                {
                    DownloadProgress(this, new ProgressEventArgs(0, String.Format("正在下载: ({0}/{1}) {2}",
                        (m_queueItems.Count + 1).ToString(), m_updateItems.Count.ToString(),
                        item.Name)));
                }
            }
            m_timer.Start();
        }

        void Instance_DownloadEnded(object sender, Downloader.DownloaderEventArgs e)
        {
            // The finished downloader leaves the started list, and its item joins the
            // decompression queue.
            lock (m_queueItems)
            {
                if (m_startedDownloaders.Contains(e.Downloader))
                {
                    m_startedDownloaders.Remove(e.Downloader);
                }
                UpdateItem item = e.Downloader.Tag as UpdateItem;
                item.State = UpdateState.Downloaded;
                m_queueItems.Enqueue(item);
            }

            // Starts the next pending download. Its label counts finished items plus one, so with
            // 2 of 5 done it shows (3/5).
            if (m_queueDownloader.Count > 0)
            {
                Downloader.Downloader download = m_queueDownloader.Dequeue();
                m_startedDownloaders.Add(download);
                UpdateItem item = download.Tag as UpdateItem;

                item.State = UpdateState.Downloading;

                if (download.Segments == null || download.Segments.Count == 0)
                {
                    File.Delete(item.DownloadFile);
                }

                download.Start();

                if (DownloadProgress != null)
                {
                    DownloadProgress(this, new ProgressEventArgs(-1, String.Format("正在下载: ({0}/{1}) {2}",
                        (m_queueItems.Count + 1).ToString(), m_updateItems.Count.ToString(),
                        item.Name)));
                }
            }
            else
            {
                // Setup starts only when nothing is queued and no downloader is still running.
                if (m_startedDownloaders.Count == 0)
                {
                    if (DownloadProgress != null)
                    {
                        DownloadProgress(this, new ProgressEventArgs(100, "下载完成"));
                    }
                    m_step = Step.DownloadComplete;
                    if (StepChanged != null)
                    {
                        StepChanged(this, new ProgressEventArgs(m_step));
                    }

                    SetupItems();
                }
            }
        }

        void SetupItems()
        {
            // Stops the timer, then calls its handler once directly so that the final progress
            // figures are published.
            m_timer.Stop();
            m_timer_Elapsed(null, null);
            SetupEngineer.SetupEngineer setupEngineer = new SetupEngineer.SetupEngineer();
            UpdateItem item = null;
            m_step = Step.Setup;
            if (StepChanged != null)
            {
                StepChanged(this, new ProgressEventArgs(m_step));
            }
            // Setup is announced and followed at once by Decompress, so listeners see both steps.
            m_step = Step.Decompress;
            if (StepChanged != null)
            {
                StepChanged(this, new ProgressEventArgs(m_step));
            }
            while (m_queueItems.Count > 0)
            {
                item = m_queueItems.Dequeue();
                if (FileProgress != null)
                {
                    // Decompression fills the first half of the bar: after the first of 4 items is
                    // dequeued, 3 remain, so (4-3)/4*50 gives 12.5.
                    FileProgress(this, new ProgressEventArgs((double)(m_updateItems.Count - m_queueItems.Count) / m_updateItems.Count * 50, "正在解压: " + item.Name));
                }
                // A failed decompression stops setup before any installed file is touched, clears
                // temporary data and reports DecompressFail.
                if (!setupEngineer.Decompress(item, m_decompressPath))
                {
                    CleanUp();
                    if (FileProgress != null)
                    {
                        FileProgress(this, new ProgressEventArgs(0d));
                    }
                    m_step = Step.DecompressFail;
                    if (StepChanged != null)
                    {
                        StepChanged(this, new ProgressEventArgs(m_step));
                    }
                    return;
                }
            }
            m_step = Step.Move;
            if (StepChanged != null)
            {
                StepChanged(this, new ProgressEventArgs(m_step));
            }

            UpdateLog.Instance.AppendLine();
            UpdateLog.Instance.Append("已备份文件:  ");
            // Logs the backup folder relative to the base directory, with its trailing separator
            // cut off.
            string backupFolder = m_backupPath.Replace(m_currentPath, "");
            UpdateLog.Instance.AppendLine(backupFolder.Substring(0, backupFolder.Length - 1));
            UpdateLog.Instance.AppendLine();

            // Every file under the decompress folder is installed, at any depth.
            string[] decompressedItems = Directory.GetFiles(m_decompressPath, "*.*", SearchOption.AllDirectories);

            for (int i = 0; i < decompressedItems.Length; i++)
            {
                string decompressedFile = decompressedItems[i];
                // Paths are mapped by substitution: base\Tmp\Decompress\sub\a.dll becomes
                // base\sub\a.dll, and its current copy is backed up to base\Bak\2.0\sub\a.dll.
                string currentFile = decompressedFile.Replace(m_decompressPath, m_currentPath);
                string backupFile = currentFile.Replace(m_currentPath, m_backupPath);
                // Setup runs only if the backup succeeded, because && short-circuits.
                if (setupEngineer.Backup(currentFile, backupFile) && setupEngineer.Setup(decompressedFile, currentFile))
                {
                    string installedFile = currentFile.Remove(0, m_currentPath.Length);
                    if (FileProgress != null)
                    {
                        // Installation fills the second half of the bar: file index i of n gives
                        // i/n*50+50, so index 3 of 6 gives 75.
                        FileProgress(this, new ProgressEventArgs((double)i / decompressedItems.Length * 50 + 50,
                            "正在安装: " + installedFile));
                    }
                    UpdateLog.Instance.Append("已更新文件:  ");
                    UpdateLog.Instance.AppendLine(installedFile);
                    continue;
                }
                else
                {
                    // Any failure rolls the backup folder back into the base directory, then
                    // cleans up and reports SetupFail.
                    setupEngineer.RollBack(m_backupPath, m_currentPath);
                    CleanUp();

                    if (FileProgress != null)
                    {
                        FileProgress(this, new ProgressEventArgs(0d));
                    }
                    m_step = Step.SetupFail;
                    if (StepChanged != null)
                    {
                        StepChanged(this, new ProgressEventArgs(m_step));
                    }
                    return;
                }
            }
            // The log is written only after full success, since both failure paths return before
            // this point.
            UpdateLog.Instance.ToFile(Path.Combine(m_currentPath, "update.log"));
            m_step = Step.SetupSuccess;
            if (StepChanged != null)
            {
                StepChanged(this, new ProgressEventArgs(m_step));
            }
            CleanUp();
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        void CleanUp()
        {
            // Removing a newly created delegate works because delegates to the same method on the
            // same instance compare equal.
            m_timer.Elapsed -= new System.Timers.ElapsedEventHandler(m_timer_Elapsed);
            m_timer.Stop();
            Downloader.DownloadManager.Instance.PauseAll();
            Downloader.DownloadManager.Instance.DownloadEnded -=
                new EventHandler<Downloader.DownloaderEventArgs>(Instance_DownloadEnded);
            // Removes downloads from the last index down, so each removal leaves the remaining
            // lower indices unchanged.
            for (int i = Downloader.DownloadManager.Instance.Downloads.Count - 1; i >= 0; i--)
            {
                Downloader.DownloadManager.Instance.RemoveDownload(i);
            }
            Downloader.DownloadManager.Instance.Dispose();

            if (Directory.Exists(m_downloadPath))
            {
                Directory.Delete(m_downloadPath, true);
            }
            // Deleting the resume records keeps a later run from continuing this update.
            File.Delete(Global.ContinueDownloadsXmlFile);
            File.Delete(Global.ContinueProductsXmlFile);
            File.Delete(Global.ContinuePrepareXmlFile);
        }

        /// <summary>
        /// 计算实时下载速率和剩余时间
        /// </summary>
        void m_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            long transfered = 0;
            long totals = 0;
            // Items with a negative size count toward neither total. Finished items count at their
            // full size, and running ones by the bytes they have transferred.
            foreach (UpdateItem item in m_updateItems)
            {
                if (item.FileSize >= 0)
                {
                    if (item.State == UpdateState.Downloaded)
                    {
                        transfered += item.FileSize;
                    }
                    else if (item.State == UpdateState.Downloading && item.Downloader != null)
                    {
                        transfered += item.Downloader.Transfered;
                    }
                    totals += item.FileSize;
                }
            }

            double downloadRate = Downloader.DownloadManager.Instance.TotalDownloadRate;
            // The manager's own progress is kept only when no item has a known size, leaving
            // totals at zero.
            double progress = Downloader.DownloadManager.Instance.Progress;
            if (DownloadProgress != null)
            {
                if (totals != 0)
                {
                    // Long division truncates to a whole percent, so 250 of 1000 bytes gives 25.
                    progress = transfered * 100 / totals;
                }
                DownloadProgress(this, new ProgressEventArgs(progress));
            }
            if (DownLoadRate != null)
            {
                DownLoadRate(this, new ProgressEventArgs(downloadRate));
            }
            if (DownloadTimeRemaining != null)
            {
                double timeRemaining = 0;
                // -1 tells listeners that no time can be estimated while the rate is zero.
                if (downloadRate == 0)
                {
                    timeRemaining = -1;
                }
                else
                {
                    // Divides the bytes still to come by the combined download rate.
                    timeRemaining = (totals - transfered) / downloadRate;
                }
                DownloadTimeRemaining(this, new ProgressEventArgs(timeRemaining));
            }
        }

        /// <summary>
        /// Pauses only started downloaders and stops the timer. Queued downloaders were never
        /// started, so they stay untouched.
        /// </summary>
        public void DownloadPause()
        {
            foreach (Downloader.Downloader downloader in m_startedDownloaders)
            {
                if (downloader != null)
                {
                    downloader.Pause();
                }
            }
            m_timer.Stop();
        }

        /// <summary>
        /// Restarts the timer and every started downloader.
        /// </summary>
        public void DownloadRestart()
        {
            m_timer.Start();
            foreach (Downloader.Downloader downloader in m_startedDownloaders)
            {
                if (downloader != null)
                {
                    downloader.Start();
                }
            }
        }

    }

    /// <summary>
    /// 进度事件参数
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        private double m_progress;  //进度
        private Step m_step;  //步骤
        private string m_tag;  //附加值

        /// <summary>
        /// Each constructor sets only its own fields, and the others keep their defaults: 0
        /// progress, the default Step and a null tag.
        /// </summary>
        public ProgressEventArgs(double progress)
        {
            m_progress = progress;
        }

        public ProgressEventArgs(Step step)
        {
            m_step = step;
        }

        public ProgressEventArgs(string tag)
        {
            m_tag = tag;
        }

        public ProgressEventArgs(double progress, string tag)
        {
            m_progress = progress;
            m_tag = tag;
        }

        /// <summary>
        /// 进度
        /// </summary>
        public double Progress
        {
            get { return m_progress; }
        }

        /// <summary>
        /// 步骤
        /// </summary>
        public Step Step
        {
            get { return m_step; }
            set { m_step = value; }
        }

        /// <summary>
        /// 附加值
        /// </summary>
        public string Tag
        {
            get
            {
                return this.m_tag;
            }
            set
            {
                this.m_tag = value;
            }
        }
    }
}
