/*
 * Converts loosely typed values, such as scalar query results, to int, decimal, string or bool;
 * null and DBNull become "" first, and text that does not parse becomes 0 or false.
 */
using System;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换：空值与无法转换的值取默认值
    /// </summary>
    public static class ConvertService
    {
        public static int ConvertToInt(object value)
        {
            // Truncates toward zero: "3.9" gives 3 and "-3.9" gives -3; a value outside the int
            // range throws OverflowException.
            return (int)ConvertToDecimal(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            decimal result;
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            // decimal.TryParse uses the current culture, so the accepted decimal separator depends
            // on the thread's culture.
            return decimal.TryParse(ConvertToString(value), out result) ? result : 0;
        }

        public static string ConvertToString(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }

        /// <summary>
        /// True for true, "TRUE"/"true" and non-zero numbers such as "1".
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            bool result;
            string text = ConvertToString(value).Trim();
            return bool.TryParse(text, out result) ? result : ConvertToDecimal(text) != 0;
        }
    }
}
