using System;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Represents the properties of a remote file.
    /// </summary>
    [Serializable]
    public class RemoteFileInfo
    {
        /// <summary>
        /// Gets or sets the file size; -1 when the server does not tell it.
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Gets or sets whether the server accepts byte ranges, so the file can be split into segments.
        /// </summary>
        public bool AcceptRanges { get; set; }
    }
}
