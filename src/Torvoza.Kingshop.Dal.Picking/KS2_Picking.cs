using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.Picking
{
    /// <summary>
    /// 拣货单
    /// </summary>
    public class KS2_Picking
    {
        /// <summary>
        /// After shipping: marks the picking-order lines of the shipped sortings (a temp table with
        /// SortingID, on the caller's open connection) delivered, and finishes (PickingStatus 2)
        /// the picking orders whose lines are all delivered.
        /// </summary>
        public void ChangePickingOrders(string tbSortingID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(@"
UPDATE A SET A.IsDelivery = 1 FROM KS2_PickingSorting A INNER JOIN [" + tbSortingID + @"] B ON A.SortingID = B.SortingID
UPDATE A SET A.PickingStatus = 2 FROM KS2_Picking A
WHERE EXISTS (SELECT 1 FROM KS2_PickingSorting B INNER JOIN [" + tbSortingID + @"] C ON B.SortingID = C.SortingID WHERE B.PickingID = A.PickingID)
AND NOT EXISTS (SELECT 1 FROM KS2_PickingSorting B WHERE B.PickingID = A.PickingID AND ISNULL(B.IsDelivery, 0) = 0)"))
            {
                db.ExecuteNonQuery(cmd);
            }
        }
    }
}
