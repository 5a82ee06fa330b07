/*
 * Wraps a caught exception, reusing its message, keeping it as InnerException and adding the SQL
 * text that failed.
 */
using System;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据层异常，带出错的 SQL
    /// </summary>
    public class SqlMsgException : Exception
    {
        public SqlMsgException(Exception innerException, string sql)
            : base(innerException.Message, innerException)
        {
            Sql = sql;
        }

        public string Sql { get; private set; }
    }
}
