/*
 * Carries a status code, a message and a DataSet; it only holds these values.
 */
using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 返回结果：数据集
    /// </summary>
    public class ResultDataSet
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public DataSet Result { get; set; }
    }
}
