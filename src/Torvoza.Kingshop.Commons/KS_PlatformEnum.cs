/*
 * Fixed values keep casts to and from the stored platform id stable.
 */
namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 电商平台（KS2_RetailOrder.PlatformID）
    /// </summary>
    public enum KS_PlatformEnum
    {
        erp管家 = 44,
        云商城 = 45,
        AKC = 46
    }
}
