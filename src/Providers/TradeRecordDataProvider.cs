/*
 * Defines the storage contract for trade records and notification logs; configuration picks the
 * concrete subclass. The static constructor reads the TradeRecordDataProvider entry from
 * GlobalConfig once and keeps the created object for Instance(). Instance(Provider) instead caches
 * one object per provider name in WebCache. PopulateTradeRecordFromIReader is the shared mapping
 * that turns a data reader row into a TradeRecord for subclasses to use.
 */
using System;
using System.Data;

using TunyNet;
using TunyNet.Caching;
using TunyNet.Common;
using TunyNet.Configuration;
using TunyNet.Data;
using TunyNet.Data.Utils;
using SpaceBuilder.Pay.Account;

namespace SpaceBuilder.Pay.Providers
{
    /// <summary>
    /// 交易记录数据提供类
    /// </summary>
    public abstract class TradeRecordDataProvider
    {
        #region 应用程序地址
        /// <summary>
        /// TradeRecordDataProvider 配置节点名称
        /// </summary>
        public static readonly string TradeRecordDataProviderName = "TradeRecordDataProvider";
        #endregion

        #region 构造函数和默认实例
        /// <summary>
        /// 类静态构造函数
        /// </summary>
        static TradeRecordDataProvider()
            {
                // Runs once, before the first use of any static member, so Instance() already
                // finds the configured object. If creation throws here, the type fails to
                // initialize and every later use of it throws TypeInitializationException.
                CreateDefaultTradeRecordDataProvider();
        }
    private static TradeRecordDataProvider _defaultInstance = null;


    /// <summary>
    /// 返回默认实例
    /// </summary>
    /// <returns></returns>
    public static TradeRecordDataProvider Instance()
            {
                // Nothing is created here. If the configured object isn't a
                // TradeRecordDataProvider, the as cast left this null.
                return _defaultInstance;
        }
        /// <summary>
        /// 通过配置Provider得到TradeRecordDataProvider类实例
        /// </summary>
        /// <param name="dataProvider">配置Provider</param>
        /// <returns>返回TradeRecordDataProvider类实例</returns>
        public static TradeRecordDataProvider Instance(Provider dataProvider)
        {
            // The provider's name is the cache key. A miss, or a cached object of another type,
            // creates one through DataProviders.Invoke and stores it with WebCache.Max.
            TradeRecordDataProvider instance = WebCache.Get(dataProvider.Name) as TradeRecordDataProvider;
            if (instance == null)
            {
                instance = DataProviders.Invoke(dataProvider) as TradeRecordDataProvider;
                WebCache.Max(dataProvider.Name, instance);
            }
            return instance; 
        }
        public static void CreateDefaultTradeRecordDataProvider()
        {
            GlobalConfig g_config = GlobalConfig.GetConfig();
            Provider provider = (Provider)g_config.Providers[TradeRecordDataProviderName];

            // Being public, this can be called again to rebuild the default instance from the
            // current configuration.
            _defaultInstance = DataProviders.CreateInstance(provider) as TradeRecordDataProvider;
        }
        
        #endregion

        #region 抽象方法
        /// <summary>
        /// 创建或删除交易记录
        /// </summary>
        /// <param name="record">交易记录</param>
        /// <param name="action">数据操作</param>
        public abstract void CreateDeleteTradeRecord(TradeRecord record, DataProviderAction action);

        /// <summary>
        /// 设置交易状态
        /// </summary>
        /// <param name="record">交易记录</param>
        public abstract void SetTradeStatus(TradeRecord record);

        /// <summary>
        /// 获取交易记录
        /// </summary>
        /// <param name="orderNumber">交易号</param>
        public abstract TradeRecord GetTradeRecord(string orderNumber);

        /// <summary>
        /// 根据相关项目ID获取交易号
        /// </summary>
        /// <param name="relativeItemID">相关项目ID</param>
        /// <param name="tradeType">交易类型</param>
        /// <param name="buyerUserID">买方用户ID</param>
        public abstract string GetOrderNumberByRelativeItemID(int relativeItemID, TradeType tradeType, int buyerUserID);

        /// <summary>
        /// 获取交易记录列表
        /// </summary>
        /// <param name="query">查询条件</param>
        public abstract PagingDataSet<TradeRecord> GetTradeRecords(TradeQuery query);

        /// <summary>
        /// 创建通知日志
        /// </summary>
        /// <param name="orderNumber">交易号</param>
        /// <param name="action">通知动作</param>
        /// <param name="rawUrl">请求的url</param>
        public abstract void CreateNotifyLog(string orderNumber, string action, string rawUrl);
        #endregion


        #region 将Sqlreader中的数据填入field

        /// <summary>
        /// Columns are read by name, so each one used here must be in the result set. A DBNull in a
        /// string column becomes an empty string through Convert.ToString, but a DBNull in a
        /// numeric or date column makes Convert throw InvalidCastException.
        /// </summary>
        public static TradeRecord PopulateTradeRecordFromIReader(IDataReader dr, bool isList)
        {
            TradeRecord fillItem = new TradeRecord();
            // Assigned through the property setter. If ValueHelper.IsNullOrEmpty treats the stored
            // value as empty, the first read of OrderNumber generates a new number instead.
            fillItem.OrderNumber = Convert.ToString(dr["OrderNumber"]);
            fillItem.UserID = Convert.ToInt32(dr["UserID"]);
            fillItem.SellerUserID = Convert.ToInt32(dr["SellerUserID"]);
            fillItem.Seller = Convert.ToString(dr["Seller"]);
            fillItem.SellerPayAccount = Convert.ToString(dr["SellerPayAccount"]);
            fillItem.BuyerUserID = Convert.ToInt32(dr["BuyerUserID"]);
            fillItem.Buyer = Convert.ToString(dr["Buyer"]);
            fillItem.BuyerPayAccount = Convert.ToString(dr["BuyerPayAccount"]);
            // Enum columns are converted to Int16 and then cast, so a stored 2 becomes the
            // TradeType with value 2. A value outside Int16 range throws OverflowException.
            fillItem.TradeType = (SpaceBuilder.Pay.Account.TradeType)Convert.ToInt16(dr["TradeType"]);
            fillItem.RelativeItemID = Convert.ToInt32(dr["RelativeItemID"]);
            fillItem.Subject = Convert.ToString(dr["Subject"]);
            fillItem.Body = Convert.ToString(dr["Body"]);
            fillItem.Price = Convert.ToDecimal(dr["Price"]);
            fillItem.Number = Convert.ToInt32(dr["Number"]);
            fillItem.TradeDescription = Convert.ToString(dr["TradeDescription"]);
            fillItem.TradeStatus = (SpaceBuilder.Pay.Account.TradeStatus)Convert.ToInt16(dr["TradeStatus"]);
            fillItem.PayType = (SpaceBuilder.Pay.Account.PayType)Convert.ToInt16(dr["PayType"]);
            // List queries pass true and don't need to select PayLog, which then stays empty;
            // single-record reads must include it.
            if (!isList)
                fillItem.PayLog = Convert.ToString(dr["PayLog"]);
            fillItem.CreateDate = Convert.ToDateTime(dr["CreateDate"]);
            return fillItem;
        }
        #endregion
    }
}
