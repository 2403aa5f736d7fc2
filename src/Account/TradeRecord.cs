/*
 * Holds one trade in memory: buyer and seller with their pay accounts, the related item, unit
 * price and quantity, status, payment type and a pay log. Most properties are plain field
 * accessors. TradeSum and the three *Name properties are computed on each read from the stored
 * values, giving the amount and Chinese display labels. OrderNumber is produced lazily: the first
 * read that finds it empty builds one from the current local time and a counter shared by every
 * instance, so a record gets its number only when something asks for it.
 */
using System;
using TunyNet.Utils;
using SpaceBuilder.Components;

namespace SpaceBuilder.Pay.Account
{
    /// <summary>
    /// 交易记录类
    /// </summary>
    public class TradeRecord
    {
        #region 默认构造函数
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public TradeRecord()
        {
        }
        /// <summary>
        /// 默认构造函数
        /// </summary>
        /// <param name="userID"></param>
        public TradeRecord(int userID)
        {
            // Only the user ID is set here. Every other field keeps its initializer: Number starts
            // at 1, strings are empty, enums hold their zero value and CreateDate is
            // DateTime.MinValue until assigned.
            this.userID = userID;
        }
        #endregion

        #region 属性
        private string orderNumber = String.Empty;
        /// <summary>
        /// 交易号
        /// </summary>
        public string OrderNumber
        {
            get
            {
                // A number assigned through the setter is returned as is. Assigning an empty value
                // means the next read generates a fresh number in its place.
                if (ValueHelper.IsNullOrEmpty(orderNumber))
                    GenerateOrderNumber();
                return orderNumber;
            }
            set
            {
                orderNumber = value;
            }
        }

        private int userID = 0;
        /// <summary>
        /// 交易用户UserID
        /// </summary>
        public int UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        private int sellerUserID = 0;
        /// <summary>
        /// 卖方用户ID
        /// </summary>
        public int SellerUserID
        {
            get { return sellerUserID; }
            set { sellerUserID = value; }
        }

        private string seller = String.Empty;
        /// <summary>
        /// 卖方显示名称
        /// </summary>
        public string Seller
        {
            get { return seller; }
            set { seller = value; }
        }

        private string sellerPayAccount = String.Empty;
        /// <summary>
        /// 卖方支付账户
        /// </summary>
        public string SellerPayAccount
        {
            get { return sellerPayAccount; }
            set { sellerPayAccount = value; }
        }

        private int buyerUserID = 0;
        /// <summary>
        /// 买方用户ID
        /// </summary>
        public int BuyerUserID
        {
            get { return buyerUserID; }
            set { buyerUserID = value; }
        }

        private string buyer = String.Empty;
        /// <summary>
        /// 买方显示名称
        /// </summary>
        public string Buyer
        {
            get { return buyer; }
            set { buyer = value; }
        }

        private string buyerPayAccount = String.Empty;
        /// <summary>
        /// 买方支付账户
        /// </summary>
        public string BuyerPayAccount
        {
            get { return buyerPayAccount; }
            set { buyerPayAccount = value; }
        }

        private TradeType tradeType;
        /// <summary>
        /// 交易类型
        /// </summary>
        public TradeType TradeType
        {
            get { return tradeType; }
            set { tradeType = value; }
        }

        private int relativeItemID = 0;
        /// <summary>
        /// 相关项目ID
        /// </summary>
        public int RelativeItemID
        {
            get { return relativeItemID; }
            set { relativeItemID = value; }
        }

        private string subject = String.Empty;
        /// <summary>
        /// 交易主题
        /// </summary>
        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        private string body = String.Empty;
        /// <summary>
        /// 交易内容
        /// </summary>
        public string Body
        {
            get { return body; }
            set { body = value; }
        }

        private decimal price;
        /// <summary>
        /// 交易单价
        /// </summary>
        public decimal Price
        {
            get { return price; }
            set { price = value; }
        }

        /// <summary>
        /// Defaults to 1, so a record with only Price set reports a TradeSum equal to that price.
        /// </summary>
        private int number = 1;
        /// <summary>
        /// 交易数量
        /// </summary>
        public int Number
        {
            get { return number; }
            set { number = value; }
        }

