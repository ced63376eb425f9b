namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Provides functions of selecting mirror server for each segment.
    /// </summary>
    public interface IMirrorSelector
    {
        /// <summary>
        /// The Downloader will invoke this method to perform additional initialization for this object.
        /// </summary>
        /// <param name="downloader">The Downloader object.</param>
        void Init(Downloader downloader);

        /// <summary>
        /// Selects one mirror that fits your rule to return.
        /// </summary>
        ResourceLocation GetNextResourceLocation();
    }
}
