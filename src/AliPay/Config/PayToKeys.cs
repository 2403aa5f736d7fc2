namespace SpaceBuilder.Pay.AliPay.Config
{
    /// <summary>
    /// Url中的Key
    /// </summary>
    public class PayToKeys
    {
        /// <summary>
        /// 服务名称
        /// </summary>
        public const string Service = "service";

        /// <summary>
        /// 合作者ID
        /// </summary>
        public const string Partner = "partner";

        /// <summary>
        /// 交易异步返回地址
        /// </summary>
        public const string Notify_url = "notify_url";
        /// <summary>
        /// 交易返回地址
        /// </summary>
        public const string Return_url = "return_url";

        /// <summary>
        /// These values are the literal parameter names placed in gateway urls. Renaming a constant
        /// changes nothing on the wire, but changing its value changes the parameter that is sent
        /// or read.
        /// </summary>
        public const string Agent = "agent";

        /// <summary>
        /// The leading underscore is part of the parameter name.
        /// </summary>
        public const string Input_charset = "_input_charset";

        /// <summary>
        /// 交易主题
        /// </summary>
        public const string Subject = "subject";

        /// <summary>
        /// 交易内容
        /// </summary>
        public const string Body = "body";

        /// <summary>
        /// 唯一商户订单号
        /// </summary>
        public const string Out_trade_no = "out_trade_no";

        /// <summary>
        /// 交易货款
        /// </summary>
        public const string Price = "price";

        /// <summary>
        /// 交易数量
        /// </summary>
        public const string Quantity = "quantity";

        /// <summary>
        /// Also a parameter name; it is read or written exactly as spelled.
        /// </summary>
        public const string Show_url = "show_url";

        /// <summary>
        /// 卖家的支付宝账户
        /// </summary>
        public const string Seller_email = "seller_email";

        /// <summary>
        /// <remarks>存储用户在支付宝登录后产生的支付宝用户的ID信息。用户ID是一串纯数字，对用户具有唯一性。</remarks>
        /// <remarks>卖家ID</remarks>
        /// <remarks>seller_email 和 seller_id无需同时存在</remarks>
        /// </summary>
        public const string Seller_id = "seller_id";

        /// <summary>
        /// <remarks>买家的支付宝账户</remarks>
        /// <remarks>buyer_email 和 buyer_id无需同时存在</remarks> 
        /// </summary>
        public const string Buyer_email = "buyer_email";

        /// <summary>
        /// As with buyer_email, only one of buyer_email and buyer_id needs to be present.
        /// </summary>
        public const string Buyer_id = "buyer_id";

        /// <summary>
        /// Parameter name for the buyer's message, used exactly as spelled.
        /// </summary>
        public const string Buyer_msg = "buyer_msg";
    }
}
