/*
 * Prepares an update run. It identifies the product installed beside the updater, asks the update
 * server whether a newer version exists, and builds the list of packages to download. FindProduct
 * must run first, because it fills the product and the query parameters that CheckUpdate sends and
 * reads. CheckUpdate saves its result to Global.ContinuePrepareXmlFile, and Recover reads it back
 * to resume an interrupted run without asking the server again. Both paths finish by pointing
 * ZipTool at its download URL and its local path.
 */
using SuperMap.Update.WebRequester;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SuperMap.Update
{
    /// <summary>
    /// 更新准备：识别当前目录中的产品，向服务器检查更新，得到更新包列表并准备压缩工具
    /// </summary>
    public class UpdatePreparer
    {
        /// <summary>
        /// 描述产品的文件（与更新程序同目录），存在时优先于产品识别
        /// </summary>
        private static readonly string PRODUCT_XML = "product.xml";

        private Product m_product;
        private ProductUpdate m_productUpdate;
        /// <summary>
        /// Starts out empty, so UpdateItemInfos is never null, even before a check or after one
        /// that fails.
        /// </summary>
        private UpdateItemInfo[] m_updateItemInfos = new UpdateItemInfo[0];
        /// <summary>
        /// Query parameters for checkUpdate. They are filled either by Product.FromXML or from the
        /// detected product, and later calls overwrite the same keys.
        /// </summary>
        private Dictionary<string, string> m_productParameter = new Dictionary<string, string>();

        /// <summary>
        /// 当前产品，未识别时为 null
        /// </summary>
        public Product Product
        {
            get { return m_product; }
        }

        /// <summary>
        /// 检查结果，未能连接服务器时为 null
        /// </summary>
        public ProductUpdate ProductUpdate
        {
            get { return m_productUpdate; }
        }

        /// <summary>
        /// 更新包列表
        /// </summary>
        public UpdateItemInfo[] UpdateItemInfos
        {
            get { return m_updateItemInfos; }
        }

        /// <summary>
        /// 获取当前操作系统
        /// </summary>
        public static OSType GetCurrentOS()
        {
            // Both the NT and the 9x Windows families map to Windows, and Unix maps to Linux;
            // every other platform value gives Unknown.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                    return OSType.Windows;
                case PlatformID.Unix:
                    return OSType.Linux;
            }
            return OSType.Unknown;
        }

        /// <summary>
        /// 识别更新程序所在目录中的产品
        /// </summary>
        public Product FindProduct()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            // product.xml takes precedence over detection, and FromXML fills the parameters
            // itself.
            m_product = Product.FromXML(Path.Combine(path, PRODUCT_XML), m_productParameter);
            if (m_product == null)
            {
                // Detection from the folder contents runs only when product.xml is missing or
                // gives no product.
                m_product = Product.Juge(path);
                if (m_product != null)
                {
                    m_productParameter["product"] = m_product.ProductType.ToString();
                    m_productParameter["version"] = m_product.Version;
                    m_productParameter["platform"] = m_product.Platform.ToString();
                    m_productParameter["language"] = m_product.Language.ToString();
                }
            }
            return m_product;
        }

        /// <summary>
        /// 向服务器检查当前产品是否有新版本
        /// </summary>
        /// <returns>有新版本返回 true</returns>
        public bool CheckUpdate()
        {
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> pair in m_productParameter)
            {
                pairs.Add(pair.Key + "=" + Uri.EscapeDataString(pair.Value));
            }
            string answer = HttpRequest.Request("checkUpdate", string.Join("&", pairs.ToArray()));
            // A null answer means the request threw. CheckUpdate then reports no update, and
            // ProductUpdate and UpdateItemInfos keep their earlier values.
            if (answer == null)
            {
                return false;
            }
            XmlDocument doc = new XmlDocument();
            // A reply that is not well-formed XML throws here; nothing in this method catches it.
            doc.LoadXml(answer);
            XmlElement update = doc.DocumentElement;

            m_productUpdate = new ProductUpdate();
            // Requires FindProduct to have found a product; with m_product null, this line throws.
            m_productUpdate.ProductType = m_product.ProductType;
            m_productUpdate.CurrentVer = m_product.Version;
            m_productUpdate.UpdateVer = update.GetAttribute("version");
            m_productUpdate.Description = update.GetAttribute("description");
            m_productUpdate.UpdateToolName = update.GetAttribute("ziptool");
            m_productUpdate.ProductURL = Global.UpdateServer;
            m_productUpdate.LastCheckDate = DateTime.Now;
            m_productUpdate.NewUpdate = Product.NeedToUpate(m_product.Version, m_productUpdate.UpdateVer);

            List<UpdateItemInfo> infos = new List<UpdateItemInfo>();
            if (m_productUpdate.NewUpdate)
            {
                // Package items are read only when an update is due; otherwise the list stays
                // empty.
                foreach (XmlElement node in update.SelectNodes("item"))
                {
                    UpdateItemInfo info = new UpdateItemInfo();
                    info.Url = node.GetAttribute("url");
                    info.Text = node.GetAttribute("text");
                    // A missing or non-numeric size attribute makes long.Parse throw.
                    info.Size = long.Parse(node.GetAttribute("size"));
                    infos.Add(info);
                }
                // The zip tool is fetched only when there is a package to unzip.
                PrepareZipTool();
            }
            m_updateItemInfos = infos.ToArray();

            // The result is saved even when no update is due, replacing the result of any earlier
            // check.
            using (StreamWriter writer = new StreamWriter(Global.ContinuePrepareXmlFile))
            {
                new XmlSerializer(typeof(ProductUpdate)).Serialize(writer, m_productUpdate);
            }
            return m_productUpdate.NewUpdate;
        }

        /// <summary>
        /// 断点续传：重新识别产品，读回上次的检查结果
        /// </summary>
        public void Recover()
        {
            // Runs detection again to refill m_product and the parameters. The saved file must
            // exist, or the StreamReader throws.
            FindProduct();
            using (StreamReader reader = new StreamReader(Global.ContinuePrepareXmlFile))
            {
                m_productUpdate = (ProductUpdate)new XmlSerializer(typeof(ProductUpdate)).Deserialize(reader);
            }
            // Unlike CheckUpdate, this always prepares the zip tool, because a resumed run is
            // already installing.
            PrepareZipTool();
        }

        /// <summary>
        /// 压缩工具保存在更新程序旁，尚未下载时开始下载
        /// </summary>
        private void PrepareZipTool()
        {
            ZipTool.Url_ZipTool = m_productUpdate.UpdateToolName;
            // The local file name is the unescaped last part of the URL, without the query, for
            // example "a%20b.zip?x=1" gives "a b.zip". The tool is downloaded only when that file
            // is missing.
            ZipTool.FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Global.GetWebFileName(ZipTool.Url_ZipTool));
            if (!File.Exists(ZipTool.FilePath))
            {
                ZipTool.Download();
            }
        }
    }
}
