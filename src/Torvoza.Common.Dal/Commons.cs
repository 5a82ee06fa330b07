using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 公共方法：尺码字段、行列转换、存储过程参数
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// 尺码字段数
        /// </summary>
        public static int GetSizeCount()
        {
            return Generic.GetMaxSizeCount();
        }

        /// <summary>
        /// The size columns "prefixS1,prefixS2,…"; with allSizes, or a count of 0, every size
        /// column in use.
        /// </summary>
        public static string GetListSizeString(int sizeCount, string prefix, bool allSizes, bool withBrackets = false)
        {
            int count = allSizes || sizeCount <= 0 ? GetSizeCount() : sizeCount;
            return string.Join(",", Enumerable.Range(1, count).Select(i => withBrackets ? prefix + "[S" + i + "]" : prefix + "S" + i));
        }

        /// <summary>
        /// The sum of every size column, "prefixS1+prefixS2+…".
        /// </summary>
        public static string GetSumSizeString(string prefix)
        {
            return string.Join("+", Enumerable.Range(1, GetSizeCount()).Select(i => prefix + "S" + i));
        }

        /// <summary>
        /// True when the procedure has the parameter.
        /// </summary>
        public static bool ExistProcParam(string procName, string paramName)
        {
            return ConvertService.ConvertToInt(Generic.Scalar("SELECT COUNT(1) FROM INFORMATION_SCHEMA.PARAMETERS P INNER JOIN INFORMATION_SCHEMA.ROUTINES R ON P.SPECIFIC_NAME = R.SPECIFIC_NAME"
                + " WHERE R.ROUTINE_NAME LIKE @Name AND P.PARAMETER_NAME LIKE '%' + @Param", "Name", procName, "Param", paramName)) > 0;
        }

        public static string VerticalTohorizontal(Database db, DbConnection conn, string table, string pivotColumn, Dictionary<string, string> valueColumns)
        {
            return VerticalTohorizontal(db, conn, table, pivotColumn, valueColumns, null, new List<string>());
        }

        /// <summary>
        /// Pivots table into a new temp table (returned): one column prefix + value for each
        /// distinct value of pivotColumn and each (prefix, value column) pair, holding the sum of
        /// that value column, grouped by the other columns except excludeColumns. The source
        /// table stays as it is.
        /// </summary>
        public static string VerticalTohorizontal(Database db, DbConnection conn, string table, string pivotColumn, Dictionary<string, string> valueColumns
            , string newTable, List<string> excludeColumns)
        {
            newTable = newTable ?? DatabaseService.NewTempTableName();
            DataSet ds;
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT * FROM [" + table + "] WHERE 1 = 0 SELECT DISTINCT [" + pivotColumn + "] FROM [" + table + "]"))
            {
                cmd.Connection = conn;
                ds = db.ExecuteDataSet(cmd);
            }
            List<string> skipped = valueColumns.Values.Concat(excludeColumns).Concat(new[] { pivotColumn }).Select(c => c.ToUpper()).ToList();
            string groupColumns = string.Join(",", ds.Tables[0].Columns.Cast<DataColumn>()
                .Where(c => !skipped.Contains(c.ColumnName.ToUpper())).Select(c => "[" + c.ColumnName + "]"));
            StringBuilder sb = new StringBuilder("SELECT " + groupColumns);
            using (DbCommand cmd = db.GetSqlStringCommand(""))
            {
                int i = 0;
                foreach (DataRow row in ds.Tables[1].Rows)
                {
                    foreach (KeyValuePair<string, string> value in valueColumns)
                    {
                        sb.AppendFormat(",SUM(CASE WHEN [{0}] = @P{1} THEN [{2}] END) AS [{3}]", pivotColumn, i, value.Value, value.Key + row[0]);
                    }
                    db.AddInParameter(cmd, "P" + i++, DbType.String, row[0]);
                }
                sb.AppendFormat(" INTO [{0}] FROM [{1}] GROUP BY {2}", newTable, table, groupColumns);
                cmd.CommandText = sb.ToString();
                cmd.Connection = conn;
                cmd.ExecuteNonQueryForLog();
            }
            return newTable;
        }
    }
}
