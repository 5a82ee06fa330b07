/*
 * Holds one query parameter as a name, a DbType and a value, with no behaviour.
 */
using System.Data;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 查询参数：名称（不带 @）、类型、值
    /// </summary>
    public class FindParameter
    {
        public string Name { get; set; }

        public DbType DbType { get; set; }

        public object Value { get; set; }
    }
}
