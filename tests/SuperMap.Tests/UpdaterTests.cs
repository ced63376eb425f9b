/*
 * Exercises the update workflow end to end against a local update server serving packages from a
 * temporary folder: version check, download, pause and restart, install with backup, rollback,
 * resume after a simulated restart, error reporting, and the two windows. Each test builds an
 * UpdatePreparer with Check, hands its product and package list to an UpdateMaster from NewMaster,
 * then waits on a ManualResetEvent for a final step. The product folder is shared across tests, so
 * the constructor and Dispose rebuild and clean it around each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SuperMap.Update;
using SuperMap.Update.Downloader;
using SuperMap.Update.WebRequester;
using Xunit;

namespace SuperMap.Tests
{
    /// <summary>
    /// The updater's jobs, joined as MainForm joins them, against the server stand-in.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Holds the server's package tree; deleted recursively in Dispose.
        /// </summary>
        private readonly string m_serverFolder = TestFolders.NewTemp();
        private readonly global::UpdateServer.UpdateServer m_server;
        /// <summary>
        /// Payload of the second package: 1,500,000 bytes, large enough that a pause can land
        /// partway through its download.
        /// </summary>
        private readonly byte[] m_big = new byte[1500000];

        public UpdaterTests()
        {
            // A fixed seed makes the bytes the same on every run, so the installed file can be
            // compared byte for byte.
            new Random(1).NextBytes(m_big);
            File.WriteAllText(Path.Combine(TestFolders.Base, "x.txt"), "old x");
            TestFolders.AddPackage(m_serverFolder, "SuperMapObjectsJava", "6.1.0.0", "a.zip", TestFolders.Entry("x.txt", "new x"));
            TestFolders.AddPackage(m_serverFolder, "SuperMapObjectsJava", "6.1.0.0", "b.zip", Tuple.Create("data/big.bin", m_big));
            m_server = TestFolders.StartServer(m_serverFolder, 300000);
        }

        public void Dispose()
        {
            m_server.Stop();
            DownloadManager.Instance.Dispose();
            // Removes what the tests install or plant in the product folder, so the next test
            // starts from an unchanged x.txt.
            TestFolders.CleanBase("x.txt", "data", "blocker");
            Directory.Delete(m_serverFolder, true);
        }

        private static UpdatePreparer Check(string version)
        {
            // The product file must be written before FindProduct, which the test requires to find
            // a product.
            TestFolders.WriteProductXml(version);
            UpdatePreparer preparer = new UpdatePreparer();
            Assert.NotNull(preparer.FindProduct());
            preparer.CheckUpdate();
            return preparer;
        }

        private static UpdateMaster NewMaster(UpdatePreparer preparer, ManualResetEvent ended, Step[] finalStep)
        {
            UpdateMaster master = new UpdateMaster();
            // Only the three end states set the event; finalStep is a one-element array so the
            // handler can pass the step back to the waiting test.
            master.StepChanged += (s, e) =>
            {
                if (e.Step == Step.SetupSuccess || e.Step == Step.SetupFail || e.Step == Step.DecompressFail)
                {
                    finalStep[0] = e.Step;
                    ended.Set();
                }
            };
            master.CurrentProduct = preparer.Product;
            return master;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls at most 300 times, 50 ms apart, about 15 seconds; the closing assert checks
            // the condition once more, so a timeout fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Starts the update, pauses it during the second package, and gives the bytes it holds.
        /// </summary>
        private static long UpdateAndPause(UpdateMaster master)
        {
            master.Update();
            // Index 1 is b.zip, the large package; a.zip is small.
            UpdateItem big = master.UpdateItems[1];
            // The downloader may not exist yet when Update returns, so the wait needs it present
            // and with bytes received before pausing.
            WaitFor(() => big.Downloader != null && big.Downloader.Transfered > 0);
            master.DownloadPause();
            WaitFor(() => big.Downloader.State == DownloaderState.Paused);
            return big.Downloader.Transfered;
        }

        [Fact]
        public void UpdateChecksDownloadsPausesContinuesAndInstalls()
        {
            UpdatePreparer preparer = Check("6.0.0.0");
            Assert.True(preparer.ProductUpdate.NewUpdate);
            Assert.Equal("6.1.0.0", preparer.ProductUpdate.UpdateVer);
            Assert.Equal(new[] { "a.zip", "b.zip" }, preparer.UpdateItemInfos.Select(i => i.Text));
            // The reported size must equal the zip file's length on the server.
            Assert.Equal(new FileInfo(Path.Combine(m_serverFolder, "SuperMapObjectsJava", "6.1.0.0", "b.zip")).Length, preparer.UpdateItemInfos[1].Size);
            Assert.Equal(Path.Combine(TestFolders.Base, "7za.exe"), ZipTool.FilePath);

            ManualResetEvent ended = new ManualResetEvent(false);
            Step[] finalStep = new Step[1];
            UpdateMaster master = NewMaster(preparer, ended, finalStep);
            master.ParseUpdateURL(preparer.UpdateItemInfos);
            long paused = UpdateAndPause(master);
            UpdateItem big = master.UpdateItems[1];
            // If the count is still the same after 300 ms, the pause really stopped the transfer.
            Thread.Sleep(300);
            Assert.Equal(paused, big.Downloader.Transfered);
            // Confirms the pause came before all the data was received, so DownloadRestart has to
            // continue a partial download.
            Assert.True(paused < m_big.Length);
            master.DownloadRestart();

            Assert.True(ended.WaitOne(30000));
            Assert.Equal(Step.SetupSuccess, finalStep[0]);
            Assert.Equal("new x", File.ReadAllText(Path.Combine(TestFolders.Base, "x.txt")));
            Assert.Equal(m_big, File.ReadAllBytes(Path.Combine(TestFolders.Base, "data", "big.bin")));
            // The replaced file is kept under Bak in a folder named after the old version.
            Assert.Equal("old x", File.ReadAllText(Path.Combine(TestFolders.Base, "Bak", "6.0.0.0", "x.txt")));
            string log = File.ReadAllText(Path.Combine(TestFolders.Base, "update.log"));
            Assert.Contains("已下载项目:  b.zip", log);
            Assert.Contains("x.txt", log);
            Assert.Contains("big.bin", log);
            // The temporary folder is gone after a successful install.
            Assert.False(Directory.Exists(Path.Combine(TestFolders.Base, "Tmp")));
        }

        [Fact]
        public void FailedInstallRollsBack()
        {
            // blocker is a file in the product, so the package's folder blocker can't be made.
            TestFolders.AddPackage(m_serverFolder, "SuperMapObjectsJava", "6.2.0.0", "c.zip", TestFolders.Entry("x.txt", "new x"), TestFolders.Entry("blocker/y", "y"));
            File.WriteAllText(Path.Combine(TestFolders.Base, "blocker"), "b");
            UpdatePreparer preparer = Check("6.0.0.0");
            ManualResetEvent ended = new ManualResetEvent(false);
            Step[] finalStep = new Step[1];
            UpdateMaster master = NewMaster(preparer, ended, finalStep);
            master.ParseUpdateURL(preparer.UpdateItemInfos);
            master.Update();

            Assert.True(ended.WaitOne(30000));
            Assert.Equal(Step.SetupFail, finalStep[0]);
            // Rollback has to restore x.txt even though c.zip's x.txt would have been written
            // before the failure.
            Assert.Equal("old x", File.ReadAllText(Path.Combine(TestFolders.Base, "x.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(TestFolders.Base, "blocker")));
            // No update log is left after a failed install.
            Assert.False(File.Exists(Path.Combine(TestFolders.Base, "update.log")));

            // A package cut short makes the zip tool fail, and nothing is installed.
            TestFolders.AddPackage(m_serverFolder, "SuperMapObjectsJava", "6.3.0.0", "d.zip", Tuple.Create("x.txt", m_big));
            string cut = Path.Combine(m_serverFolder, "SuperMapObjectsJava", "6.3.0.0", "d.zip");
            // Keeps only the first 750,000 bytes (half of 1,500,000) of d.zip, so the archive is
            // incomplete.
            File.WriteAllBytes(cut, File.ReadAllBytes(cut).Take(m_big.Length / 2).ToArray());
            preparer = Check("6.0.0.0");
            // The event and finalStep are reused, so the event has to be reset before the second
            // run.
            ended.Reset();
            master = NewMaster(preparer, ended, finalStep);
            master.ParseUpdateURL(preparer.UpdateItemInfos);
            master.Update();

            Assert.True(ended.WaitOne(30000));
            Assert.Equal(Step.DecompressFail, finalStep[0]);
            Assert.Equal("old x", File.ReadAllText(Path.Combine(TestFolders.Base, "x.txt")));
        }

        [Fact]
        public void ResumeGoesOnFromTheSavedLists()
        {
            UpdatePreparer preparer = Check("6.0.0.0");
            UpdateMaster master = NewMaster(preparer, new ManualResetEvent(false), new Step[1]);
            master.ParseUpdateURL(preparer.UpdateItemInfos);
            // What MainForm does when it is closed during the download.
            long paused = UpdateAndPause(master);
            // Saves the package states, then the download list, then disposes the manager,
            // matching a shutdown mid-download.
            master.RecordUpdateItem();
            DownloadManager.Instance.persistedList.SaveList();
            DownloadManager.Instance.Dispose();

            // What MainForm does when it starts again.
            Assert.True(File.Exists(Global.ContinueProductsXmlFile));
            UpdatePreparer recovered = new UpdatePreparer();
            // Rebuilds the pending update from the saved files, not from a new server check.
            recovered.Recover();
            Assert.Equal("6.1.0.0", recovered.ProductUpdate.UpdateVer);
            ManualResetEvent ended = new ManualResetEvent(false);
            Step[] finalStep = new Step[1];
            UpdateMaster resumed = NewMaster(recovered, ended, finalStep);
            resumed.RecoverUpdateItem();
            // a.zip finished before the pause, so its saved state is Downloaded.
            Assert.Equal(UpdateState.Downloaded, resumed.UpdateItems[0].State);
            resumed.Update();
            // The transfer count does not start below the paused count, so b.zip continues from
            // where it stopped.
            Assert.True(resumed.UpdateItems[1].Downloader.Transfered >= paused);

            Assert.True(ended.WaitOne(30000));
            Assert.Equal(Step.SetupSuccess, finalStep[0]);
            Assert.Equal(m_big, File.ReadAllBytes(Path.Combine(TestFolders.Base, "data", "big.bin")));
            // After a successful install the saved download list is removed.
            Assert.False(File.Exists(Global.ContinueDownloadsXmlFile));
        }

        [Fact]
        public void CheckFindsNothingWhenCurrentOrServerDown()
        {
            UpdatePreparer current = Check("6.1.0.0");
            // At the server's latest version there is no update and the package list is empty.
            Assert.False(current.ProductUpdate.NewUpdate);
            Assert.Empty(current.UpdateItemInfos);
            m_server.Stop();
            UpdatePreparer preparer = Check("6.0.0.0");
            // With the server stopped, the check yields a null ProductUpdate.
            Assert.Null(preparer.ProductUpdate);
        }

        [Fact]
        public void ErrorReportReachesTheServerWithTheSystemSummary()
        {
            // Sends a sendError request; the server writes it to errors.log in its folder.
            HttpRequest.Request("sendError", "测试异常");
            string report = File.ReadAllText(Path.Combine(m_serverFolder, "errors.log"));
            Assert.Contains("测试异常", report);
            // The report must include a summary line with the machine's processor count.
            Assert.Contains("本计算机中有" + Environment.ProcessorCount + "个CPU", report);
        }

        [Fact]
        public void MainWindowShowsTheProductAndThePackages()
        {
            TestFolders.WriteProductXml("6.0.0.0");
            // An empty argument array gives the window its normal start.
            using (MainForm form = new MainForm(new string[0]))
            {
                form.Show();
                ListView list = form.Controls.OfType<ListView>().Single();
                // Pumps the message loop for up to 200 × 50 ms, about 10 seconds, so the list can
                // fill while the test waits.
                for (int i = 0; i < 200 && list.Items.Count == 0; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal(new[] { "a.zip", "b.zip" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text.Contains("SuperMap Objects Java 6R(2012)  版本: 6.0.0.0"));
                // The update button must be enabled once the packages are listed.
                Assert.Contains(form.Controls.OfType<Button>(), button => button.Text == "立即更新" && button.Enabled);
            }
        }

        [Fact]
        public void DebugWindowListsTracesAndTimes()
        {
            // Start and End are combined in one call, so a timing entry is recorded right away.
            DebugForm.TimeConsumption("步骤", TimeOperation.Start | TimeOperation.End);
            DebugForm.TraceMessage("标记", new InvalidOperationException("坏了"));
            // The form is created after the static calls, so the text box must show entries
            // recorded beforehand.
            using (DebugForm form = new DebugForm())
            {
                string text = form.Controls.OfType<TextBox>().Single().Text;
                Assert.Contains("步骤: 耗时", text);
                Assert.Contains("标记: InvalidOperationException: 坏了", text);
            }
        }
    }
}
