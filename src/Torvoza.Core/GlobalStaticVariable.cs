/*
 * Holds the process-wide LogIdentity, which stays kingshop until a program assigns another value.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 全局变量，由运行程序设置
    /// </summary>
    public static class GlobalStaticVariable
    {
        public static LogIdentityEnums LogIdentity = LogIdentityEnums.kingshop;
    }
}
