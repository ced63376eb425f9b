/*
 * Plain data holders filled by GetKeyInfo: one KeyInfo per key, each holding its products, and
 * each product holding its features.
 */
using System;

namespace SuperMap.License
{
    public class KeyInfo   //Hasp 信息
    {
        public string KeyID { get; set; }     //加密锁ID
        /// <summary>
        /// Set from the attached attribute of the key's element in the GetInfo reply.
        /// </summary>
        public bool Attached { get; set; }    //是否脱管
        public LicenseProductInfo[] ProductInfo { get; set; }   //产品信息
    }

    public class LicenseProductInfo   //产品信息
    {
        public int ProductID { get; set; }                     //产品ID
        public string ProductName { get; set; }                //产品名称
        public LicenseFeatureInfo[] FeatureInfo { get; set; }  //功能模块
        public bool Detachable { get; set; }                   //是否可脱管
        /// <summary>
        /// MaxSeats, SeatsFree and DetachedCount stay 0 when the admin query fails or returns no
        /// maxseats text.
        /// </summary>
        public int MaxSeats { get; set; }                      //总可用授权数
        public int SeatsFree { get; set; }                     //可用授权数
        public int DetachedCount { get; set; }                 //已脱管数
    }

    public class LicenseFeatureInfo   //功能模块信息
    {
        public int FeatureID { get; set; }     //功能模块ID
        public string FeatureName { get; set; }    //功能模块名称
        public bool Expired { get; set; }      //是否已过期
        /// <summary>
        /// Stays DateTime.MinValue when the feature has no non-zero expiry value.
        /// </summary>
        public DateTime ExpDate { get; set; }  //有效期
    }
}
