/*
 * Loads Pay.config from the application's base directory on the first GetConfig call and returns
 * the same instance afterwards. It keeps the XML document plus one Provider per providers/add
 * element, keyed by its name attribute. DataProviders then builds objects from a Provider's type
 * attribute by reflection.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace TunyNet.Configuration
{
    /// <summary>
    /// 站点配置，读自站点根目录（或程序目录）下的 Pay.config，只读一次
    /// </summary>
    public class GlobalConfig
    {
        public const string FileName = "Pay.config";
        private static GlobalConfig config = null;

        private Hashtable providers = new Hashtable();
        /// <summary>
        /// 按名称索引的 Provider
        /// </summary>
        public Hashtable Providers
        {
            get { return providers; }
        }

        private XmlDocument document = new XmlDocument();
        /// <summary>
        /// 配置文件内容
        /// </summary>
        public XmlDocument Document
        {
            get { return document; }
        }

        public static GlobalConfig GetConfig()
        {
            // There is no lock, so two threads arriving first may both load the file. Because
            // config is assigned only after loading finishes, no caller sees a half-filled
            // instance. If loading throws, config stays null and the next call tries again.
            if (config == null)
            {
                GlobalConfig loaded = new GlobalConfig();
                loaded.document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName));
                foreach (XmlElement node in loaded.document.SelectNodes("/configuration/providers/add"))
                    loaded.providers[node.GetAttribute("name")] = new Provider(node);
                config = loaded;
            }
            return config;
        }
    }

    /// <summary>
    /// 配置中的一个 Provider 节点
    /// </summary>
    public class Provider
    {
        private NameValueCollection attributes = new NameValueCollection();

        public Provider(XmlElement node)
        {
            foreach (XmlAttribute attribute in node.Attributes)
                attributes[attribute.Name] = attribute.Value;
        }

        public string Name
        {
            get { return attributes["name"]; }
        }

        public string Type
        {
            get { return attributes["type"]; }
        }

        public NameValueCollection Attributes
        {
            get { return attributes; }
        }
    }

    /// <summary>
    /// 按配置通过反射创建 Provider 的实例
    /// </summary>
    public static class DataProviders
    {
        /// <summary>
        /// 用无参构造函数（可为私有）创建实例
        /// </summary>
        public static object Invoke(Provider dataProvider)
        {
            // GetType with true throws when the type name cannot be resolved; the second true lets
            // a non-public parameterless constructor be used.
            return Activator.CreateInstance(System.Type.GetType(dataProvider.Type, true), true);
        }

        /// <summary>
        /// 用 (databaseOwner, connectionString) 构造函数创建实例
        /// </summary>
        public static object CreateInstance(Provider dataProvider)
        {
            // Passes databaseOwner then connectionString, so the type needs a constructor taking
            // two strings in that order.
            return Activator.CreateInstance(System.Type.GetType(dataProvider.Type, true),
                dataProvider.Attributes["databaseOwner"], dataProvider.Attributes["connectionString"]);
        }
    }
}
