/*
 * Keeps a ledger of money trades and the user balances tied to them. TradeRecords sits over a
 * TradeRecordDataProvider: it writes records and moves amounts in UserStatisticss when a record is
 * created, has its status changed or is deleted. It caches single records under
 * TradeRecord:{orderNumber} and query results under TradeQuery.CacheKey, each for
 * WebCache.MinuteFactor × 5. Every write clears the list caches for the record's UserID and for
 * -1. Status changes and deletes also drop the single-record entry. ResolvePayUrl turns an AliPay
 * record into a signed payment URL through PayToUrl, and the enums define trade types, statuses
 * and their filter groups.
 */
using System;
using System.Web;
using System.Collections.Generic;
using TunyNet.Data.Utils;
using SpaceBuilder.Components;
using SpaceBuilder.Configuration;
using SpaceBuilder.Pay;
using SpaceBuilder.Pay.Providers;
using SpaceBuilder.Pay.AliPay;
using SpaceBuilder.Pay.AliPay.Config;

namespace SpaceBuilder.Pay.Account
{
    #region PayType
    /// <summary>
    /// All (-1) is the no-filter value TradeQuery starts with; the SQL provider adds no PayType
    /// condition for it.
    /// </summary>
    public enum PayType
    {
        /// <summary>
        /// 全部
        /// </summary>
        All = -1,
        /// <summary>
        /// Alipay支付
        /// </summary>
        AliPay = 1,
        /// <summary>
        /// Paypal支付
        /// </summary>
        PayPal = 2,
        /// <summary>
        /// 站内支付
        /// </summary>
        PayInSite = 11,
    }
    #endregion

    #region TradeQuery
    /// <summary>
    /// Filter, sort and paging settings for GetTradeRecords; a field left at its default adds no
    /// condition, for example UserID -1 or any enum at All.
    /// </summary>
    public class TradeQuery
    {
        public int UserID = -1;
        public TradeType TradeType = TradeType.All;
        public TradeStatus TradeStatus = TradeStatus.All;
        public PayType PayType = PayType.All;
        public TradeStatusGroup TradeStatusGroup = TradeStatusGroup.All;
        public TradeTypeGroup TradeTypeGroup = TradeTypeGroup.All;
        public bool IsManager = false;
        public SortTradeRecordsBy SortBy = SortTradeRecordsBy.CreateDate;
        public SortOrder SortOrder = SortOrder.Descending;
        /// <summary>
        /// PageIndex and PageSize go to the paging stored procedure; with IgnorePaging the provider
        /// also puts PageSize into a TOP clause.
        /// </summary>
        public int PageIndex = 0;
        public int PageSize = 20;
        public bool IgnorePaging = false;

        /// <summary>
        /// Every field goes into the key, so two queries share a cached page only when all their
        /// settings match. The key starts with Rewards::UserID:{UserID}, which is the pattern
        /// RemoveTradeRecordsCache passes to drop a user's cached lists, or with -1 the lists built
        /// without a user filter.
        /// </summary>
        public string CacheKey
        {
            get
            {
                string cacheKey = @"Rewards::UserID:{0}-TradeType:{1}-TradeStatus:{2}-PayType:{3}-TradeStatusGroup:{4}-TradeTypeGroup:{5}-IsManager:{6}-SB:{7}-SO:{8}-PI:{9}-PS:{10}-IB:{11}";
                // The first six values are formatted as numbers, so a default query starts
                // "Rewards::UserID:-1-TradeType:-1-TradeStatus:-1". SortBy and SortOrder are
                // formatted by name.
                cacheKey = string.Format(cacheKey, UserID, (int)TradeType, (int)TradeStatus, (int)PayType, (int)TradeStatusGroup, (int)TradeTypeGroup,
                    IsManager, SortBy, SortOrder, PageIndex, PageSize, IgnorePaging);

                return cacheKey;
            }
        }
    }
    #endregion

    #region TradeRecords
    /// <summary>
    /// The class has no fields. Its methods share state only through the database, the balances in
    /// UserStatisticss and the entries in WebCache.
    /// </summary>
    [Serializable]
    public class TradeRecords
    {
        #region Static Method

