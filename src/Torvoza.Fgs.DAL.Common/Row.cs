using System;
using System.Data;

namespace Torvoza.Fgs.DAL.Common
{
    /// <summary>
    /// 数据行操作
    /// </summary>
    public static class Row
    {
        /// <summary>
        /// Copies the named columns from source to target, converted to the target's column types.
        /// </summary>
        public static void CopyTo(DataRow source, DataRow target, string[] columns)
        {
            foreach (string column in columns)
            {
                object value = source[column];
                target[column] = value is DBNull ? value : Convert.ChangeType(value, target.Table.Columns[column].DataType);
            }
        }
    }
}
