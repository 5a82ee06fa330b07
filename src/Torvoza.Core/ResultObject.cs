/*
 * Carries a status code, a message and one value of any type.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 返回结果：单个值
    /// </summary>
    public class ResultObject
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }
    }
}
