/*
 * Small shared types: the two provider actions, a paged result carrying one page of rows beside
 * the total match count, and a null-or-empty string test.
 */
using System.Collections.Generic;

namespace TunyNet.Common
{
    public enum DataProviderAction
    {
        Create = 0,
        Delete = 1
    }
}

namespace TunyNet.Data.Utils
{
    /// <summary>
    /// 一页数据及符合条件的总记录数
    /// </summary>
    public class PagingDataSet<T>
    {
        /// <summary>
        /// The list is created once and has no setter, so callers fill it in place. TotalRecords is
        /// set apart from Records.Count.
        /// </summary>
        private List<T> records = new List<T>();
        public List<T> Records
        {
            get { return records; }
        }

        private int totalRecords = 0;
        public int TotalRecords
        {
            get { return totalRecords; }
            set { totalRecords = value; }
        }
    }
}

namespace TunyNet.Utils
{
    public static class ValueHelper
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
