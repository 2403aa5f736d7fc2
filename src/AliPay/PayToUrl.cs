/*
 * Collects AliPay request parameters in a Hashtable and turns them into a signed payment URL. The
 * constructor seeds service, partner, notify URL, charset and seller values, and callers overwrite
 * or add entries through SetParameter. ResolveNormalUrl sorts the key=value pairs and signs the
 * joined string plus ValidCode with MD5. It then appends the URL-encoded pairs, the sign and
 * sign_type to the gateway prefix.
 */
using System.Collections;
using System.Web;
using TunyNet.Utils;
using SpaceBuilder.Pay.AliPay.Config;

namespace SpaceBuilder.Pay.AliPay
{
    /// <summary>
    /// 支付宝支付交易转换
    /// </summary>
    public class PayToUrl
    {
        /// <summary>
        /// Keys are PayToKeys names; each key is held once, because SetParameter overwrites an
        /// existing entry.
        /// </summary>
        private Hashtable parameters;
        private string validCode = string.Empty;
        public PayToUrl()
        {
            parameters = new Hashtable();
            SetParameter(PayToKeys.Service, "create_digital_goods_trade_p");
            SetParameter(PayToKeys.Partner, "YOUR_ALIPAY_PARTNER_ID");
            SetParameter(PayToKeys.Notify_url, "http://pay.mysite.example/Pay/AliPayNotify.aspx");
            SetParameter(PayToKeys.Input_charset, AliPayConfig.Encoding);
            SetParameter(PayToKeys.Seller_email, "seller@mysite.example");
        }
        /// <summary>
        /// 用于串连成数据的表
        /// </summary>
        public Hashtable Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// 设置参数表的值
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        public void SetParameter(string key, string value)
        {
            if (parameters.ContainsKey(key))
                parameters[key] = value;
            else
                parameters.Add(key, value);
        }

        /// <summary>
        /// 验证码
        /// </summary>
        /// <remarks>
        /// 如果没有设置，则使用默认值，否则使用设置的值
        /// </remarks>
        public string ValidCode
        {
            get
            {
                // Falls back to a built-in key whenever the field is null or empty, so setting it
                // to empty restores the default.
                if (ValueHelper.IsNullOrEmpty(validCode))
                    validCode = "YOUR_ALIPAY_KEY";
                return validCode;
            }
            set { validCode = value; }
        }

        /// <summary>
        /// 返回普通直接支付(快速付款方式)URL地址
        /// </summary>
        public string ResolveNormalUrl()
        {
            string stringForSign = GetStringForSign(false);
            string sign = AliPayTool.GetMD5(stringForSign + ValidCode, AliPayConfig.Encoding);
            // The sign is taken over the plain values; the URL carries them URL-encoded in utf-8,
            // so text containing & or = in a subject or body reaches the gateway unchanged.
            return AliPayConfig.PayToUrlPrefix + GetStringForSign(true) + "&sign=" + sign + "&sign_type=" + AliPayConfig.Sign_type;
        }


        /// <summary>
        /// 返回供签名使用的字符串
        /// </summary>
        private string GetStringForSign(bool urlEncode)
        {
            if (Parameters.Count == 0)
                return string.Empty;
            // Pairs are sorted as whole key=value strings. Because keys differ, the order depends
            // only on the keys, so the plain and the encoded strings list the pairs in the same
            // order.
            string[] ary = new string[Parameters.Count];
            //把键值与值取出来放在字符串数组中
            int i = 0;
            foreach (string key in Parameters.Keys)
            {
                ary[i] = key + "=" + (urlEncode ? HttpUtility.UrlEncode((string)Parameters[key], System.Text.Encoding.UTF8) : (string)Parameters[key]);
                i++;
            }
            string[] newAry = AliPayTool.SortArray(ary);
            string str = string.Empty;
            for (int j = 0; j < newAry.Length; j++)
            {
                // Pairs are joined with & and no trailing separator, for example a=1&b=2.
                if (j == newAry.Length - 1)
                    str += newAry[j];
                else
                    str += newAry[j] + "&";
            }
            //生成的字符串
            return str;
        }
    }
}
