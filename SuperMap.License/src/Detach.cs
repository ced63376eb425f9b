/*
 * Queries keys and license managers and moves licenses between hosts, using static
 * Aladdin.HASP.Hasp calls with Toolkit.VendorCode and Toolkit's scope and format strings.
 * GetHostID returns the local manager's identifying XML, including its host fingerprint.
 * DetachLicense passes a host id as the transfer recipient and outputs h2r, while CancelDetach
 * produces r2h for a key named by id. GetKeyInfo turns the GetInfo XML into KeyInfo,
 * LicenseProductInfo and LicenseFeatureInfo objects, adding detach and seat counts from one
 * Toolkit.AdminGet call per product. UpdateInfo applies an update buffer, and the class keeps no
 * state of its own.
 */
using System;
using System.Xml;

namespace SuperMap.License
{
    /// <summary>
    /// SuperMap.License API 脱管功能类，提供脱管与取消脱管的功能
    /// </summary>
    public class Detach
    {
        /// <summary>
        /// There are no fields to initialise; every method works only through its parameters and
        /// Toolkit.
        /// </summary>
        public Detach()
        {
        }
       
        /// <summary>获取主机标识
        /// 注意：请先连接非脱管状态的加密锁
        /// </summary>
        /// <param name="info">输出所返回的主机标识</param>
        /// <returns>加密锁调用的状态码</returns>
        public  Aladdin.HASP.HaspStatus  GetHostID(out string info)
        {
            string format = string.Empty;           
            // The format asks the local manager for its id and time attributes and its hostname,
            // version and host_fingerprint elements, returned under a location root.
            format = "<haspformat root=\"location\">" +
                     "    <license_manager>" +
                     "        <attribute name=\"id\" />" +
                     "        <attribute name=\"time\" />" +
                     "        <element name=\"hostname\" />" +
                     "        <element name=\"version\" />" +
                     "        <element name=\"host_fingerprint\" />" +
                     "     </license_manager>" +
                     "</haspformat>";
            // info starts as null and GetInfo fills it through ref. The status is returned
            // unchanged.
            info = null;
            Aladdin.HASP.HaspStatus result = Aladdin.HASP.Hasp.GetInfo(Toolkit.Scope_LocalOnly, format, Toolkit.VendorCode, ref info);
            return result;
        }

        /// <summary>脱管加密锁
        /// 注意：请先连接一个可脱管的加密锁
        /// </summary>
        /// <param name="second">脱管时间,单位（秒）</param>
        /// <param name="productID">脱管产品ID</param>
        /// <param name="hostID">主机标识</param>
        /// <param name="h2r">加密锁上生成的响应输出</param>
        public  Aladdin.HASP.HaspStatus  DetachLicense(int second, string productID, string hostID, out string h2r)
        {
            // The duration is the second count inserted as text. For second = 86400 and productID
            // "10", the action is <detach><duration>86400</duration></detach> and the scope is
            // <haspscope><product id="10" /></haspscope>.
            string config = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><detach><duration>" + second + "</duration></detach>";
            string scope = "<haspscope><product id=\"" + productID + "\" /></haspscope>";
            
            h2r = null;
            // hostID is passed as the recipient argument of Transfer. The generated h2r comes back
            // through the out parameter alongside the status.
            Aladdin.HASP.HaspStatus result = Aladdin.HASP.Hasp.Transfer(config, scope, Toolkit.VendorCode, hostID, ref h2r);
            return result;
        }

        /// <summary>取消脱管加密锁
        /// 注意：请先连接要取消脱管的加密锁
        /// </summary>
        /// <param name="KeyID">脱管锁ID</param>
        /// <param name="r2h">加密锁上返回给返回的响应</param>
        public  Aladdin.HASP.HaspStatus  CancelDetach(string KeyID, out string r2h)
        {
            r2h = null;
            // The cancel action names the key by KeyID inside the action XML, so the scope is
            // empty and no recipient is given.
            string config = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><cancel><hasp id=\"" + KeyID + "\" /></cancel>";
            string scope = "<haspscope/>";
            Aladdin.HASP.HaspStatus result = Aladdin.HASP.Hasp.Transfer(config, scope, Toolkit.VendorCode, string.Empty, ref r2h);
            return result;
        }

