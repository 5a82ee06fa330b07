namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 商品标签：单据类型与标签状态
    /// </summary>
    public class GoodsLabel
    {
        /// <summary>
        /// 在库
        /// </summary>
        public const int LabelStatus_Stock = 1;
        /// <summary>
        /// 在途
        /// </summary>
        public const int LabelStatus_ForWay = 2;
        /// <summary>
        /// 已出货
        /// </summary>
        public const int LabelStatus_Sell = 3;
        /// <summary>
        /// 已零售
        /// </summary>
        public const int LabelStatus_Retail = 4;

        /// <summary>
        /// 标签关联单据类型（GoodsLabelBill.AccBillType）
        /// </summary>
        public enum GoodsLabelBill
        {
            配货单,
            出货单,
            渠道确认,
            渠道收货,
            核销单
        }

        /// <summary>
        /// The AccBillType text of the bill type.
        /// </summary>
        public static string GetGoodsLabelBillName(GoodsLabelBill bill)
        {
            return bill.ToString();
        }
    }
}