        private string tradeDescription = String.Empty;
        /// <summary>
        /// 交易描述
        /// </summary>
        public string TradeDescription
        {
            get { return tradeDescription; }
            set { tradeDescription = value; }
        }

        private TradeStatus tradeStatus;
        /// <summary>
        /// 交易状态
        /// </summary>
        public TradeStatus TradeStatus
        {
            get { return tradeStatus; }
            set { tradeStatus = value; }
        }

        private PayType payType;
        /// <summary>
        /// 支付类型
        /// </summary>
        public PayType PayType
        {
            get { return payType; }
            set { payType = value; }
        }
        /// <summary>
        /// TradeRecordDataProvider fills this only for single-record reads; rows read for lists
        /// leave it empty.
        /// </summary>
        private string payLog = String.Empty;
        /// <summary>
        /// 交易日志
        /// </summary>
        public string PayLog
        {
            get { return payLog; }
            set { payLog = value; }
        }

        private DateTime createDate;
        /// <summary>
        /// 交易开始时间
        /// </summary>
        public DateTime CreateDate
        {
            get { return createDate; }
            set { createDate = value; }
        }

        /// <summary>
        /// 交易金额（=Number*Price）
        /// </summary>
        public decimal TradeSum
        {
            get
            {
                // Computed on each read, not stored. Price 12.50 with Number 3 gives 37.50, and
                // decimal arithmetic keeps the cents exact.
                return Price * Number;
            }
        }
        /// <summary>
        /// 交易类型名称
        /// </summary>
        public string TradeTypeName
        {
            get
            {
                // Values without a case here give an empty string. TradeStatusName and PayTypeName
                // below follow the same pattern.
                switch (TradeType)
                {
                    case TradeType.Deposit:
                        return "账户充值";
                    case TradeType.DepositForReward:
                        return "悬赏支出";
                    case TradeType.DrawMoney:
                        return "账户提现";
                    case TradeType.InputForReward:
                        return "中赏收入";
                    case TradeType.OutputForReward:
                        return "悬赏支出";
                    default:
                        return string.Empty;
                }
            }
        }
        /// <summary>
        /// 交易状态名称
        /// </summary>
        public string TradeStatusName
        {
            get
            {
                switch (TradeStatus)
                {
                    case TradeStatus.WaitBuyerPay:
                        return "等待买家付款";
                    case TradeStatus.WaitSellerSendGoods:
                        return "等待卖家发货";
                    case TradeStatus.WaitBueryConfirmGoods:
                        return "等待买家确认收货";
                    case TradeStatus.TradeFinished:
                        return "交易成功";
                    case TradeStatus.TradeCanceled:
                        return "交易取消";
                    case TradeStatus.TradeAborted:
                        return "交易失败";
                    default:
                        return string.Empty;
                }
            }
        }
        /// <summary>
        /// 支付类型名称
        /// </summary>
        public string PayTypeName
        {
            get
            {
                switch (PayType)
                {
                    case PayType.AliPay:
                        return "支付宝";
                    case PayType.PayPal:
                        return "贝宝";
                    case PayType.PayInSite:
                        return "站内交易";
                    default:
                        return string.Empty;
                }
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// Shared by all TradeRecord instances and advanced only through Interlocked.Increment, so
        /// concurrent calls each get a distinct counter value.
        /// </summary>
        private static int orderSequence = 0;
        /// <summary>
        /// 生成交易单号
        /// </summary>
        private void GenerateOrderNumber()
        {
            // The timestamp part is 16 digits, running from year down to hundredths of a second
            // (the ff specifier). The suffix is the new counter value modulo 100, padded to two
            // digits: a counter of 7 gives 07 and 105 gives 05. Records made in the same hundredth
            // of a second differ only in that suffix, which repeats every 100 increments.
            orderNumber = DateTime.Now.ToString("yyyyMMddHHmmssff") + (System.Threading.Interlocked.Increment(ref orderSequence) % 100).ToString("00");
        }
        #endregion
    }
}
