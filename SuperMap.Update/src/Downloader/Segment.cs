using System;
using System.Xml.Serialization;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Represents one part of the file that a thread downloads. The positions are saved with the
    /// download list so that the segment goes on where it stood.
    /// </summary>
    [Serializable]
    public class Segment
    {
        private long m_rateBytes;
        private DateTime m_rateStart;
        private SegmentState m_state;

        /// <summary>
        /// The position where the segment started at first.
        /// </summary>
        public long InitialStartPosition { get; set; }

        /// <summary>
        /// The current position: the next byte to download.
        /// </summary>
        public long StartPosition { get; set; }

        /// <summary>
        /// The position after the last byte of the segment; 0 or less when the file size is unknown.
        /// </summary>
        public long EndPosition { get; set; }

        public SegmentState State
        {
            get { return m_state; }
            set
            {
                // The rate is measured from the moment the data starts to come.
                if (value == SegmentState.Downloading)
                {
                    m_rateBytes = 0;
                    m_rateStart = DateTime.Now;
                }
                m_state = value;
            }
        }

        /// <summary>
        /// The bytes moved so far.
        /// </summary>
        public long Transfered
        {
            get { return StartPosition - InitialStartPosition; }
        }

        /// <summary>
        /// The rate in bytes per second over the last second.
        /// </summary>
        [XmlIgnore]
        public double Rate { get; set; }

        [XmlIgnore]
        public ResourceLocation CurrentURL { get; set; }

        [XmlIgnore]
        public Exception LastError { get; set; }

        /// <summary>
        /// Moves the current position after bytes were written, and updates the rate.
        /// </summary>
        public void IncreaseStartPosition(int size)
        {
            StartPosition += size;
            m_rateBytes += size;
            double seconds = (DateTime.Now - m_rateStart).TotalSeconds;
            if (seconds >= 1)
            {
                Rate = m_rateBytes / seconds;
                m_rateBytes = 0;
                m_rateStart = DateTime.Now;
            }
        }
    }
}
