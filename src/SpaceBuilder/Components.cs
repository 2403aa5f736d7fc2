/*
 * Holds the shared enums and exception, and two readers of the loaded configuration.
 * ApplicationUrls subclasses build addresses from named patterns in the urls section, and
 * SiteSettingsManager builds a SiteSettings from the siteSettings element. Both go through
 * GlobalConfig.GetConfig, so the configuration file must load before either works.
 */
using System;
using System.Xml;
using TunyNet.Configuration;

namespace SpaceBuilder.Components
{
    public enum UserType
    {
        Person = 1,
        Company = 2
    }

    public enum SortOrder
    {
        Ascending = 0,
        Descending = 1
    }

    public enum SBExceptionType
    {
        Configuration = 1
    }

    public class SBException : Exception
    {
        public SBException(SBExceptionType exceptionType, string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 站点地址的基类：按名称取配置文件 urls 节中的地址模式并填入参数
    /// </summary>
    public abstract class ApplicationUrls
    {
        /// <summary>
        /// 按配置 Provider 的类型创建实例
        /// </summary>
        public static ApplicationUrls CreateInstance(Provider provider)
        {
            // A provider whose type is not an ApplicationUrls gives null through the as cast
            // rather than an exception.
            return DataProviders.Invoke(provider) as ApplicationUrls;
        }

        protected string FormatUrl(string name, params object[] args)
        {
            XmlElement url = (XmlElement)GlobalConfig.GetConfig().Document.SelectSingleNode(
                String.Format("/configuration/urls/add[@name='{0}']", name));
            // The pattern is a String.Format template: a pattern "{0}/pay/{1}" with arguments
            // "site" and 5 gives "site/pay/5". A name with no matching add element leaves url
            // null, and this line throws NullReferenceException.
            return String.Format(url.GetAttribute("pattern"), args);
        }
    }
}

namespace SpaceBuilder.Configuration
{
    public class SiteSettings
    {
        private string siteName = String.Empty;
        public string SiteName
        {
            get { return siteName; }
            set { siteName = value; }
        }
    }

    public static class SiteSettingsManager
    {
        /// <summary>
        /// 站点设置，读自配置文件 siteSettings 节
        /// </summary>
        public static SiteSettings GetSiteSettings()
        {
            SiteSettings settings = new SiteSettings();
            // A fresh SiteSettings is built on every call. A missing siteName attribute gives an
            // empty string, and a missing siteSettings element gives a NullReferenceException.
            settings.SiteName = ((XmlElement)GlobalConfig.GetConfig().Document.SelectSingleNode("/configuration/siteSettings")).GetAttribute("siteName");
            return settings;
        }
    }
}
