namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Download settings.
    /// </summary>
    public static class Setting
    {
        /// <summary>
        /// The smallest segment size in bytes, used by <see cref="MinSizeSegmentCalculator"/>.
        /// </summary>
        public static long MinSegmentSize = 200000;

        /// <summary>
        /// The delay in seconds while the Downloader is waiting for reconnect.
        /// </summary>
        public static int RetryDelay = 5;

        /// <summary>
        /// The number of times the Downloader re-prepares after an error before it ends with the error.
        /// </summary>
        public static int MaxRetries = 10;
    }
}
