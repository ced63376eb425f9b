namespace SuperMap.Update.Downloader
{
	/// <summary>
	/// Provides method to calculate the segments for a remote file.
	/// </summary>
	public interface ISegmentCalculator
	{
		/// <summary>
		/// Calculates the segments for a remote file with the given segment count and file properties.
		/// </summary>
		/// <param name="segmentCount">The segment count to calculate.</param>
		/// <param name="remoteFileInfo">The remote file information.</param>
		/// <returns>An array of calculated segments.</returns>
		CalculatedSegment[] GetSegments(int segmentCount, RemoteFileInfo remoteFileInfo);
	}
}
