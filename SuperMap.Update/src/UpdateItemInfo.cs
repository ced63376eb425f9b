namespace SuperMap.Update
{
    /// <summary>
    /// 服务器返回的更新包信息
    /// </summary>
    public class UpdateItemInfo
    {
        /// <summary>
        /// 下载地址
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public long Size { get; set; }
    }
}