        #region --交易记录操作--

        /// <summary>
        /// 创建交易记录
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public static void CreateTradeRecord(TradeRecord record)
        {
            // The record is stored before any balance moves, so an insert that throws leaves the
            // balances untouched.
            TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
            dao.CreateDeleteTradeRecord(record, TunyNet.Common.DataProviderAction.Create);

            // Balance effects depend on the type and on the status the record is created with, and
            // each amount is Price × Number, for example 12.5 × 2 = 25. Deposit and
            // DepositForReward change nothing here; SetTradeStatus credits them when they finish.
            switch (record.TradeType)
            {
                case TradeType.Deposit:
                    break;
                case TradeType.DepositForReward:
                    break;
                case TradeType.DrawMoney:
                    // An open withdrawal reserves its amount in the seller's prepay balance, so a
                    // 25 withdrawal created as WaitBuyerPay adds 25. Cancel, finish or delete
                    // later subtract it again.
                    if (record.TradeStatus != TradeStatus.TradeFinished && record.TradeStatus != TradeStatus.TradeAborted
                        && record.TradeStatus != TradeStatus.TradeCanceled)
                        UserStatisticss.ChangePrepayRMBMoney(record.SellerUserID, record.Price * record.Number);
                    break;
                case TradeType.OutputForReward:
                    // A reward payout created as already finished takes the amount from both the
                    // buyer's balance and the buyer's prepay reserve.
                    if (record.TradeStatus == TradeStatus.TradeFinished)
                    {
                        UserStatisticss.ChangeRMBMoney(record.BuyerUserID, -(record.Price * record.Number));
                        UserStatisticss.ChangePrepayRMBMoney(record.BuyerUserID, -(record.Price * record.Number));
                    }
                    break;
                case TradeType.InputForReward:
                    // A finished reward income credits the seller, but only when SellerUserID is
                    // not 0; otherwise no balance changes.
                    if (record.TradeStatus == TradeStatus.TradeFinished && record.SellerUserID != 0)
                        UserStatisticss.ChangeRMBMoney(record.SellerUserID, record.Price * record.Number);
                    break;
            }
            // Both the owner's list caches and the unfiltered (-1) lists are dropped, because the
            // new record can appear in either.
            RemoveTradeRecordsCache(record.UserID);
            RemoveTradeRecordsCache(-1);
        }

