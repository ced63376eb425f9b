namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// No values are assigned, so Idle is zero and is what an unset segment state holds.
    /// </summary>
    public enum SegmentState
    {
        /// <summary>
        /// Segment is waiting to execute or is executing a in-Idle operation.
        /// </summary>
        Idle,

        /// <summary>
        /// Segment is connecting to the remote server.
        /// </summary>
        Connecting,

        /// <summary>
        /// Segment is downloading data from the remote server.
        /// </summary>
        Downloading,

        /// <summary>
        /// Segment is paused currently, waiting the <see cref="CompleteThread"/> to write the buffer.
        /// if the Downloader is canceled, this value won't be set.
        /// </summary>
        Paused,

        /// <summary>
        /// Segment has finished its operation, and wrotten the buffer successfully.
        /// </summary>
        Finished,

        /// <summary>
        /// Segment encountered an error, and closed.
        /// This segment should not work any more.
        /// </summary>
        Error
    }
}
