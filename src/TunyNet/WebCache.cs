/*
 * Wraps HttpRuntime.Cache as static helpers. Timed entries expire at an absolute time, Max entries
 * never expire and are not evicted, and RemoveByPattern drops every key a regular expression
 * matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;

namespace TunyNet.Caching
{
    /// <summary>
    /// 站点缓存（基于 HttpRuntime.Cache）
    /// </summary>
    public static class WebCache
    {
        /// <summary>
        /// 一分钟的秒数
        /// </summary>
        public const int MinuteFactor = 60;

        private static readonly Cache cache = HttpRuntime.Cache;

        public static object Get(string key)
        {
            return cache.Get(key);
        }

        public static void Insert(string key, object value, int seconds)
        {
            // Expiry is absolute from now: Insert(key, value, 5 * MinuteFactor) keeps the entry
            // for 300 seconds. Inserting an existing key replaces it.
            cache.Insert(key, value, null, DateTime.Now.AddSeconds(seconds), Cache.NoSlidingExpiration);
        }

        /// <summary>
        /// 不过期地缓存
        /// </summary>
        public static void Max(string key, object value)
        {
            // NotRemovable stops the cache from evicting the entry under memory pressure; only
            // Remove or RemoveByPattern takes it out.
            cache.Insert(key, value, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
        }

        public static void Remove(string key)
        {
            cache.Remove(key);
        }

        /// <summary>
        /// 移除键与正则表达式 pattern 匹配的所有缓存项
        /// </summary>
        public static void RemoveByPattern(string pattern)
        {
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            List<string> keys = new List<string>();
            // Keys are gathered first and removed afterwards, so the cache is not changed while it
            // is enumerated. The match is unanchored and case-insensitive, so "trade" also hits
            // "UserTrades".
            foreach (DictionaryEntry entry in cache)
            {
                if (regex.IsMatch((string)entry.Key))
                    keys.Add((string)entry.Key);
            }
            foreach (string key in keys)
                cache.Remove(key);
        }
    }
}
