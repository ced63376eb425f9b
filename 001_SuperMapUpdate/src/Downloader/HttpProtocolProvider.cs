using System;
using System.IO;
using System.Net;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Downloads over HTTP, each segment with its own byte range.
    /// </summary>
    public class HttpProtocolProvider : IProtocolProvider
    {
        public void Initialize(Downloader downloader)
        {
            // Each segment holds its own connection to the same server.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 64);
        }

        public Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(rl.URL);
            if (endPosition > 0)
            {
                request.AddRange(initialPosition, endPosition - 1);
            }
            else if (initialPosition > 0)
            {
                request.AddRange(initialPosition);
            }
            return request.GetResponse().GetResponseStream();
        }

        public RemoteFileInfo GetFileInfo(ResourceLocation rl, out Stream stream)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(rl.URL);
            request.Method = "HEAD";
            stream = null;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                RemoteFileInfo info = new RemoteFileInfo();
                info.FileSize = response.ContentLength;
                info.AcceptRanges = string.Equals(response.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase);
                return info;
            }
        }
    }
}
