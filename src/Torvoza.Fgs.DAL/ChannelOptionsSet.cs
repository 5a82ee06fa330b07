/*
 * Reads one named option value for a warehouse or a customer with a parameterized scalar query
 * through Generic.Scalar, which is given each parameter name followed by its value;
 * ConvertToString turns a null or DBNull result into an empty string.
 */
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 渠道参数：仓库参数、店铺参数
    /// </summary>
    public static class ChannelOptionsSet
    {
        public static string GetWarehouseOptionData(string warehouse_No, string name)
        {
            return ConvertService.ConvertToString(Generic.Scalar("SELECT Data FROM WarehouseOptions WHERE Warehouse_No = @Warehouse_No AND Name = @Name"
                , "Warehouse_No", warehouse_No, "Name", name));
        }

        public static string GetCustomerOptionData(string customer_ID, string name)
        {
            return ConvertService.ConvertToString(Generic.Scalar("SELECT Data FROM CustomerOptions WHERE Customer_ID = @Customer_ID AND Name = @Name"
                , "Customer_ID", customer_ID, "Name", name));
        }
    }
}
