/*
 * A plug-in implements this one method and gets the caller's Database, connection and transaction,
 * so its writes join the caller's transaction.
 */
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Kingshop.Dal.Interface
{
    /// <summary>
    /// 插件接口：发货时计算并保存分摊费用
    /// </summary>
    public interface IKS2_RetailOrderDelivery_CalcAndSaveSharing
    {
        void CalcAndSaveSharing(string Operator, Database db, DbConnection conn, DbTransaction trans, List<int> SuccTaskID, string TbDeliveryTable);
    }
}
