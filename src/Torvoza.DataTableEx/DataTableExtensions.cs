using System.Data;

namespace Torvoza.DataTableEx
{
    /// <summary>
    /// DataTable 扩展方法
    /// </summary>
    public static class DataTableExtensions
    {
        /// <summary>
        /// The first row that matches the filter, or null.
        /// </summary>
        public static DataRow FirstRow(this DataTable table, string filter)
        {
            DataRow[] rows = table.Select(filter);
            return rows.Length == 0 ? null : rows[0];
        }
    }
}
