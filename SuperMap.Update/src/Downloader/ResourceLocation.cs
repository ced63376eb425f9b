using System;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Represents the location of a remote resource.
    /// </summary>
    [Serializable]
    public class ResourceLocation
    {
        /// <summary>
        /// Gets or sets the URL of the resource.
        /// </summary>
        public string URL { get; set; }

        public static ResourceLocation FromURL(string url)
        {
            ResourceLocation rl = new ResourceLocation();
            rl.URL = url;
            return rl;
        }
    }
}
