namespace Torvoza.Core
{
    /// <summary>
    /// 运行程序：决定数据层的异常是记录后抛出，还是包成 SqlMsgException 抛出
    /// </summary>
    public enum LogIdentityEnums
    {
        kingshop,
        AppCenter,
        TryCatchThrow
    }
}