        /// <summary>
        /// 更改交易状态
        /// </summary>
        /// <param name="orderNumber"></param>
        /// <param name="tradeStatus"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void SetTradeStatus(string orderNumber, TradeStatus tradeStatus, string appendPayLog)
        {
            // The balance checks compare against the stored status, so the record is read afresh
            // from the database, and the method is synchronized so that two notices for one order
            // cannot both see it unfinished.
            TradeRecord record = GetTradeRecord(orderNumber, true, true);

            // Deposits are credited only on a move into TradeFinished from a stored status other
            // than TradeFinished, so a repeated finish notice for the same order credits once.
            // PayInSite records move no balance in any branch.
            switch (record.TradeType)
            {
                case TradeType.Deposit:
                    if (record.PayType != PayType.PayInSite && record.TradeStatus != TradeStatus.TradeFinished && tradeStatus == TradeStatus.TradeFinished)
                        UserStatisticss.ChangeRMBMoney(record.UserID, record.Price * record.Number);
                    break;
                case TradeType.DepositForReward:
                    // A reward deposit is credited only when it is tied to an item, that is when
                    // RelativeItemID is not 0.
                    if (record.PayType != PayType.PayInSite && record.TradeStatus != TradeStatus.TradeFinished && tradeStatus == TradeStatus.TradeFinished
                        && record.RelativeItemID != 0)
                    {
                        UserStatisticss.ChangeRMBMoney(record.UserID, record.Price * record.Number);
                    }
                    break;
                case TradeType.DrawMoney:
                    if (record.PayType != PayType.PayInSite)
                    {
                        // Cancelling or aborting releases the reserve only while the withdrawal is
                        // still open, so a repeated or late cancel releases nothing.
                        if((tradeStatus == TradeStatus.TradeCanceled || tradeStatus ==  TradeStatus.TradeAborted) && record.TradeStatus != TradeStatus.TradeFinished
                            && record.TradeStatus != TradeStatus.TradeCanceled && record.TradeStatus != TradeStatus.TradeAborted)
                            UserStatisticss.ChangePrepayRMBMoney(record.UserID, -(record.Price * record.Number)); 
                        else if(record.TradeStatus != TradeStatus.TradeFinished && tradeStatus == TradeStatus.TradeFinished)
                        {
                            // Finishing a withdrawal takes the amount from the balance and clears
                            // the same amount from the reserve made at creation. For example, with
                            // 25 reserved, both the balance and the reserve end 25 lower.
                            UserStatisticss.ChangeRMBMoney(record.UserID, -(record.Price * record.Number));
                            UserStatisticss.ChangePrepayRMBMoney(record.UserID, -(record.Price * record.Number));
                        }
                    }
                    break;
            }

            // The new status is assigned only after the balance checks, because those checks read
            // the old stored status.
            record.TradeStatus = tradeStatus;
            // The log is appended to, not replaced. The provider sends it as a parameter sized
            // 3000.
            record.PayLog += appendPayLog;
            TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
            dao.SetTradeStatus(record);

            RemoveTradeRecordsCache(record.UserID);
            RemoveTradeRecordsCache(-1);
            // The single-record entry is removed as well, so the next GetTradeRecord reads the new
            // status from the database.
            TunyNet.Caching.WebCache.Remove(String.Format("TradeRecord:{0}", record.OrderNumber));
        }

        /// <summary>
        /// 删除交易记录
        /// </summary>
        /// <param name="orderNumber"></param>
        public static void DeleteTradeRecord(string orderNumber)
        {
            TradeRecord tradeRecord = TradeRecords.GetTradeRecord(orderNumber);
            // Only trades still waiting for payment are deleted; for any other status the call
            // does nothing and reports nothing.
            if (tradeRecord.TradeStatus == TradeStatus.WaitBuyerPay)
            {
                // A pending withdrawal gives back its reserve, undoing the amount
                // CreateTradeRecord added to the seller's prepay balance.
                if (tradeRecord.TradeType == TradeType.DrawMoney)
                    UserStatisticss.ChangePrepayRMBMoney(tradeRecord.SellerUserID, -(tradeRecord.Price * tradeRecord.Number));

                TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
                dao.CreateDeleteTradeRecord(tradeRecord, TunyNet.Common.DataProviderAction.Delete);
                RemoveTradeRecordsCache(tradeRecord.UserID);
                RemoveTradeRecordsCache(-1);
                TunyNet.Caching.WebCache.Remove(String.Format("TradeRecord:{0}", tradeRecord.OrderNumber));
            }
        }

        /// <summary>
        /// Looks up the order number for an item, trade type and buyer, then loads the record
        /// through the cached GetTradeRecord. Returns null when no order number is found.
        /// </summary>
        public static TradeRecord GetTradeRecordByRelativeItemID(int relativeItemID, TradeType tradeType, int buyerUserID)
        {
            TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
            string orderNumber = dao.GetOrderNumberByRelativeItemID(relativeItemID, tradeType, buyerUserID);
            if (TunyNet.Utils.ValueHelper.IsNullOrEmpty(orderNumber))
                return null;
            else
                return GetTradeRecord(orderNumber);
        }

        /// <summary>
        /// 获得一个充值记录
        /// </summary>
        /// <param name="orderNumber"></param>
        /// <returns></returns>
        public static TradeRecord GetTradeRecord(string orderNumber)
        {
            // Default read: served from the cache when present, otherwise loaded and cached.
            return GetTradeRecord(orderNumber, true, false);
        }

