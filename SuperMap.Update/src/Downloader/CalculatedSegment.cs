/*
 * Holds a pair of long positions marking where a segment starts and ends. Both positions are fixed
 * by the constructor and are only read afterwards, through the getters. Being a serializable
 * struct, it is copied by value whenever it is assigned or passed.
 */
using System;

namespace SuperMap.Update.Downloader
{
  /// <summary>
  /// Represents segment information.
  /// </summary>
  [Serializable]
  public struct CalculatedSegment
  {
    private long startPosition;
    /// <summary>
    /// Gets the start position.
    /// </summary>
    public long StartPosition
    {
      get
      {
        return this.startPosition;
      }
    }

    private long endPosition;
    /// <summary>
    /// Gets the end position.
    /// </summary>
    public long EndPosition
    {
      get
      {
        return this.endPosition;
      }
    }

    /// <summary>
    /// Initializes an instance of <see cref="CalculatedSegment"/> struct.
    /// </summary>
    /// <param name="startPos">The start position.</param>
    /// <param name="endPos">The end position.</param>
    public CalculatedSegment(long startPos, long endPos)
    {
      this.endPosition = endPos;
      this.startPosition = startPos;
    }
  }
}
