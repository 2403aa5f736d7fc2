/*
 * Gathers the fixed settings for the payment gateway: the merchant account, the partner ID and the
 * key appended to signed strings, the charset and MD5 sign type, and the gateway and callback
 * addresses.
 */
using System.Text;

namespace SpaceBuilder.Pay.AliPay.Config
{
    public class AliPayConfig
    {
        public const string Seller = "seller@shop.example";
        public const string Partner = "YOUR_PARTNER_ID";
        public const string ValidCode = "YOUR_VALID_CODE";
        public const string Encoding = "utf-8"; //可选：gb2312、GBK、utf-8
        public const string Sign_type = "MD5";// 加密方式：目前请选择MD5

        public const string Notify_url = "http://pay.shop.example/Pay/AliPayNotify.aspx";

        public const string PayToUrlPrefix = "https://www.alipay.com/cooperate/gateway.do?";
        /// <summary>
        /// 通知验证地址：appSettings 中的 AliPayNotifyQueryUrlPrefix，未设置时为 PayToUrlPrefix
        /// </summary>
        public static string NotifyQueryUrlPrefix
        {
            get
            {
                // Read from appSettings on every access. A missing key sends notification checks
                // to the same prefix used for payments.
                return System.Configuration.ConfigurationManager.AppSettings["AliPayNotifyQueryUrlPrefix"] ?? PayToUrlPrefix;
            }
        }

        public static bool IsResponseTest
        {
            get
            {
                return true;
            }
        }

    }
}
