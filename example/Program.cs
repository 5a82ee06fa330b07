using System;
using System.Data;
using Torvoza.Kingshop.NewDal;

namespace Example
{
    /// <summary>
    /// The library's example: shows an order's picking lists and refund count from the database in
    /// App.config, then ships the picking lists. Usage: Example.exe RetailOrderID
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe RetailOrderID");
                return 2;
            }
            var delivery = new KS2_RetailOrderDelivery();
            DataTable sortings = delivery.SelectSortingDataByID(args[0]).Tables[0];
            Console.WriteLine("Order {0}: {1} picking list(s)", args[0], sortings.Rows.Count);
            foreach (DataRow row in sortings.Rows)
            {
                Console.WriteLine("  {0}  customer {1}  weight {2}", row["SortingID"], row["KSCustomer_ID"], row["GoodsWeight"]);
            }
            Console.WriteLine("Refunded or waiting goods lines: {0}", delivery.GetRefundInfo(args[0]));
            Console.WriteLine("Shipping: {0}", delivery.AddDelivery(sortings.DataSet, "admin"));
            return 0;
        }
    }
}
