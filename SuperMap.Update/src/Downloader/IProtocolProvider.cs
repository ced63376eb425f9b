using System.IO;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Provides services for downloading from a certain protocol.
    /// </summary>
    public interface IProtocolProvider
    {
        /// <summary>
        /// Performs the initialization of this protocol provider object.
        /// </summary>
        void Initialize(Downloader downloader);

        /// <summary>
        /// Create a stream to read the resource with the given locataion. 
        /// </summary>
        /// <param name="rl">The resource location of the remoate resource.</param>
        /// <param name="initialPosition">The inital position to read.</param>
        /// <param name="endPosition">The end position to read.</param>
        /// <returns>A read-only stream that represents the remote resource.</returns>
        Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition);

        /// <summary>
        /// Gets the remote file information. This method may perform I/O operation to the internet.
        /// </summary>
        /// <param name="rl">The ResourceLocation of the file.</param>
        /// <param name="stream">Returns a stream that to read remaining data once. If no remaining data in the stream, returns null.</param>
        /// <returns>A RemoteFileInfo that represents the properties of the file.</returns>
        RemoteFileInfo GetFileInfo(ResourceLocation rl, out Stream stream);
    }
}
