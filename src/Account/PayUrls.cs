/*
 * Builds the payment pages' links for personal and company users: each method picks a URL key by
 * UserType and passes it, with the user's domain name, to the inherited FormatUrl. Instance()
 * makes a shared instance on first use. It reads the PayUrlsProvider entry from GlobalConfig and
 * creates the configured subclass, or falls back to a plain PayUrls. Instance(Provider) instead
 * keeps one instance per provider name in WebCache. The link methods are virtual, so a configured
 * subclass can change how any of them is built.
 */
using System;
using TunyNet.Caching;
using TunyNet.Configuration;
using SpaceBuilder.Components;

namespace SpaceBuilder.Pay.Account
{
    /// <summary>
    /// 此类包含所有使用url访问SpaceBuilder.Pay应用程序的方法
    /// </summary>
    public class PayUrls : ApplicationUrls
    {
        #region 应用程序地址
        /// <summary>
        /// PayUrls Url解析节点名称
        /// </summary>
        public static readonly string PayUrlsProviderName = "PayUrlsProvider";

        /// <summary>
        /// Only CreateDefaultCommonProvider assigns this field, and only Instance() calls that
        /// method, so it stays null until the first Instance() call.
        /// </summary>
        private static PayUrls _defaultInstance = null;
        #endregion

        #region 构造函数
        /// <summary>
        /// 私有构造函数
        /// </summary>
        private PayUrls()
        {
        }
        #endregion

        #region 得到PayUrls类实例
        /// <summary>
        /// 得到默认的PayUrls类实例
        /// </summary>
        /// <returns>返回PayUrls类实例</returns>
        public static PayUrls Instance()
        {
            // Creation runs only when the field is null, so later calls reuse the same object and
            // don't see configuration read after that point.
            if (_defaultInstance == null)
                CreateDefaultCommonProvider();
            return _defaultInstance;
        }
        /// <summary>
        /// 通过配置Provider创建PayUrls实例
        /// </summary>
        /// <param name="dataProvider">配置Provider</param>
        /// <returns>返回PayUrls类实例</returns>
        public static PayUrls Instance(Provider dataProvider)
        {
            // The provider's name is the cache key. If the entry is missing or isn't a PayUrls, a
            // new instance is created through DataProviders.Invoke and stored under that name with
            // WebCache.Max.
            PayUrls instance = WebCache.Get(dataProvider.Name) as PayUrls;
            if (instance == null)
            {
                instance = DataProviders.Invoke(dataProvider) as PayUrls;
                WebCache.Max(dataProvider.Name, instance);
            }
            return instance;
        }
        #endregion

        #region 创建PayUrls(数据提供程序)对象
        /// <summary>
        /// 创建PayUrls(数据提供程序)对象
        /// </summary>
        private static void CreateDefaultCommonProvider()
        {
            GlobalConfig g_config = GlobalConfig.GetConfig();
            // A missing PayUrlsProvider entry gives null here, which selects the plain PayUrls
            // below. The CreateInstance result is cast with as, so an object of another type
            // leaves the default instance null.
            Provider provider = (Provider)g_config.Providers[PayUrlsProviderName];

            if (provider != null)
                _defaultInstance = CreateInstance(provider) as PayUrls;
            else
                _defaultInstance = new PayUrls();
        }
        #endregion

        #region 个人主页、工作室、公司主页链接
        /// <summary>
        /// 管理交易记录的地址。根据用户类型，返回相应的路径
        /// </summary>
        /// <param name="userType">用户类型</param>
        /// <param name="userDomainName">用户域名</param>
        /// <param name="tradeTypeGroup">交易类型组</param>
        /// <param name="tradeStatusGroup">交易状态组</param>
        /// <returns></returns>
        public virtual String ManageTradeRecords(UserType userType, String userDomainName, int tradeTypeGroup, int tradeStatusGroup)
        {
            // For example, (Person, "demo", 2, 1) passes "demo", "2" and "1" to FormatUrl under
            // the personal key. The two group numbers are passed as their decimal strings.
            switch (userType)
            {
                case UserType.Person:
                    return FormatUrl("PersonUser_ManageTradeRecords", userDomainName, tradeTypeGroup.ToString(), tradeStatusGroup.ToString());
                case UserType.Company:
                    return FormatUrl("CompanyUser_ManageTradeRecords", userDomainName, tradeTypeGroup.ToString(), tradeStatusGroup.ToString());
                // Any other user type gets an empty string instead of a link, so callers should
                // check for it before rendering. DepositMoney and DrawMoney below follow the same
                // rule.
                default:
                    return String.Empty;
            }
        }
        /// <summary>
        /// 账户充值。根据用户类型，返回相应的路径
        /// </summary>
        /// <param name="userType">用户类型</param>
        /// <param name="userDomainName">用户域名</param>
        /// <returns></returns>
        public virtual String DepositMoney(UserType userType, String userDomainName)
        {
            switch (userType)
            {
                case UserType.Person:
                    return FormatUrl("PersonUser_DepositMoney", userDomainName);
                case UserType.Company:
                    return FormatUrl("CompanyUser_DepositMoney", userDomainName);
                default:
                    return String.Empty;
            }
        }
        /// <summary>
        /// 账户提现。根据用户类型，返回相应的路径
        /// </summary>
        /// <param name="userType">用户类型</param>
        /// <param name="userDomainName">用户域名</param>
        /// <returns></returns>
        public virtual String DrawMoney(UserType userType, String userDomainName)
        {
            switch (userType)
            {
                case UserType.Person:
                    return FormatUrl("PersonUser_DrawMoney", userDomainName);
                case UserType.Company:
                    return FormatUrl("CompanyUser_DrawMoney", userDomainName);
                default:
                    return String.Empty;
            }
        }
        #endregion
    }
}
