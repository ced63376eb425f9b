using System;
using System.Drawing;
using System.Xml.Serialization;

namespace SuperMap.Update
{
    /// <summary>
    /// 检查产品更新的信息
    /// </summary>
    [Serializable]
    public class ProductUpdate
    {

        /// <summary>
        /// Backing field shared by CheckInterval and TimeSinceLastEventTicks, so setting either
        /// property changes the other.
        /// </summary>
        private TimeSpan m_checkInterval = new TimeSpan();

        public ProductUpdate()
        {
            // 更新检查时间间隔

            this.CheckInterval = new TimeSpan(4, 0, 0);
        }

        /// <summary>
        /// 产品类型
        /// </summary>
        public ProductType ProductType { get; set; }

        /// <summary>
        /// 更新工具路径
        /// </summary>
        public string UpdateToolName { get; set; }

        /// <summary>
        /// 检查更新设置的时间间隔
        /// </summary>
        [XmlIgnore]
        public TimeSpan CheckInterval
        {
            get { return m_checkInterval; }
            set { m_checkInterval = value; }
        }

        /// <summary>
        /// 更新间隔持续时间
        /// </summary>
        public long TimeSinceLastEventTicks
        {
            get { return m_checkInterval.Ticks; }
            // CheckInterval is XmlIgnore, so the interval is saved and restored through this tick
            // count. For example, 144000000000 loads back as 4 hours.
            set { m_checkInterval = new TimeSpan(value); }
        }

        /// <summary>
        /// 最近一次检查更新时间
        /// </summary>
        public DateTime LastCheckDate { get; set; }

        /// <summary>
        /// 是否有新的版本
        /// </summary>
        public bool NewUpdate { get; set; }

        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurrentVer { get; set; }

        /// <summary>
        /// 更新版本
        /// </summary>
        public string UpdateVer { get; set; }

        /// <summary>
        /// 产品图标
        /// </summary>
        [XmlIgnore]
        public Bitmap ProductIcon { get; set; }

        /// <summary>
        /// 更新说明
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 产品下载地址
        /// </summary>
        public string ProductURL { get; set; }
    }
}
