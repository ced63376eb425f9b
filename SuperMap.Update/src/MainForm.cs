/*
 * Main window of the updater. On load it either resumes an interrupted update or, on a pool
 * thread, detects the installed product and checks for updates, then shows the result on the UI
 * thread. The update button hands the found items to UpdateMaster and starts it. Progress, rate,
 * remaining-time and step events from UpdateMaster arrive on other threads and reach the UI
 * through InvokeOnUI. Closing during the download step pauses the download and saves the lists the
 * next start uses to resume.
 */
using SuperMap.Update.Downloader;
using SuperMap.Update.Downloader.Common;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SuperMap.Update
{
    /// <summary>
    /// 更新程序主窗口
    /// </summary>
    public class MainForm : Form
    {
        private UpdatePreparer m_preparer;
        private UpdateMaster m_updateMaster;
        /// <summary>
        /// Tracks the pause button's label: true after pausing, so the next click restarts.
        /// </summary>
        private bool m_paused;

        private Label m_labelProduct;
        private Label m_labelCheck;
        private ListView m_listItems;
        private Label m_labelDownload;
        private ProgressBar m_progressDownload;
        private Label m_labelRate;
        private Label m_labelTimeRemaining;
        private Label m_labelFile;
        private ProgressBar m_progressFile;
        private Label m_labelStep;
        private Button m_buttonUpdate;
        private Button m_buttonPause;
        private Button m_buttonDebug;

        /// <summary>
        /// The UpdateMaster events are attached here, before OnLoad can start an update.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeComponent();
            m_preparer = new UpdatePreparer();
            m_updateMaster = new UpdateMaster();
            m_updateMaster.DownloadProgress += new ProgressEventHandler(m_updateMaster_DownloadProgress);
            m_updateMaster.DownLoadRate += new ProgressEventHandler(m_updateMaster_DownLoadRate);
            m_updateMaster.DownloadTimeRemaining += new ProgressEventHandler(m_updateMaster_DownloadTimeRemaining);
            m_updateMaster.FileProgress += new ProgressEventHandler(m_updateMaster_FileProgress);
            m_updateMaster.StepChanged += new ProgressEventHandler(m_updateMaster_StepChanged);
        }

        /// <summary>
        /// Both action buttons start disabled; the check result or a resume enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "SuperMap 产品更新";
            this.ClientSize = new Size(520, 420);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            m_labelProduct = AddLabel(10, "正在识别产品...");
            m_labelCheck = AddLabel(35, string.Empty);
            m_listItems = new ListView();
            m_listItems.View = View.Details;
            m_listItems.Bounds = new Rectangle(10, 60, 500, 120);
            m_listItems.Columns.Add("更新包", 380);
            m_listItems.Columns.Add("大小", 100);
            this.Controls.Add(m_listItems);
            m_labelDownload = AddLabel(190, "下载进度");
            m_progressDownload = AddProgressBar(212);
            m_labelRate = AddLabel(240, "下载速度:");
            m_labelRate.Width = 240;
            m_labelTimeRemaining = AddLabel(240, "剩余时间:");
            m_labelTimeRemaining.Bounds = new Rectangle(260, 240, 250, 20);
            m_labelFile = AddLabel(265, "安装进度");
            m_progressFile = AddProgressBar(287);
            m_labelStep = AddLabel(315, string.Empty);

            m_buttonUpdate = AddButton(10, "立即更新", new EventHandler(m_buttonUpdate_Click));
            m_buttonPause = AddButton(120, "暂停", new EventHandler(m_buttonPause_Click));
            m_buttonDebug = AddButton(410, "调试信息", new EventHandler(m_buttonDebug_Click));
            m_buttonUpdate.Enabled = false;
            m_buttonPause.Enabled = false;
        }

        private Label AddLabel(int top, string text)
        {
            Label label = new Label();
            label.Bounds = new Rectangle(10, top, 500, 20);
            label.Text = text;
            this.Controls.Add(label);
            return label;
        }

        private ProgressBar AddProgressBar(int top)
        {
            ProgressBar bar = new ProgressBar();
            bar.Bounds = new Rectangle(10, top, 500, 20);
            this.Controls.Add(bar);
            return bar;
        }

        private Button AddButton(int left, string text, EventHandler click)
        {
            Button button = new Button();
            button.Bounds = new Rectangle(left, 380, 100, 28);
            button.Text = text;
            button.Click += click;
            this.Controls.Add(button);
            return button;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // 上次下载中途关闭时继续更新，否则检查更新
            if (File.Exists(Global.ContinueProductsXmlFile))
            {
                Resume();
                return;
            }
            // Product detection and the server check run off the UI thread. The result is always
            // posted back with BeginInvoke, even when no product was found, so the labels get
            // updated.
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (m_preparer.FindProduct() != null)
                {
                    m_preparer.CheckUpdate();
                }
                BeginInvoke(new MethodInvoker(ShowCheckResult));
            });
        }

        private void ShowCheckResult()
        {
            if (!ShowProduct())
            {
                return;
            }
            ProductUpdate productUpdate = m_preparer.ProductUpdate;
            // A null ProductUpdate is taken to mean the server could not be reached.
            if (productUpdate == null)
            {
                m_labelCheck.Text = "无法连接更新服务器";
            }
            else if (!productUpdate.NewUpdate)
            {
                m_labelCheck.Text = "当前已是最新版本";
            }
            else
            {
                m_labelCheck.Text = "发现新版本: " + productUpdate.UpdateVer + "  " + productUpdate.Description;
                foreach (UpdateItemInfo info in m_preparer.UpdateItemInfos)
                {
                    AddListItem(info.Text, info.Size);
                }
                // Only this branch enables the update button, so an update can start only when new
                // items were found.
                m_buttonUpdate.Enabled = true;
            }
        }

        private bool ShowProduct()
        {
            Product product = m_preparer.Product;
            if (product == null)
            {
                m_labelProduct.Text = "未能识别当前目录中的产品";
                // Returning false stops ShowCheckResult before it writes any check result.
                return false;
            }
            m_labelProduct.Text = "当前产品: " + Product.GetProductTypeName(product) + "  版本: " + product.Version;
            return true;
        }

        private void AddListItem(string name, long size)
        {
            // Sizes are bytes shown in KB with one decimal: 1536 becomes 1.5 KB.
            m_listItems.Items.Add(new ListViewItem(new string[] { name, (size / 1024.0).ToString("F1") + " KB" }));
        }

        /// <summary>
        /// 继续上次未完成的更新
        /// </summary>
        private void Resume()
        {
            // Recover must restore ProductUpdate first, since the label below reads its UpdateVer.
            // The update then starts without waiting for a click.
            m_preparer.Recover();
            m_updateMaster.RecoverUpdateItem();
            ShowProduct();
            m_labelCheck.Text = "继续上次未完成的更新: " + m_preparer.ProductUpdate.UpdateVer;
            foreach (UpdateItem item in m_updateMaster.UpdateItems)
            {
                AddListItem(item.Name, item.FileSize);
            }
            StartUpdate();
        }

        private void StartUpdate()
        {
            m_buttonUpdate.Enabled = false;
            m_buttonPause.Enabled = true;
            // CurrentProduct is set before Update so UpdateMaster is given the detected product.
            m_updateMaster.CurrentProduct = m_preparer.Product;
            m_updateMaster.Update();
        }

        private void m_buttonUpdate_Click(object sender, EventArgs e)
        {
            // The listed items are passed to ParseUpdateURL before StartUpdate runs Update.
            m_updateMaster.ParseUpdateURL(m_preparer.UpdateItemInfos);
            StartUpdate();
        }

        private void m_buttonPause_Click(object sender, EventArgs e)
        {
            // The flag flips on every click, whatever state the download is in.
            if (m_paused)
            {
                m_updateMaster.DownloadRestart();
                m_buttonPause.Text = "暂停";
            }
            else
            {
                m_updateMaster.DownloadPause();
                m_buttonPause.Text = "继续";
            }
            m_paused = !m_paused;
        }

        private void m_buttonDebug_Click(object sender, EventArgs e)
        {
            new DebugForm().Show(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 下载中关闭时暂停下载，并保存断点续传所需的列表
            if (m_updateMaster.Step == Step.Download)
            {
                // In any other step the window closes without saving anything for a resume.
                m_updateMaster.DownloadPause();
                m_updateMaster.RecordUpdateItem();
                DownloadManager.Instance.persistedList.SaveList();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// UpdateMaster 的事件来自其他线程，在界面线程中执行
        /// </summary>
        private void InvokeOnUI(MethodInvoker method)
        {
            // Events before the window handle exists or after disposal are dropped, since
            // BeginInvoke needs a live handle. BeginInvoke returns at once, so the raising thread
            // never waits on the UI.
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.BeginInvoke(method);
            }
        }

        private void m_updateMaster_DownloadProgress(object sender, ProgressEventArgs e)
        {
            InvokeOnUI(delegate
            {
                // A negative progress leaves the bar as it is. Values over 100 are capped because
                // the bar's range stays 0 to 100.
                if (e.Progress >= 0)
                {
                    m_progressDownload.Value = (int)Math.Min(100, e.Progress);
                }
                if (e.Tag != null)
                {
                    m_labelDownload.Text = e.Tag;
                }
            });
        }

        private void m_updateMaster_DownLoadRate(object sender, ProgressEventArgs e)
        {
            InvokeOnUI(delegate
            {
                // Progress holds bytes per second here; 2048 shows as 2.0 KB/s.
                m_labelRate.Text = "下载速度: " + (e.Progress / 1024).ToString("F1") + " KB/s";
            });
        }

        private void m_updateMaster_DownloadTimeRemaining(object sender, ProgressEventArgs e)
        {
            InvokeOnUI(delegate
            {
                // -1 表示未知
                TimeSpan remaining = e.Progress < 0 ? TimeSpan.MaxValue : TimeSpan.FromSeconds(Math.Round(e.Progress));
                // Any negative value, not just -1, becomes TimeSpan.MaxValue. Other values are
                // rounded to whole seconds, so 12.6 gives 13.
                m_labelTimeRemaining.Text = "剩余时间: " + TimeSpanFormatter.ToString(remaining);
            });
        }

        private void m_updateMaster_FileProgress(object sender, ProgressEventArgs e)
        {
            InvokeOnUI(delegate
            {
                // Clamped at both ends, unlike the download bar, which skips negative values.
                m_progressFile.Value = (int)Math.Min(100, Math.Max(0, e.Progress));
                if (e.Tag != null)
                {
                    m_labelFile.Text = e.Tag;
                }
            });
        }

        private void m_updateMaster_StepChanged(object sender, ProgressEventArgs e)
        {
            InvokeOnUI(delegate
            {
                // Steps not listed leave the step text unchanged; Setup and Decompress share one
                // message.
                switch (e.Step)
                {
                    case Step.Download:
                        m_labelStep.Text = "正在下载更新包";
                        break;
                    case Step.DownloadComplete:
                        m_labelStep.Text = "下载完成";
                        break;
                    case Step.Setup:
                    case Step.Decompress:
                        m_labelStep.Text = "正在解压更新包";
                        break;
                    case Step.Move:
                        m_labelStep.Text = "正在备份并替换文件";
                        break;
                    case Step.DecompressFail:
                        m_labelStep.Text = "解压失败，更新未完成";
                        break;
                    case Step.SetupFail:
                        m_labelStep.Text = "安装失败，已恢复原文件";
                        break;
                    case Step.SetupSuccess:
                        m_labelStep.Text = "更新成功";
                        m_progressFile.Value = 100;
                        break;
                }
                // Relies on the order of the Step enum: every step from DownloadComplete on
                // disables pausing.
                if (e.Step >= Step.DownloadComplete)
                {
                    m_buttonPause.Enabled = false;
                }
            });
        }
    }
}
