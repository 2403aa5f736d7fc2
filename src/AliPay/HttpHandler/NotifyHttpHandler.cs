/*
 * Handles the payment gateway's asynchronous notification posts and checks each one two ways. The
 * posted notify_id is sent back to the gateway's query address over HTTP, and the posted fields
 * are signed again with the shared key and compared with the posted sign. Only when the query
 * answers "true" and the signatures match does trade_status move the local trade record, via
 * TradeRecords.SetTradeStatus, to awaiting buyer confirmation or to finished. A log line naming
 * the request URL goes with the status change, and the response body is then exactly success or
 * fail.
 */
using System;
using System.Net;
using System.Web;
using SpaceBuilder.Pay.AliPay.Config;
using SpaceBuilder.Pay.Account;

namespace SpaceBuilder.Pay.AliPay.HttpHandler
{
    public class NotifyHttpHandler : IHttpHandler
    {
        private string orderNumber = String.Empty;
        /// <summary>
        /// 交易号
        /// </summary>
        public string OrderNumber
        {
            get { return this.orderNumber; }
        }

        private string _rawUrl;
        /// <summary>
        /// 请求的url
        /// </summary>
        public string RawUrl
        {
            get { return _rawUrl; }
            set { _rawUrl = value; }
        }

        /// <summary>
        /// Returning false makes ASP.NET build a new handler for each request, which the
        /// per-request fields orderNumber and _rawUrl rely on.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            _rawUrl = context.Request.RawUrl;
            string queryUrl = AliPayConfig.NotifyQueryUrlPrefix + "&partner=" + AliPayConfig.Partner + "&notify_id=" + HttpUtility.UrlEncode(context.Request.Form["notify_id"]);
            string responseTxt = Get_Http(queryUrl, 60000);

            string[] sortedKeys = AliPayTool.SortArray(context.Request.Form.AllKeys);

            // Builds the string to sign from keys in the order AliPayTool.SortArray returns,
            // skipping empty values and the two sign fields. If SortArray yields a, b, c for
            // posted a=1, b= and c=3, the result is a=1&c=3.
            string prestr = "";
            for (int i = 0; i < sortedKeys.Length; i++)
            {
                if (context.Request.Form[sortedKeys[i]] != "" && sortedKeys[i] != "sign" && sortedKeys[i] != "sign_type")
                {
                    if (prestr != "")// 拼接时，&字符只放在两项之间
                        prestr = prestr + "&";
                    prestr = prestr + sortedKeys[i] + "=" + context.Request.Form[sortedKeys[i]];
                }
            }

            // The key is appended without a separator before hashing. The hash text must match the
            // posted sign exactly, because == on strings is an ordinal comparison.
            string mysign = AliPayTool.GetMD5(prestr + AliPayConfig.ValidCode, AliPayConfig.Encoding);// 验证码也要加入到验证加密串中
            string sign = context.Request.Form["sign"];

            orderNumber = context.Request.Form[PayToKeys.Out_trade_no];// 获取返回的交易号供记录日志之用
            // A failed check, or a trade_status other than the two handled below, writes nothing,
            // so the response carries neither word.
            if (mysign == sign && responseTxt == "true")
            {
                string trade_status = context.Request.Form["trade_status"];

                if (trade_status.Equals("WAIT_SELLER_SEND_GOODS", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (DoSendOff())
                    {
                        context.Response.Clear();
                        context.Response.Write("success");
                    }
                    else
                    {
                        context.Response.Clear();
                        context.Response.Write("fail");
                    }
                }
                else if (trade_status.Equals("WAIT_SYS_PAY_SELLER", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (DoCheckOut())
                    {
                        context.Response.Clear();
                        context.Response.Write("success");
                    }
                    else
                    {
                        context.Response.Clear();
                        context.Response.Write("fail");
                    }
                }
            }
        }

        private bool DoSendOff()
        {
            string log = "<br />" + DateTime.Now.ToString() + " 收到来自AliPay的SendOff通知，通知来源为：" + this.RawUrl;
            TradeRecords.SetTradeStatus(this.OrderNumber, TradeStatus.WaitBueryConfirmGoods, log);
            return true;
        }

        private bool DoCheckOut()
        {
            string log = "<br />" + DateTime.Now.ToString() + " 收到来自AliPay的CheckOut通知，通知来源为：" + this.RawUrl;
            TradeRecords.SetTradeStatus(this.OrderNumber, TradeStatus.TradeFinished, log);
            return true;
        }


        private string Get_Http(string queryUrl, int timeout)
        {
            string strResult;
            try
            {
                Uri myUri = new Uri(queryUrl);
                WebRequest myWebRequest = WebRequest.Create(myUri);
                myWebRequest.Timeout = timeout;
                using (WebResponse myWebResponse = myWebRequest.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(myWebResponse.GetResponseStream()))
                    strResult = reader.ReadToEnd();
            }
            catch (Exception exp)
            {
                // Network errors become an error string instead of an exception. Because that
                // string differs from "true", the notification is then treated as unverified.
                strResult = "错误：" + exp.Message;
            }
            return strResult;
        }
    }
}