        /// <summary>
        /// With cacheable false, any cached entry is dropped and the database result is returned
        /// without being cached. With flush true, the entry is dropped, then reloaded and cached
        /// again.
        /// </summary>
        public static TradeRecord GetTradeRecord(string orderNumber, bool cacheable, bool flush)
        {
            string cacheKey = String.Format("TradeRecord:{0}", orderNumber);

            if (flush || !cacheable)
                TunyNet.Caching.WebCache.Remove(cacheKey);

            TradeRecord record = TunyNet.Caching.WebCache.Get(cacheKey) as TradeRecord;

            if (record == null)
            {
                TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
                record = dao.GetTradeRecord(orderNumber);

                if (cacheable)
                    TunyNet.Caching.WebCache.Insert(cacheKey, record, TunyNet.Caching.WebCache.MinuteFactor * 5);
            }

            return record;
        }

        /// <summary>
        /// 获得用户充值集合
        /// </summary>
        /// <returns></returns>
        public static PagingDataSet<TradeRecord> GetTradeRecords(TradeQuery query)
        {
            return GetTradeRecords(query, true, false);
        }

        /// <summary>
        /// Same cacheable and flush rules as GetTradeRecord, except that a null result is not
        /// cached and is looked up again on the next call.
        /// </summary>
        public static PagingDataSet<TradeRecord> GetTradeRecords(TradeQuery query, bool cacheable, bool flush)
        {
            string cacheKey = query.CacheKey;

            if (flush || !cacheable)
                TunyNet.Caching.WebCache.Remove(cacheKey);

            PagingDataSet<TradeRecord> records = TunyNet.Caching.WebCache.Get(cacheKey) as PagingDataSet<TradeRecord>;

            if (records == null)
            {
                TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
                records = dao.GetTradeRecords(query);

                if (cacheable && records != null)
                    TunyNet.Caching.WebCache.Insert(cacheKey, records, TunyNet.Caching.WebCache.MinuteFactor * 5);
            }

            return records;
        }

        #endregion

