/*
 * Splits a remote file into byte ranges for a segmented download. It lowers the requested segment
 * count until each range reaches Setting.MinSegmentSize.
 */
using System.Collections.Generic;

namespace SuperMap.Update.Downloader
{
    public class MinSizeSegmentCalculator : ISegmentCalculator
    {
        public CalculatedSegment[] GetSegments(int segmentCount, RemoteFileInfo remoteFileInfo)
        {
            long minValue = Setting.MinSegmentSize;

            long segmentSize = remoteFileInfo.FileSize/segmentCount;

            // Example: with FileSize 1000, 4 segments and a minimum of 300, each segment would be
            // 250, which is too small, so 3 segments of 333 are used. A count of 1 ends the loop
            // however small the file is.
            while (segmentCount > 1 && segmentSize < minValue)
            {
                segmentCount--;

                segmentSize = remoteFileInfo.FileSize/segmentCount;
            }

            long position = 0;

            List<CalculatedSegment> list = new List<CalculatedSegment>();

            for (int i = 0; i < segmentCount; ++i)
            {
                // The last range ends at FileSize and takes the remainder of the integer division,
                // so 1000 over 3 gives 0–333, 333–666 and 666–1000.
                if (segmentCount - 1 == i)
                {
                    list.Add(new CalculatedSegment(position, remoteFileInfo.FileSize));
                }
                else
                {
                    list.Add(new CalculatedSegment(position, position + segmentSize));
                }

                position = list[list.Count - 1].EndPosition;
            }

            return list.ToArray();
        }
    }
}
