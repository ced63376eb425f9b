namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Represents the state of a Downloader.
    /// </summary>
    public enum DownloaderState : byte
    {
        /// <summary>
        /// the Downloader needs to invoke the <see cref="Downloader.Prepare()"/> before downloading.
        /// </summary>
        NeedToPrepare,

        /// <summary>
        /// the Downloader is preparing.
        /// </summary>
        Preparing,

        /// <summary>
        /// the Downloader encountered an error that result in all segments stop downloading.
        /// the Downloader will automatically re-prepare after a period of time.
        /// </summary>
        WaitingForReconnect,

        /// <summary>
        /// the Downlaoder is prepared.
        /// </summary>
        Prepared,

        /// <summary>
        /// the Downlaoder is downloading the file.
        /// </summary>
        Working,

        /// <summary>
        /// the Downloader is pausing.
        /// </summary>
        Pausing,

        /// <summary>
        /// the Downloader is paused.
        /// </summary>
        Paused,

        /// <summary>
        /// the Downloader is ended.
        /// </summary>
        Ended,

        /// <summary>
        /// the Downloader is ended because of an error.
        /// </summary>
        EndedWithError
    }
}
