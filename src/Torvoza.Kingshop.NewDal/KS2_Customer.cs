using System.Data.Common;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 电商商家
    /// </summary>
    public class KS2_Customer
    {
        /// <summary>
        /// Creates on conn a temp table (Customer_ID) of the customers the user may see
        /// (UserCustomerRight; '全部' means all) and returns its name.
        /// </summary>
        public string GetRightCustomer(string userNo, DbConnection conn)
        {
            return KS2_Commons.CreateRightTable(conn, "Customer_ID", "UserCustomerRight", userNo);
        }
    }
}
