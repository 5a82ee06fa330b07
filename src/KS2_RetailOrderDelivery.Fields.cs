/*
 * Holds per-instance state for this partial class: a size limit read from the shared generic
 * helper whenever an instance is constructed, a reusable StringBuilder, and a private delegate
 * type.
 */
using System;
using GENDAL = Torvoza.Fgs.DAL;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Text;
using Torvoza.Fgs.DAL.Common;
using Torvoza.Sms;
using Torvoza.Kingshop.Commons;
using Torvoza.Central;
using PluginManager;
namespace Torvoza.Kingshop.NewDal
{
	/// <summary>
	/// 零售单状态跟踪服务功能处理类
	/// </summary>
	public partial class KS2_RetailOrderDelivery
	{
		#region 变量
		//单个款号记录的最长SIZE
		private int intSizeCount = GENDAL.Generic.GetMaxSizeCount();
		//动态获得属性名称用的StringBuilder
		private StringBuilder sb = new StringBuilder();

		#endregion

		/// <summary>
		/// Nested and private, so only this class can use it; it wraps any method taking an order
		/// ID, a success flag, and request and response text that returns an int.
		/// </summary>
		private delegate int InsertOrderStatusUploadLogDelegate(string eOrderID, bool isSucceed, string request, string response);
	}
}