        /// <summary>获取加密锁授权信息
        /// </summary>
        /// <param name="keyInfo">加密锁授权信息</param>
        /// <param name="KeyID">加密锁ID，为空时查询本地全部加密锁</param>
        public  Aladdin.HASP.HaspStatus  GetKeyInfo(out KeyInfo[] keyInfo, string KeyID)
        {
            string info = string.Empty;
            keyInfo = null;
            Aladdin.HASP.HaspStatus result = Aladdin.HASP.HaspStatus.StatusOk;
            // A null or empty KeyID queries every key visible to the local manager. Otherwise
            // Scope_KeyID is formatted with the id to limit the reply to that key.
            if (string.IsNullOrEmpty(KeyID))
            {
                result = Aladdin.HASP.Hasp.GetInfo(Toolkit.Scope_LocalOnly, Toolkit.GetHaspInfo, Toolkit.VendorCode, ref info);
            }
            else
            {
                result = Aladdin.HASP.Hasp.GetInfo(string.Format(Toolkit.Scope_KeyID,KeyID), Toolkit.GetHaspInfo, Toolkit.VendorCode, ref info); 
            }         


            // keyInfo stays null unless GetInfo returns StatusOk. The returned status reflects
            // only this GetInfo call, not the per-product admin queries below.
            if (result == Aladdin.HASP.HaspStatus.StatusOk)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Setting XmlResolver to null stops the reply from resolving external resources
                // while it is loaded.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(info);
                XmlElement rootElement = xmlDoc.DocumentElement;
                XmlNodeList haspNodeList = rootElement.SelectNodes("hasp");
                XmlNode haspNode = null;
                XmlNodeList productNodeList = null;
                XmlNodeList featureNodeList = null;


                // One KeyInfo is created per hasp element, in document order; a reply with no hasp
                // elements gives an empty array.
                keyInfo = new KeyInfo[haspNodeList.Count];
                for (int i = 0; i < haspNodeList.Count; i++)
                {
                    haspNode = haspNodeList.Item(i);
                    keyInfo[i] = new KeyInfo();
                    keyInfo[i].KeyID = haspNode.Attributes["id"].Value;
                    // Convert.ToBoolean accepts only "true" or "false" text, ignoring case. Any
                    // other value throws FormatException out of this method.
                    keyInfo[i].Attached = Convert.ToBoolean(haspNode.Attributes["attached"].Value);
                    
                    productNodeList = haspNode.SelectNodes("product");
                    if (productNodeList != null)
                    {
                        keyInfo[i].ProductInfo = new LicenseProductInfo[productNodeList.Count];
                        for (int j = 0; j < productNodeList.Count; j++)
                        {
                            XmlNode productNode = productNodeList.Item(j);
                            keyInfo[i].ProductInfo[j] = new LicenseProductInfo();
                            // The id and name are read by position, so this depends on the product
                            // element listing id before name, which is the order GetHaspInfo
                            // requests.
                            keyInfo[i].ProductInfo[j].ProductID = Convert.ToInt32(productNode.ChildNodes[0].InnerText);
                            keyInfo[i].ProductInfo[j].ProductName = productNode.ChildNodes[1].InnerText;

                            // Each product gets its own admin query, scoped to this key and
                            // product. For key "123" and product 10, the scope is <haspscope><hasp
                            // id="123" /><product id="10" /></haspscope>.
                            string scope = "<haspscope><hasp id=\"{0}\" /><product id=\"{1}\" /></haspscope>";
                            string info2 = string.Empty;
                            SafeNet.Sentinel.AdminStatus detachStatus = Toolkit.AdminGet(string.Format(scope, keyInfo[i].KeyID, keyInfo[i].ProductInfo[j].ProductID),
                                                                                         Toolkit.GetAllDetachInfo,
                                                                                         ref info2);
                            // If this query fails, the product keeps its defaults (Detachable
                            // false, seat counts 0) and no error is reported.
                            if (detachStatus == SafeNet.Sentinel.AdminStatus.StatusOk)
                            {
                                XmlDocument xmlDoc2 = new XmlDocument();
                                xmlDoc2.XmlResolver = null;
                                XmlNode detachNode = null;
                                xmlDoc2.LoadXml(info2);
                                XmlElement rootElement2 = xmlDoc2.DocumentElement;
                                XmlNodeList productNodeList2 = rootElement2.SelectNodes("product");
                                // Only the first product element in the admin reply is read.
                                if (productNodeList2.Count > 0)
                                {
                                    detachNode = productNodeList2.Item(0).SelectSingleNode("detachable");
                                    string value = detachNode.InnerText;
                                    // Any text other than "0", including an empty string, counts
                                    // as detachable.
                                    keyInfo[i].ProductInfo[j].Detachable = (value == "0" ? false : true);
                                    detachNode = productNodeList2.Item(0).SelectSingleNode("maxseats");
                                    value = detachNode.InnerText;
                                    // The three seat counts are read only when maxseats has text;
                                    // otherwise all three stay 0.
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        keyInfo[i].ProductInfo[j].MaxSeats = Convert.ToInt32(value);
                                        detachNode = productNodeList2.Item(0).SelectSingleNode("seatsfree");
                                        value = detachNode.InnerText;
                                        keyInfo[i].ProductInfo[j].SeatsFree = Convert.ToInt32(value);
                                        detachNode = productNodeList2.Item(0).SelectSingleNode("detachedcount");
                                        value = detachNode.InnerText;
                                        keyInfo[i].ProductInfo[j].DetachedCount = Convert.ToInt32(value);
                                    }
                                }
                            }                            

                            // Features come from the GetInfo product node, not from the admin
                            // reply.
                            featureNodeList = productNode.SelectNodes("feature");
                            if (featureNodeList != null)
                            {
                                keyInfo[i].ProductInfo[j].FeatureInfo = new LicenseFeatureInfo[featureNodeList.Count];
                                for (int k = 0; k < featureNodeList.Count; k++)
                                {
                                    XmlNode featureNode = featureNodeList.Item(k);
                                    XmlNode lic_ExpNode = null;
                                    string expDate = string.Empty;
                                    keyInfo[i].ProductInfo[j].FeatureInfo[k] = new LicenseFeatureInfo();
                                    keyInfo[i].ProductInfo[j].FeatureInfo[k].FeatureID = Convert.ToInt32(featureNode.Attributes["id"].Value);
                                    keyInfo[i].ProductInfo[j].FeatureInfo[k].FeatureName = featureNode.Attributes["name"].Value;
                                    keyInfo[i].ProductInfo[j].FeatureInfo[k].Expired = Convert.ToBoolean(featureNode.Attributes["expired"].Value);
                                    // exp_date is read from the feature's license element. A
                                    // missing node, non-numeric text or a value of 0 leaves
                                    // ExpDate at DateTime.MinValue.
                                    lic_ExpNode = featureNode.SelectSingleNode("license/exp_date");
                                    if (lic_ExpNode != null)
                                    {                        
                                        expDate = lic_ExpNode.InnerText;
                                        ulong exp;
                                        if (UInt64.TryParse(expDate, out exp))
                                        {
                                            if (exp != 0)
                                            {
                                                
                                                // exp counts seconds from 1970-01-01, and eight
                                                // hours are then added. For example, exp = 86400
                                                // gives 1970-01-02 08:00, and the DateTime kind
                                                // stays Unspecified.
                                                DateTime nowEXP = Toolkit.Hasp_Start_Time.AddSeconds(exp);
                                                nowEXP = nowEXP.AddHours(8);
                                                keyInfo[i].ProductInfo[j].FeatureInfo[k].ExpDate = nowEXP;
                                            }
                                        }
                                    }
                                }
                            }                           
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>更新加密锁信息
        /// </summary>
        public Aladdin.HASP.HaspStatus UpdateInfo(string buffer)
        {
            string message = null;
            // Hasp.Update applies the buffer, and only its status is passed back to the caller.
            Aladdin.HASP.HaspStatus result = Aladdin.HASP.Hasp.Update(buffer, ref message);
            return result;
        }
    }
}