        /// <summary>
        /// 根据支付方式生成不同的支付URL
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public static string ResolvePayUrl(TradeRecord record)
        {
            // Only AliPay records get a URL; any other pay type returns an empty string.
            if (record.PayType == PayType.AliPay)
            {
                // PayToUrl starts with default service, partner, notify URL, charset and seller
                // values. Setting Seller_email here replaces the default seller with the record's
                // pay account.
                PayToUrl resolver = new PayToUrl();
                resolver.SetParameter(PayToKeys.Seller_email, record.SellerPayAccount);
                resolver.SetParameter(PayToKeys.Subject, record.Subject);
                resolver.SetParameter(PayToKeys.Out_trade_no, record.OrderNumber);
                // The price is written with the invariant culture, for example "12.5", whatever the
                // server culture.
                resolver.SetParameter(PayToKeys.Price, record.Price.ToString(System.Globalization.CultureInfo.InvariantCulture));
                resolver.SetParameter(PayToKeys.Body, record.Body);
                resolver.SetParameter(PayToKeys.Quantity, record.Number.ToString());

                // Only deposits and withdrawals add a buyer message; reward trades send none.
                switch (record.TradeType)
                {
                    case TradeType.Deposit:
                        resolver.SetParameter(PayToKeys.Buyer_msg, "请尽快到支付宝进行收货确认，只有确认收货后，您在 " + SiteSettingsManager.GetSiteSettings().SiteName + " 的账户才能充值");
                        break;
                    case TradeType.DepositForReward:
                        resolver.SetParameter(PayToKeys.Buyer_msg, "请尽快到支付宝进行收货确认，只有确认收货后，您的悬赏才能正式发布");
                        break;
                    case TradeType.DrawMoney:
                        resolver.SetParameter(PayToKeys.Buyer_msg, "请尽快到支付宝进行该订单的发货，只有发货后，您的提现金额才能到达您的支付宝账户");
                        break;
                    case TradeType.OutputForReward:
                    case TradeType.InputForReward:
                        break;
                }

                // The sign covers every parameter set above plus the constructor defaults, so any
                // parameter change must happen before this call.
                return resolver.ResolveNormalUrl();
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Stores a notice's order number, action and raw URL in a log table; the SQL provider
        /// writes null arguments as empty strings.
        /// </summary>
        public static void CreateNotifyLog(string orderNumber, string action, string rawUrl)
        {
            TradeRecordDataProvider dao = TradeRecordDataProvider.Instance();
            dao.CreateNotifyLog(orderNumber, action, rawUrl);
        }

        #region Helper Method

        /// <summary>
        /// Clears the list caches matching Rewards::UserID:{userID}. Passing -1 targets the lists
        /// built without a user filter.
        /// </summary>
        private static void RemoveTradeRecordsCache(int userID)
        {
            string cacheKey = String.Format("Rewards::UserID:{0}", userID);
            TunyNet.Caching.WebCache.RemoveByPattern(cacheKey);
        }
        #endregion

        #endregion
    }
    #endregion

    #region TradeStatus
    /// <summary>
    /// The numbers are stored in the database and compared in SQL filters, so renumbering changes
    /// the meaning of stored rows. The open states are 1, 21 and 31, finished is 41, and the closed
    /// states are 51 and 61.
    /// </summary>
    public enum TradeStatus
    {
        /// <summary>
        /// 全部
        /// </summary>
        All = -1,
        /// <summary>
        /// 买家未付款
        /// </summary>
        WaitBuyerPay = 1,
        /// <summary>
        /// 卖家已经发货/已存入支付宝余额，等待卖家发货/等买家确认收货
        /// </summary>
        WaitSellerSendGoods = 21,
        /// <summary>
        /// 卖家已经发货/已存入支付宝余额，等买家确认收货
        /// </summary>
        WaitBueryConfirmGoods = 31,
        /// <summary>
        /// 交易成功，资金到账
        /// </summary>
        TradeFinished = 41,
        /// <summary>
        /// 未付款交易超时关闭，或支付完成后全额退款
        /// </summary>
        TradeCanceled = 51,
        /// <summary>
        /// 中止交易
        /// </summary>
        TradeAborted = 61
    }
    #endregion

    #region TradeStatusGroup
    /// <summary>
    /// The SQL provider expands these groups: Underway to statuses 1, 21 and 31, TradeFinished to
    /// 41, and TradeClosed to 51 and 61.
    /// </summary>
    public enum TradeStatusGroup
    {
        All = -1,
        /// <summary>
        /// 进行中
        /// </summary>
        Underway = 11,
        /// <summary>
        /// 已完成
        /// </summary>
        TradeFinished = 21,
        /// <summary>
        /// 已关闭
        /// </summary>
        TradeClosed = 31,
    }
    #endregion

    #region TradeType
    /// <summary>
    /// TradeTypeGroup filters count Deposit and InputForReward as income, and DrawMoney,
    /// DepositForReward and OutputForReward as spending.
    /// </summary>
    public enum TradeType
    {
        /// <summary>
        /// 全部
        /// </summary>
        All = -1,
        /// <summary>
        /// 充值钱包
        /// </summary>
        Deposit = 1,
        /// <summary>
        /// 充值悬赏金
        /// </summary>
        DepositForReward = 2,
        /// <summary>
        /// 提现
        /// </summary>
        DrawMoney = 6,
        /// <summary>
        /// 悬赏支出
        /// </summary>
        OutputForReward = 11,
        /// <summary>
        /// 悬赏收入
        /// </summary>
        InputForReward = 21
    }
    #endregion

    #region TradeTypeGroup
    public enum TradeTypeGroup
    {
        All = -1,
        /// <summary>
        /// 收入
        /// </summary>
        Input = 11,
        /// <summary>
        /// 支出
        /// </summary>
        Output = 21
    }
    #endregion

    #region SortTradeRecordsBy
    /// <summary>
    /// CreateDate is the one sort key, and the SQL provider also falls back to it for any other
    /// value.
    /// </summary>
    public enum SortTradeRecordsBy
    {
        CreateDate = 1
    }
    #endregion
}
