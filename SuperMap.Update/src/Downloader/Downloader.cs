/*
 * Downloads one remote file into a local file, using one thread per segment; each thread writes
 * its own byte range of a pre-sized file. Start launches a background main thread running Run,
 * which calls Prepare when there are no segments and then RunSegments, and repeats after failures
 * up to Setting.MaxRetries. Every check-then-set of the state goes through m_stateLock. Pause only
 * sets Pausing; segment threads read the volatile state without the lock and stop after their
 * current block, so Run can finish as Paused. Passing in saved segments and file info lets a later
 * instance go on where an earlier one stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Downloads one remote file in segments, each on its own thread into its part of the local
    /// file. It can be paused and started again where it stood.
    /// </summary>
    public class Downloader
    {
        /// <summary>
        /// Makes each check-then-set of m_state atomic; plain reads of the state rely on the field
        /// being volatile.
        /// </summary>
        private readonly object m_stateLock = new object();
        private ResourceLocation m_resourceLocation;
        private ResourceLocation[] m_mirrors;
        private string m_localFile;
        private int m_requestedSegmentCount;
        private List<Segment> m_segments;
        private RemoteFileInfo m_remoteFileInfo;
        private volatile DownloaderState m_state;
        private Thread m_mainThread;
        private IProtocolProvider m_protocolProvider;
        private ISegmentCalculator m_segmentCalculator;
        private IMirrorSelector m_mirrorSelector;

        /// <summary>
        /// Occurs when the whole file is downloaded.
        /// </summary>
        public event EventHandler Ending;

        public Downloader(ResourceLocation rl, ResourceLocation[] mirrors, string localFile, int segmentCount)
            : this(rl, mirrors, localFile, new List<Segment>(), null, segmentCount)
        {
        }

        /// <summary>
        /// Creates a downloader that goes on with the given segments.
        /// </summary>
        public Downloader(ResourceLocation rl, ResourceLocation[] mirrors, string localFile, List<Segment> segments,
            RemoteFileInfo remoteFileInfo, int segmentCount)
        {
            m_resourceLocation = rl;
            m_mirrors = mirrors;
            m_localFile = localFile;
            m_segments = segments;
            m_remoteFileInfo = remoteFileInfo;
            // MinSizeSegmentCalculator needs at least one segment.
            m_requestedSegmentCount = Math.Max(1, segmentCount);
            // Given segments mean the file was prepared before, so Run skips Prepare and goes on
            // from each segment's StartPosition.
            m_state = segments.Count > 0 ? DownloaderState.Prepared : DownloaderState.NeedToPrepare;
            m_protocolProvider = new HttpProtocolProvider();
            m_protocolProvider.Initialize(this);
            m_segmentCalculator = new MinSizeSegmentCalculator();
            m_mirrorSelector = new SequentialMirrorSelector();
            m_mirrorSelector.Init(this);
        }

        public ResourceLocation ResourceLocation
        {
            get { return m_resourceLocation; }
        }

        public ResourceLocation[] Mirrors
        {
            get { return m_mirrors; }
        }

        public string LocalFile
        {
            get { return m_localFile; }
        }

        public List<Segment> Segments
        {
            get { return m_segments; }
        }

        public RemoteFileInfo RemoteFileInfo
        {
            get { return m_remoteFileInfo; }
        }

        public DownloaderState State
        {
            get { return m_state; }
        }

        public object Tag { get; set; }

        /// <summary>
        /// The file size, 0 while unknown.
        /// </summary>
        public long FileSize
        {
            // A negative size from the protocol provider is reported as 0.
            get { return m_remoteFileInfo == null ? 0 : Math.Max(0, m_remoteFileInfo.FileSize); }
        }

        /// <summary>
        /// The bytes downloaded so far.
        /// </summary>
        public long Transfered
        {
            // Sums over a copy of the list, since Prepare swaps in a new list from the main
            // thread.
            get { return m_segments.ToArray().Sum(s => s.Transfered); }
        }

        /// <summary>
        /// The download rate in bytes per second.
        /// </summary>
        public double Rate
        {
            get { return m_segments.ToArray().Sum(s => s.Rate); }
        }

        /// <summary>
        /// Starts the download, or goes on with it after a pause or an error.
        /// </summary>
        public void Start()
        {
            lock (m_stateLock)
            {
                // A download that is running, waiting to retry or finished is left alone. Paused,
                // Pausing, NeedToPrepare, Prepared and EndedWithError all start it again.
                if (m_state == DownloaderState.Preparing || m_state == DownloaderState.WaitingForReconnect ||
                    m_state == DownloaderState.Working || m_state == DownloaderState.Ended)
                {
                    return;
                }
            }
            // A pause still in progress ends before the download starts again.
            if (m_mainThread != null && m_mainThread != Thread.CurrentThread)
            {
                m_mainThread.Join();
            }
            // If the local file was deleted, the saved offsets point into nothing, so the segments
            // are dropped and Prepare starts over.
            if (m_segments.Count > 0 && !File.Exists(m_localFile))
            {
                m_segments.Clear();
            }
            SetState(m_segments.Count > 0 ? DownloaderState.Prepared : DownloaderState.NeedToPrepare);
            m_mainThread = new Thread(Run);
            m_mainThread.IsBackground = true;
            m_mainThread.Start();
        }

        /// <summary>
        /// Pauses the download; the segments stop after the block they are reading.
        /// </summary>
        public void Pause()
        {
            lock (m_stateLock)
            {
                // An active or about-to-start download becomes Pausing, and its thread sets Paused
                // once it stops. NeedToPrepare has no work under way and goes straight to Paused.
                // Any other state stays as it is.
                if (m_state == DownloaderState.Preparing || m_state == DownloaderState.WaitingForReconnect ||
                    m_state == DownloaderState.Prepared || m_state == DownloaderState.Working)
                {
                    m_state = DownloaderState.Pausing;
                }
                else if (m_state == DownloaderState.NeedToPrepare)
                {
                    m_state = DownloaderState.Paused;
                }
            }
        }

        private void SetState(DownloaderState state)
        {
            lock (m_stateLock)
            {
                m_state = state;
            }
        }

        /// <summary>
        /// Changes the state unless a pause was asked for.
        /// </summary>
        private bool SetStateUnlessPausing(DownloaderState state)
        {
            lock (m_stateLock)
            {
                // Pausing holds until Run itself moves to Paused, so the main thread cannot
                // overwrite a pending pause with its next step.
                if (m_state == DownloaderState.Pausing)
                {
                    return false;
                }
                m_state = state;
                return true;
            }
        }

        private void Run()
        {
            // Counts failed passes over the whole run. A pass that fails after some segments
            // finished still counts, and later passes restart only the unfinished segments.
            int tries = 0;
            while (true)
            {
                try
                {
                    // Prepare returns false only when a pause was asked for during it; breaking
                    // then ends in Paused.
                    if (m_segments.Count == 0 && !Prepare())
                    {
                        break;
                    }
                    if (!SetStateUnlessPausing(DownloaderState.Working))
                    {
                        break;
                    }
                    RunSegments();
                    if (m_segments.TrueForAll(s => s.State == SegmentState.Finished))
                    {
                        SetState(DownloaderState.Ended);
                        // Ending is raised on the main download thread, not on the thread that
                        // called Start.
                        if (Ending != null)
                        {
                            Ending(this, EventArgs.Empty);
                        }
                        return;
                    }
                    // Segments that stopped for a pause are not errors.
                    if (m_state == DownloaderState.Pausing)
                    {
                        break;
                    }
                    // Otherwise a segment failed, and its error takes the same retry path as an
                    // exception from Prepare.
                    throw m_segments.Find(s => s.LastError != null).LastError;
                }
                catch (Exception ex)
                {
                    DebugForm.TraceMessage("Downloader " + m_resourceLocation.URL, ex);
                    // Example with MaxRetries 3: failures one to three wait RetryDelay seconds and
                    // retry, and the fourth ends the download.
                    if (++tries > Setting.MaxRetries)
                    {
                        // If a pause was asked for meanwhile, the download ends as Paused instead
                        // of EndedWithError, so it can still be started again.
                        if (SetStateUnlessPausing(DownloaderState.EndedWithError))
                        {
                            return;
                        }
                        break;
                    }
                    if (!SetStateUnlessPausing(DownloaderState.WaitingForReconnect))
                    {
                        break;
                    }
                    Thread.Sleep(Setting.RetryDelay * 1000);
                }
            }
            // Every break lands here, which completes a pending pause.
            SetState(DownloaderState.Paused);
        }

        /// <summary>
        /// Gets the file information, makes the local file and calculates the segments.
        /// </summary>
        private bool Prepare()
        {
            if (!SetStateUnlessPausing(DownloaderState.Preparing))
            {
                return false;
            }
            Stream stream;
            // Only the file information is used; any stream the provider opened alongside it is
            // closed at once.
            m_remoteFileInfo = m_protocolProvider.GetFileInfo(m_resourceLocation, out stream);
            if (stream != null)
            {
                stream.Dispose();
            }
            CalculatedSegment[] calculated;
            // Splitting needs range requests and a known size. Otherwise one segment covers the
            // whole file, and a size of 0 or less marks its end as unknown.
            if (m_remoteFileInfo.AcceptRanges && m_remoteFileInfo.FileSize > 0)
            {
                calculated = m_segmentCalculator.GetSegments(m_requestedSegmentCount, m_remoteFileInfo);
            }
            else
            {
                calculated = new CalculatedSegment[] { new CalculatedSegment(0, m_remoteFileInfo.FileSize) };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_localFile));
            using (FileStream fs = new FileStream(m_localFile, FileMode.Create, FileAccess.Write))
            {
                // FileMode.Create truncates any older file. Pre-sizing lets every segment thread
                // open the file shared and write at its own offset; an unknown size leaves the
                // file empty.
                fs.SetLength(Math.Max(0, m_remoteFileInfo.FileSize));
            }
            List<Segment> segments = new List<Segment>();
            foreach (CalculatedSegment calc in calculated)
            {
                Segment segment = new Segment();
                // InitialStartPosition is kept so a segment can restart from its beginning when
                // the server ignores ranges.
                segment.InitialStartPosition = calc.StartPosition;
                segment.StartPosition = calc.StartPosition;
                segment.EndPosition = calc.EndPosition;
                segments.Add(segment);
            }
            // The new list is published only when complete, so Transfered and Rate never see a
            // half-built list.
            m_segments = segments;
            // Returns false when a pause arrived while preparing.
            return SetStateUnlessPausing(DownloaderState.Prepared);
        }

        private void RunSegments()
        {
            // Each unfinished segment gets its own background thread. The method returns only
            // after all of them have stopped, whether finished, paused or failed.
            List<Thread> threads = new List<Thread>();
            foreach (Segment segment in m_segments)
            {
                if (segment.State != SegmentState.Finished)
                {
                    Thread thread = new Thread(SegmentThreadProc);
                    thread.IsBackground = true;
                    thread.Start(segment);
                    threads.Add(thread);
                }
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }

        private void SegmentThreadProc(object obj)
        {
            Segment segment = (Segment)obj;
            // Cleared so that Run does not throw again an error from an earlier pass.
            segment.LastError = null;
            try
            {
                if (!m_remoteFileInfo.AcceptRanges)
                {
                    // The server sends the whole file again, so the segment starts over.
                    segment.StartPosition = segment.InitialStartPosition;
                }
                // An EndPosition of 0 or less means the end is unknown, so only a known end can
                // mark a segment done without connecting.
                if (segment.EndPosition > 0 && segment.StartPosition >= segment.EndPosition)
                {
                    segment.State = SegmentState.Finished;
                    return;
                }
                segment.State = SegmentState.Connecting;
                // The mirror selector picks the address for each new connection, retries included.
                segment.CurrentURL = m_mirrorSelector.GetNextResourceLocation();
                using (Stream input = m_protocolProvider.CreateStream(segment.CurrentURL, segment.StartPosition, segment.EndPosition))
                using (FileStream output = new FileStream(m_localFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    output.Position = segment.StartPosition;
                    segment.State = SegmentState.Downloading;
                    byte[] buffer = new byte[8192];
                    int read = -1;
                    // Example: StartPosition 0 and EndPosition 10000 read up to 8192 bytes, then
                    // up to 1808. Then count is 0, so read becomes 0 without calling Read and the
                    // loop ends. Leaving Working, as on a pause, also ends it.
                    while (m_state == DownloaderState.Working && read != 0)
                    {
                        int count = buffer.Length;
                        if (segment.EndPosition > 0)
                        {
                            count = (int)Math.Min(count, segment.EndPosition - segment.StartPosition);
                        }
                        read = count > 0 ? input.Read(buffer, 0, count) : 0;
                        output.Write(buffer, 0, read);
                        // Advancing StartPosition after each write lets a paused or failed segment
                        // resume from the next unwritten byte.
                        segment.IncreaseStartPosition(read);
                    }
                    // read stays -1 if the loop never ran because the state was no longer Working,
                    // and that counts as paused, just like a pause mid-read.
                    if (read == 0)
                    {
                        // A stream that ends before a known end is an error, so Run retries the
                        // segment from its current position.
                        if (segment.EndPosition > 0 && segment.StartPosition < segment.EndPosition)
                        {
                            throw new IOException("连接在分段结束前关闭");
                        }
                        segment.State = SegmentState.Finished;
                    }
                    else
                    {
                        segment.State = SegmentState.Paused;
                    }
                }
            }
            catch (Exception ex)
            {
                segment.LastError = ex;
                segment.State = SegmentState.Error;
            }
            // The rate drops to 0 whatever the outcome, so the downloader's Rate counts only
            // running segments.
            segment.Rate = 0;
        }
    }
}
