using SuperMap.Update.Downloader;
using System;
using System.Xml.Serialization;

namespace SuperMap.Update
{
    /// <summary>
    /// 描述更新中的每个更新文件
    /// </summary>
    [Serializable]
    public class UpdateItem
    {
        public UpdateItem()
        {
            // Every new item starts in the Wait state, including items created by the XML
            // deserializer, which calls this constructor before it applies any saved State.
            State = UpdateState.Wait;//默认是等待
        }

        /// <summary>
        /// 文件地址
        /// </summary>
        public string Url { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 最终下载到的文件
        /// </summary>
        public string DownloadFile { get; set; }
        /// <summary>
        /// 下载的文件大小
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// 当前状态  方便断点
        /// </summary>
        public UpdateState State { get; set; }

        /// <summary>
        /// The live downloader is runtime-only and is never written to XML.
        /// </summary>
        [XmlIgnore]
        public SuperMap.Update.Downloader.Downloader Downloader { get; set; }
    }
}
