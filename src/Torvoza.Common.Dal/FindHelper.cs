using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 组合查询：由条件表（ID、Data）生成 WHERE 条件和参数
    /// </summary>
    public class FindHelper
    {
        private readonly DataTable conditions;
        private readonly StringBuilder conditionSql = new StringBuilder();
        private readonly List<FindParameter> parameters = new List<FindParameter>();

        public FindHelper(DataSet dsFindCondition)
        {
            conditions = dsFindCondition.Tables[0];
        }

        public IEnumerable<FindParameter> Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// A condition that contains the value: expression LIKE '%'+@id+'%'.
        /// </summary>
        public void AddCondition(string id, string expression, DbType dbType)
        {
            AddCondition(id, expression, dbType, "LIKE");
        }

        /// <summary>
        /// A condition "AND expression op @id", used only when the condition table has a row with
        /// that ID and a value; the value is converted to dbType.
        /// </summary>
        public void AddCondition(string id, string expression, DbType dbType, string op)
        {
            DataRow row = conditions.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToString(r["ID"]) == id);
            string data = row == null ? "" : Convert.ToString(row["Data"]).Trim();
            if (data.Length == 0)
            {
                return;
            }
            conditionSql.AppendFormat(op == "LIKE" ? " AND {0} LIKE '%'+@{1}+'%'" : " AND {0} {2} @{1}", expression, id, op);
            object value = data;
            if (dbType == DbType.DateTime || dbType == DbType.Date)
            {
                value = DateTime.Parse(data);
            }
            else if (dbType == DbType.Int16 || dbType == DbType.Int32)
            {
                value = Convert.ToInt32(data);
            }
            parameters.Add(new FindParameter { Name = id, DbType = dbType, Value = value });
        }

        public string GetConditionSQL()
        {
            return conditionSql.ToString();
        }
    }
}
