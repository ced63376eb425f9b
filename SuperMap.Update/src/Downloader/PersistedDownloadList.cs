using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Saves the download list to Global.ContinueDownloadsXmlFile and loads it back, so that the
    /// downloads go on after the updater was closed.
    /// </summary>
    public class PersistedDownloadList
    {
        private readonly DownloadManager m_manager;

        public PersistedDownloadList(DownloadManager manager)
        {
            m_manager = manager;
        }

        /// <summary>
        /// Loads the saved downloads into the list, without starting them.
        /// </summary>
        public void LoadSavedList()
        {
            if (!File.Exists(Global.ContinueDownloadsXmlFile))
            {
                return;
            }
            List<DownloadParameters> list;
            using (StreamReader reader = new StreamReader(Global.ContinueDownloadsXmlFile))
            {
                list = (List<DownloadParameters>)new XmlSerializer(typeof(List<DownloadParameters>)).Deserialize(reader);
            }
            foreach (DownloadParameters item in list)
            {
                m_manager.Add(new Downloader(item.Location, null, item.LocalFile, item.Segments, item.RemoteFileInfo, item.Segments.Count), false);
            }
        }

        /// <summary>
        /// Saves every download in the list with its segments' positions.
        /// </summary>
        public void SaveList()
        {
            List<DownloadParameters> list = new List<DownloadParameters>();
            foreach (Downloader downloader in m_manager.Downloads.ToArray())
            {
                DownloadParameters item = new DownloadParameters();
                item.Location = downloader.ResourceLocation;
                item.LocalFile = downloader.LocalFile;
                item.RemoteFileInfo = downloader.RemoteFileInfo;
                item.Segments = downloader.Segments;
                list.Add(item);
            }
            using (StreamWriter writer = new StreamWriter(Global.ContinueDownloadsXmlFile))
            {
                new XmlSerializer(typeof(List<DownloadParameters>)).Serialize(writer, list);
            }
        }

        /// <summary>
        /// One saved download: its location, local file, size and segments.
        /// </summary>
        public class DownloadParameters
        {
            public ResourceLocation Location { get; set; }
            public string LocalFile { get; set; }
            public RemoteFileInfo RemoteFileInfo { get; set; }
            public List<Segment> Segments { get; set; }
        }
    }
}
