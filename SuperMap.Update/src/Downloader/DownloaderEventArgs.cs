/*
 * Event data that hands a handler one Downloader, set once in the constructor and read-only
 * afterwards.
 */
using System;

namespace SuperMap.Update.Downloader
{
    public class DownloaderEventArgs : EventArgs
    {
        public DownloaderEventArgs(Downloader downloader)
        {
            this.Downloader = downloader;
        }

        public Downloader Downloader { get; private set; }
    }
}
