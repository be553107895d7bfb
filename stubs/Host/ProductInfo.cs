// Stand-in for the stock client's ProductInfo: the product's OEM settings,
// read from the running program's App.config appSettings under keys named as the properties.
using System.Configuration;

namespace BRITEZA.DBY.Entity
{
    /// <summary>
    /// 产品信息（宿主程序的替身）
    /// </summary>
    public class ProductInfo
    {
        private static ProductInfo oem;

        /// <summary>
        /// 获得OEM设置
        /// </summary>
        public static ProductInfo GetOEM()
        {
            if (oem == null)
            {
                oem = new ProductInfo();
                oem.InstantMessageUrl = ConfigurationManager.AppSettings["InstantMessageUrl"];
                oem.InstantmessageAdUrl = ConfigurationManager.AppSettings["InstantmessageAdUrl"];
            }
            return oem;
        }

        /// <summary>
        /// 即时消息的下载地址
        /// </summary>
        public string InstantMessageUrl { get; set; }

        /// <summary>
        /// 即时消息窗体的广告地址
        /// </summary>
        public string InstantmessageAdUrl { get; set; }
    }
}
