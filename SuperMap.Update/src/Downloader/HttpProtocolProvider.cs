using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Downloads over HTTP, each segment with its own byte range.
    /// </summary>
    public class HttpProtocolProvider : IProtocolProvider
    {
        private const int MaxConnections = 64;

        public void Initialize(Downloader downloader)
        {
            // Under Mono a blocking HTTP read waits on a pool thread, so each segment needs one at once.
            int workerThreads, completionPortThreads;
            ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
            ThreadPool.SetMinThreads(Math.Max(workerThreads, MaxConnections), completionPortThreads);
        }

        public Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(rl.URL);
            // Each segment holds its own connection to the same server.
            request.ServicePoint.ConnectionLimit = Math.Max(request.ServicePoint.ConnectionLimit, MaxConnections);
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
