/*
 * Finds retail orders for a delivery view and returns two tables: one row per sorting record, and
 * one row per goods line of those sorting records. Find reads condition rows, keyed by ID with the
 * value in Data, from the first table of the condition DataSet. FindHelper turns the simple ones
 * into SQL, while the keyword and per-platform index matches are written by hand with parameters
 * bound to match their placeholders. On one open connection the matches are then narrowed through
 * temp tables: matching order IDs, then sorting records the user may see by warehouse and
 * customer, then per-size goods rows, and finally the two summary queries. The StringBuilder sb is
 * cleared before each batch and is also what gets logged on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.DataTableEx;
using Torvoza.Fgs.DAL;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.RetailOrderProcess;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 零售订单业务类
    /// （2012/08/01）
    /// </summary>
    public partial class KS2_RetailOrderDelivery
    {
        #region 组合查询-分页显示
        /// <summary>
        /// 根据条件查询记录
        /// </summary>
        public DataSet Find(DataSet dsFindCondition, string UserNo, List<string> EorderIds)
        {
            #region 查询数据库
            // Declared once so the same variable can hold each of the several commands built
            // below, one using block at a time.
            DbCommand cmd;

            //创建数据库连接
            Database db = DatabaseService.NewDatabase();
            // Any exception from building or running the SQL goes to the catch at the end, which
            // logs the text then in sb.
            try
            {
                // Every condition is a row in this table, found by its ID column, with the value
                // read from its Data column; a missing row leaves the matching local at its
                // default.
                DataTable findCondition = dsFindCondition.Tables[0];
                DataRow row;

                #region"读取查询组合条件中的淘宝区间个数"
                // An empty or whitespace value in any of these index strings means its OR branch
                // and its parameter are both skipped below.
                string keywordIndex = string.Empty;
                string keywordIndexPDD = string.Empty;
                string keywordIndexVIPMP = string.Empty;
                string KeyWordByPhoneIndexTB = string.Empty;
                string KeyWordByPhoneIndexXD = string.Empty;
                string KeyWordByPhoneIndexKS = string.Empty;
                string KeyWordByPhoneIndexXhs = string.Empty;
                string KeyWordByTextIndexTB = string.Empty;
                string KeyWordByTextIndexXD = string.Empty;
                string KeyWordByTextIndexKS = string.Empty;
                string KeyWordByTextIndexXhs = string.Empty;
                string KeyWordByPhoneIndexPDD = string.Empty;
                string KeyWordByTextIndexPDD = string.Empty;

                // TBCount and JDCount say how many numbered extra rows (KeyWordByPhoneIndexTB1,
                // KeyWordByTextIndexTB1, KeyWordByPhoneIndexJD1 and so on) to look for; 0 or a
                // negative count skips those loops.
                int TBCount = 0;
                if ((row = findCondition.FirstRow("ID='TBCount'")) != null)
                {
                    TBCount = ConvertService.ConvertToInt(row["Data"]);
                }
                int JDCount = 0;
                if ((row = findCondition.FirstRow("ID='JDCount'")) != null)
                {
                    JDCount = ConvertService.ConvertToInt(row["Data"]);
                }
                if ((row = findCondition.FirstRow("ID='KeywordIndex'")) != null)
                {
                    // TrimEnd drops trailing spaces so they don't break the exact matches against
                    // the StringIndex columns.
                    keywordIndex = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByPhoneIndexPDD'")) != null)
                {
                    KeyWordByPhoneIndexPDD = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByTextIndexPDD'")) != null)
                {
                    KeyWordByTextIndexPDD = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordIndexVIPMP'")) != null)
                {
                    keywordIndexVIPMP = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByPhoneIndexTB'")) != null)
                {
                    KeyWordByPhoneIndexTB = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByTextIndexTB'")) != null)
                {
                    KeyWordByTextIndexTB = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByPhoneIndexXD'")) != null)
                {
                    KeyWordByPhoneIndexXD = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByTextIndexXD'")) != null)
                {
                    KeyWordByTextIndexXD = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByPhoneIndexKS'")) != null)
                {
                    KeyWordByPhoneIndexKS = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByTextIndexKS'")) != null)
                {
                    KeyWordByTextIndexKS = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByPhoneIndexXhs'")) != null)
                {
                    KeyWordByPhoneIndexXhs = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                if ((row = findCondition.FirstRow("ID='KeyWordByTextIndexXhs'")) != null)
                {
                    KeyWordByTextIndexXhs = ConvertService.ConvertToString(row["Data"]).TrimEnd();
                }
                #endregion

                // FindHelper reads the same condition DataSet; each AddCondition below ties a
                // condition ID to the SQL expression it filters on.
                FindHelper find = new FindHelper(dsFindCondition);
                #region"构造查询条件及参数"
                find.AddCondition("RetailOrderID", "A.RetailOrderID", DbType.AnsiString);
                // Matches against a database function evaluated per order, not a plain column, so
                // it can't use an index on A.
                find.AddCondition("EOrderID", "DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID)", DbType.AnsiString);
                find.AddCondition("KSCustomer_ID", "B.KSCustomer_ID", DbType.AnsiString);
                // The Begin and End rows together give an inclusive date range; either one can be
                // used alone.
                find.AddCondition("RetailOrderDateBegin", "A.RetailOrderDate", DbType.DateTime, ">=");
                find.AddCondition("RetailOrderDateEnd", "A.RetailOrderDate", DbType.DateTime, "<=");

                find.AddCondition("OperatorStatusID", "A.OperatorStatusID", DbType.AnsiString, "=");
                find.AddCondition("LogisticsID", "A.LogisticsID", DbType.AnsiString);
                find.AddCondition("ExpressNo", "A.ExpressNo", DbType.AnsiString, "=");
                // ISNULL maps a NULL SellerFlag to 0, so asking for flag 0 also finds orders with
                // no flag set.
                find.AddCondition("SellerFlag", "ISNULL(A.SellerFlag,0)", DbType.Int16, "=");
                find.AddCondition("OperatorRemark", "A.OperatorRemark", DbType.AnsiString);
                #endregion

                // Every later step runs on this single open connection, including the permission
                // tables, the uploaded ID tables and the temp tables named by NewTempTableName.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //创建当前用户的客户数据权限表
                    string customerTable = new KS2_Customer().GetRightCustomer(UserNo, conn);
                    // Indexes the user's customer permission table on Customer_ID, because the
                    // sorting filter probes it once per sorting row.
                    Tool.CreateClusteredIndex(db, conn, sb, customerTable, "Customer_ID");

                    //创建当前用户的仓库数据权限表
                    string warehouseTable = new KS2_Commons().GetRightWarehouse(UserNo, conn);
                    // Same for the warehouse permission table, keyed on WareHouse_No.
                    Tool.CreateClusteredIndex(db, conn, sb, warehouseTable, "WareHouse_No");

                    #region 零售订单找理单数据
                    //查询返回零售订单
                    string rofilterTable = "";
                    // An optional comma-separated list of order IDs. It is uploaded as a temp
                    // table and inner-joined below, so only the listed orders can match. For
                    // example, "R1,R2" gives two rows, and a trailing comma adds an empty ID that
                    // matches nothing.
                    if ((row = findCondition.FirstRow("ID='RetailOrderIDs'")) != null)
                    {
                        string retailOrderIDs = ConvertService.ConvertToString(row["Data"]);
                        if (!string.IsNullOrEmpty(retailOrderIDs))
                        {
                            DataTable tmp = new DataTable();
                            tmp.Columns.Add("RetailOrderID", typeof(string));
                            foreach (string retailOrderID in retailOrderIDs.Split(','))
                            {
                                tmp.Rows.Add(retailOrderID);
                            }
                            //创建临时表
                            rofilterTable = DatabaseService.DataTableToSqlTmpTable(db, conn, tmp);
                        }
                    }

                    //查询返回零售订单
                    sb.Length = 0;
                    // First stage: the distinct IDs of orders that pass every filter. DISTINCT
                    // also absorbs duplicates from the uploaded ID list.
                    string retailOrderTable = DatabaseService.NewTempTableName();
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID");
                    sb.AppendLine(" INTO [" + retailOrderTable + "]");
                    sb.AppendLine(" FROM KS2_RetailOrder A ");
                    // The inner join drops orders with no KS2_Customer row, and it provides alias
                    // B for the KSCustomer_ID condition.
                    sb.AppendLine(" INNER JOIN KS2_Customer B ON a.KSCustomer_ID=b.KSCustomer_ID");
                    if (!string.IsNullOrEmpty(rofilterTable))
                    {
                        sb.AppendLine(" INNER JOIN [" + rofilterTable + "] TRO ON A.RetailOrderID = TRO.RetailOrderID");
                    }

                    // 2=2 is always true, so the WHERE stays valid whether or not any condition
                    // text follows. The keyword block appended next relies on this, because it
                    // begins with AND.
                    sb.AppendLine(" WHERE 2=2 " + find.GetConditionSQL());
                    //模糊查询
                    if (dsFindCondition.Tables[0].Select("ID='Keyword'").Length > 0)
                    {
                        // The keyword block runs only when a Keyword row exists; its Data is not
                        // checked here. If Data is empty, '%'+''+'%' turns every LIKE into a match
                        // on any non-null column. Each platform branch that follows adds one more
                        // OR inside the same bracket, which closes with " )" at the end of the
                        // block.
                        sb.AppendLine("AND (A.RetailOrderID LIKE '%'+@Keyword+'%' OR A.EOrderID LIKE '%'+@Keyword+'%' OR A.SellerRemark LIKE '%'+@Keyword+'%' ");
                        sb.AppendLine("OR A.BuyerRemark LIKE '%'+@Keyword+'%' OR A.OperatorRemark LIKE '%'+@Keyword+'%' OR A.ExpressNo LIKE '%'+@Keyword+'%'");
                        sb.AppendLine("OR A.ReceiverName LIKE '%'+@Keyword+'%' OR A.ReceiverState LIKE '%'+@Keyword+'%' OR A.ReceiverCity LIKE '%'+@Keyword+'%'");
                        sb.AppendLine("OR A.ReceiverDistrict LIKE '%'+@Keyword+'%' OR A.ReceiverStreet LIKE '%'+@Keyword+'%' OR A.ReceiverAddress LIKE '%'+@Keyword+'%' OR A.ReceiverMobile LIKE '%'+@Keyword+'%'");
                        sb.AppendLine("OR A.ReceiverPhone LIKE '%'+@Keyword+'%' OR A.Manual_ID LIKE '%'+@Keyword+'%'");//加入Manual_ID

                        // For platform 2, keywordIndex must equal a name, mobile or phone index
                        // exactly. Each numbered JD row then adds a contains-match on mobile and
                        // phone. The "))" closes both the inner list and the platform group.
                        if (!String.IsNullOrWhiteSpace(keywordIndex))
                        {
                            sb.AppendLine("OR (A.PlatformID = 2 AND (A.ReceiverNameStringIndex=@keywordIndex OR A.ReceiverMobileStringIndex=@keywordIndex OR A.ReceiverPhoneStringIndex=@keywordIndex");
                            // With JDCount = 2 and rows KeyWordByPhoneIndexJD1 and
                            // KeyWordByPhoneIndexJD2 present, this emits @KeyWordByPhoneIndexJD1
                            // and @KeyWordByPhoneIndexJD2; the parameter loop below must add
                            // exactly the same names.
                            for (int i = 1; i <= JDCount; i++)
                            {
                                if ((row = findCondition.FirstRow(string.Format("ID='KeyWordByPhoneIndexJD{0}'", i))) != null)
                                {
                                    sb.AppendLine(string.Format(" OR A.ReceiverMobileStringIndex LIKE '%'+@KeyWordByPhoneIndexJD{0}+'%' OR A.ReceiverPhoneStringIndex LIKE '%'+@KeyWordByPhoneIndexJD{1}+'%'",
                                        i, i));
                                }
                            }
                            sb.AppendLine("))");
                        }
                        //拼多多(一口价手机特殊查询)
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexPDD))
                        {
                            // For this platform, and for 35, 36, 39 and 23 below, each index value
                            // must equal one of the three StringIndex columns; there are no
                            // numbered extras.
                            sb.AppendLine("OR (A.PlatformID = 29 AND (A.ReceiverNameStringIndex=@KeyWordByPhoneIndexPDD OR A.ReceiverMobileStringIndex=@KeyWordByPhoneIndexPDD OR A.ReceiverPhoneStringIndex=@KeyWordByPhoneIndexPDD))");
                        }
                        //拼多多（拼团特殊查询）
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexPDD))
                        {
                            sb.AppendLine("OR (A.PlatformID = 29 AND (A.ReceiverNameStringIndex=@KeyWordByTextIndexPDD OR A.ReceiverMobileStringIndex=@KeyWordByTextIndexPDD OR A.ReceiverPhoneStringIndex=@KeyWordByTextIndexPDD))");
                        }
                        //唯品会mp
                        if (!String.IsNullOrWhiteSpace(keywordIndexVIPMP))
                        {
                            sb.AppendLine("OR (A.PlatformID = 35 AND (A.ReceiverNameStringIndex=@keywordIndexVIPMP OR A.ReceiverMobileStringIndex=@keywordIndexVIPMP OR A.ReceiverPhoneStringIndex=@keywordIndexVIPMP))");
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexTB))
                        {
                            // Platform 1 uses contains-matching (LIKE '%x%') on all three index
                            // columns instead of equality. TBCount numbered rows widen it further;
                            // for example, TBCount = 1 with a KeyWordByPhoneIndexTB1 row adds one
                            // more group of three LIKEs.
                            sb.AppendLine("OR (A.PlatformID = 1 AND (A.ReceiverNameStringIndex LIKE '%'+@KeyWordByPhoneIndexTB+'%' OR A.ReceiverMobileStringIndex LIKE '%'+@KeyWordByPhoneIndexTB+'%' OR A.ReceiverPhoneStringIndex LIKE '%'+@KeyWordByPhoneIndexTB+'%'");
                            for (int i = 1; i <= TBCount; i++)
                            {
                                if ((row = findCondition.FirstRow(string.Format("ID='KeyWordByPhoneIndexTB{0}'", i))) != null)
                                {
                                    sb.AppendLine(string.Format(" OR A.ReceiverNameStringIndex LIKE '%'+@KeyWordByPhoneIndexTB{0}+'%' OR A.ReceiverMobileStringIndex LIKE '%'+@KeyWordByPhoneIndexTB{1}+'%' OR A.ReceiverPhoneStringIndex LIKE '%'+@KeyWordByPhoneIndexTB{2}+'%'", i, i, i));
                                }
                            }
                            sb.AppendLine("))");
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexTB))
                        {
                            // The same shape as the phone branch, fed by the KeyWordByTextIndexTB
                            // rows; both branches share TBCount.
                            sb.AppendLine("OR (A.PlatformID = 1 AND (A.ReceiverNameStringIndex LIKE '%'+@KeyWordByTextIndexTB+'%' OR A.ReceiverMobileStringIndex LIKE '%'+@KeyWordByTextIndexTB+'%' OR A.ReceiverPhoneStringIndex LIKE '%'+@KeyWordByTextIndexTB+'%'");
                            for (int i = 1; i <= TBCount; i++)
                            {
                                if ((row = findCondition.FirstRow(string.Format("ID='KeyWordByTextIndexTB{0}'", i))) != null)
                                {
                                    sb.AppendLine(string.Format(" OR A.ReceiverNameStringIndex LIKE '%'+@KeyWordByTextIndexTB{0}+'%' OR A.ReceiverMobileStringIndex LIKE '%'+@KeyWordByTextIndexTB{1}+'%' OR A.ReceiverPhoneStringIndex LIKE '%'+@KeyWordByTextIndexTB{2}+'%' ", i, i, i));
                                }
                            }
                            sb.AppendLine("))");
                        }

                        //小店关键字
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexXD))
                        {
                            sb.AppendLine("OR (A.PlatformID = 36 AND (A.ReceiverNameStringIndex=@KeyWordByPhoneIndexXD OR A.ReceiverMobileStringIndex=@KeyWordByPhoneIndexXD OR A.ReceiverPhoneStringIndex=@KeyWordByPhoneIndexXD))");
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexXD))
                        {
                            sb.AppendLine("OR (A.PlatformID = 36 AND (A.ReceiverNameStringIndex=@KeyWordByTextIndexXD OR A.ReceiverMobileStringIndex=@KeyWordByTextIndexXD OR A.ReceiverPhoneStringIndex=@KeyWordByTextIndexXD))");
                        }
                        //微店关键字
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexKS))
                        {
                            sb.AppendLine("OR (A.PlatformID = 39 AND (A.ReceiverNameStringIndex=@KeyWordByTextIndexKS OR A.ReceiverMobileStringIndex=@KeyWordByTextIndexKS OR A.ReceiverPhoneStringIndex=@KeyWordByTextIndexKS))");
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexKS))
                        {
                            sb.AppendLine("OR (A.PlatformID = 39 AND (A.ReceiverNameStringIndex=@KeyWordByPhoneIndexKS OR A.ReceiverMobileStringIndex=@KeyWordByPhoneIndexKS OR A.ReceiverPhoneStringIndex=@KeyWordByPhoneIndexKS))");
                        }
                        //小红书关键字
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexXhs))
                        {
                            sb.AppendLine("OR (A.PlatformID = 23 AND (A.ReceiverNameStringIndex=@KeyWordByTextIndexXhs OR A.ReceiverMobileStringIndex=@KeyWordByTextIndexXhs OR A.ReceiverPhoneStringIndex=@KeyWordByTextIndexXhs))");
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexXhs))
                        {
                            sb.AppendLine("OR (A.PlatformID = 23 AND (A.ReceiverNameStringIndex=@KeyWordByPhoneIndexXhs OR A.ReceiverMobileStringIndex=@KeyWordByPhoneIndexXhs OR A.ReceiverPhoneStringIndex=@KeyWordByPhoneIndexXhs))");
                        }
                        //easy加密条件
                        KS2_RetailOrderProcess.GetWhereSqlByEncrypt(sb, findCondition, (int)KS_PlatformEnum.erp管家, "YZ");
                        //云商城加密条件
                        KS2_RetailOrderProcess.GetWhereSqlByEncrypt(sb, findCondition, (int)KS_PlatformEnum.云商城, "YunMall");
                        //爱库存加密条件
                        KS2_RetailOrderProcess.GetWhereSqlByEncrypt(sb, findCondition, (int)KS_PlatformEnum.AKC, "Akc");

                        //工单号
                        string eorderIdstmpTable = "";
                        // External order IDs supplied by the caller are uploaded as a one-column
                        // temp table and tested inside the keyword OR group, so they widen the
                        // match rather than narrow it.
                        if (null != EorderIds && EorderIds.Count > 0)
                        {
                            DataTable tmp = new DataTable();
                            tmp.Columns.Add("EOrderId");
                            foreach (string eorderId in EorderIds)
                            {
                                tmp.Rows.Add(eorderId);
                            }
                            //创建临时表
                            eorderIdstmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, tmp);
                        }
                        if (!string.IsNullOrEmpty(eorderIdstmpTable))
                        {
                            // Commas are put around both sides so only whole IDs match. For
                            // example, EOrderId "123" against a function result of "99,123"
                            // compares ",123," with ",99,123," and matches, while "12" would not.
                            // ISNULL turns a NULL result into '', which matches nothing.
                            sb.AppendLine(" OR EXISTS (SELECT 1 FROM [" + eorderIdstmpTable + "] oo WHERE charindex(','+oo.EOrderId+',',','+ISNULL(dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID),'')+',') > 0)");
                        }

                        // Closes the AND ( bracket opened with the first keyword LIKE.
                        sb.AppendLine(" )");
                    }

                    // This command runs the SELECT INTO for the order-ID table. Its parameters are
                    // added in the blocks below, and they have to mirror the conditions that
                    // decided which placeholders went into the SQL.
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        // Binds the values behind the SQL text that GetConditionSQL produced.
                        foreach (FindParameter fp in find.Parameters)
                        {
                            db.AddInParameter(cmd, fp.Name, fp.DbType, fp.Value);
                        }
                        if (dsFindCondition.Tables[0].Select("ID='Keyword'").Length > 0)
                        {
                            // The Keyword value is the Data of the first row with that ID, passed
                            // as text.
                            db.AddInParameter(cmd, "Keyword", DbType.AnsiString, dsFindCondition.Tables[0].Select("ID='Keyword'")[0]["Data"].ToString());
                        }
                        // Mirrors the platform 2 SQL branch: the base index plus only those
                        // numbered JD rows that exist, read and trimmed the same way as when the
                        // SQL was written.
                        if (!String.IsNullOrWhiteSpace(keywordIndex))
                        {
                            db.AddInParameter(cmd, "keywordIndex", DbType.AnsiString, keywordIndex);
                            for (int i = 1; i <= JDCount; i++)
                            {
                                if ((row = findCondition.FirstRow(string.Format("ID='KeyWordByPhoneIndexJD{0}'", i))) != null)
                                {
                                    db.AddInParameter(cmd, string.Format("KeyWordByPhoneIndexJD{0}", i), DbType.AnsiString,
                                        ConvertService.ConvertToString(row["Data"]).TrimEnd());
                                }
                            }
                        }
                        //拼多多（拼团特殊查询参数）
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexPDD))
                        {
                            // These single-value parameters use the same IsNullOrWhiteSpace tests
                            // as their SQL branches, so each placeholder gets exactly one value.
                            db.AddInParameter(cmd, "KeyWordByTextIndexPDD", DbType.AnsiString, KeyWordByTextIndexPDD);
                        }
                        //拼多多(一口价手机特殊查询参数)
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexPDD))
                        {
                            db.AddInParameter(cmd, "KeyWordByPhoneIndexPDD", DbType.AnsiString, KeyWordByPhoneIndexPDD);
                        }
                        //唯品会mp
                        if (!String.IsNullOrWhiteSpace(keywordIndexVIPMP))
                        {
                            db.AddInParameter(cmd, "keywordIndexVIPMP", DbType.AnsiString, keywordIndexVIPMP);
                        }
                        // Adds the base text parameter, then one parameter per numbered row found,
                        // matching the loop that wrote the SQL.
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexTB))
                        {
                            db.AddInParameter(cmd, "KeyWordByTextIndexTB", DbType.AnsiString, KeyWordByTextIndexTB);
                            for (int i = 1; i <= TBCount; i++)
                            {
                                if ((row = findCondition.FirstRow(string.Format("ID='KeyWordByTextIndexTB{0}'", i))) != null)
                                {
                                    db.AddInParameter(cmd, string.Format("KeyWordByTextIndexTB{0}", i), DbType.AnsiString,
                                        ConvertService.ConvertToString(row["Data"]).TrimEnd());
                                }
                            }
                        }
                        // The phone counterpart of the loop above, over the same TBCount.
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexTB))
                        {
                            db.AddInParameter(cmd, "KeyWordByPhoneIndexTB", DbType.AnsiString, KeyWordByPhoneIndexTB);
                            for (int i = 1; i <= TBCount; i++)
                            {
                                if ((row = findCondition.FirstRow(string.Format("ID='KeyWordByPhoneIndexTB{0}'", i))) != null)
                                {
                                    db.AddInParameter(cmd, string.Format("KeyWordByPhoneIndexTB{0}", i), DbType.AnsiString,
                                        ConvertService.ConvertToString(row["Data"]).TrimEnd());
                                }
                            }
                        }
                        //小店关键字参数
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexXD))
                        {
                            db.AddInParameter(cmd, "KeyWordByTextIndexXD", DbType.AnsiString, KeyWordByTextIndexXD);
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexXD))
                        {
                            db.AddInParameter(cmd, "KeyWordByPhoneIndexXD", DbType.AnsiString, KeyWordByPhoneIndexXD);
                        }
                        //微店关键字参数
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexKS))
                        {
                            db.AddInParameter(cmd, "KeyWordByTextIndexKS", DbType.AnsiString, KeyWordByTextIndexKS);
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexKS))
                        {
                            db.AddInParameter(cmd, "KeyWordByPhoneIndexKS", DbType.AnsiString, KeyWordByPhoneIndexKS);
                        }
                        //小红书关键字参数
                        if (!String.IsNullOrWhiteSpace(KeyWordByTextIndexXhs))
                        {
                            db.AddInParameter(cmd, "KeyWordByTextIndexXhs", DbType.AnsiString, KeyWordByTextIndexXhs);
                        }
                        if (!String.IsNullOrWhiteSpace(KeyWordByPhoneIndexXhs))
                        {
                            db.AddInParameter(cmd, "KeyWordByPhoneIndexXhs", DbType.AnsiString, KeyWordByPhoneIndexXhs);
                        }
                        //加密字段匹配
                        KS2_RetailOrderProcess.SetEncryptWhereSqlParamete(db, findCondition, cmd, "YZ");
                        //云商城加密字段匹配
                        KS2_RetailOrderProcess.SetEncryptWhereSqlParamete(db, findCondition, cmd, "YunMall");
                        //爱库存加密字段匹配
                        KS2_RetailOrderProcess.SetEncryptWhereSqlParamete(db, findCondition, cmd, "Akc");

                        // Creates and fills the order-ID temp table; nothing is returned to the
                        // caller at this step.
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    //创建零售订单临时表的索引
                    sb.Length = 0;
                    // Clustered index on the order IDs, ahead of the join that turns them into
                    // sorting records.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_RetailOrderID ON [dbo].[" + retailOrderTable + "] (RetailOrderID ASC)");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // Must finish before the next batch, which joins against this table.
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    //零售单号
                    string filterTable = DatabaseService.NewTempTableName();
                    // Second stage: sorting records of the matched orders, kept only when the user
                    // may see both their warehouse and their customer.
                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.SortingID");
                    sb.AppendLine(" INTO [" + filterTable + "]");
                    // The permission tests are part of the join condition, so a sorting row that
                    // fails either test is simply left out.
                    sb.AppendLine(" FROM Sorting A  INNER JOIN [" + retailOrderTable + "] B ON A.RetailOrderID = B.RetailOrderID");
                    // A permission row whose value is '全部' lets every warehouse through; the
                    // customer test on the next line works the same way.
                    sb.AppendFormat("AND( EXISTS (SELECT 1 FROM {0} WHERE WareHouse_No=A.WareHouse_No OR WareHouse_No='全部') \n", warehouseTable);
                    sb.AppendFormat("AND EXISTS (SELECT 1 FROM {0} WHERE Customer_ID=A.Customer_ID OR Customer_ID='全部') )\n", customerTable);

                    // Runs in the same batch right after the SELECT INTO, which has already
                    // created the table by then.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_SortingID ON [dbo].[" + filterTable + "] (SortingID)");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // From here on, only the sorting IDs in filterTable feed the goods
                        // queries.
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    //查询货品信息
                    // 汇总
                    string tempHZTable = DatabaseService.NewTempTableName();
                    //明细
                    string tempMXTable = DatabaseService.NewTempTableName();

                    // Third stage: per sorting record and goods/color/length key, one summed
                    // quantity column per size. GoodsWeight is only a constant 1 here; the real
                    // weight is worked out in the final query.
                    sb.Length = 0;
                    sb.AppendLine(" SELECT a.RetailOrderID,a.SortingID,koa.ExpressNo,1 GoodsWeight,koa.LogisticsID,l.LogisticsName");
                    sb.AppendLine("       ,b.Goods_no,c.ColorID,c.Long");
                    // intSizeCount holds Generic.GetMaxSizeCount(), the largest size count in use.
                    sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c."));     //根据尺码多少返回尺码数量字段
                    sb.AppendLine(" INTO " + tempHZTable);//汇总
                    // The INNER JOIN on SortingDetail drops any goods row that has no detail
                    // lines.
                    sb.AppendLine(" FROM Sorting a LEFT JOIN SortingGoods b ON a.SortingID = b.SortingID");
                    sb.AppendLine("                INNER JOIN SortingDetail c ON b.SortingGoodsID=c.SortingGoodsID");
                    sb.AppendLine("                LEFT JOIN KS2_RetailOrder koa ON a.RetailOrderID=koa.RetailOrderID");
                    sb.AppendLine("                LEFT JOIN KS2_Logistics l ON koa.LogisticsID=l.LogisticsID");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + filterTable + "] WHERE SortingID = A.SortingID) ");
                    sb.AppendLine(" GROUP BY a.RetailOrderID,a.SortingID,koa.ExpressNo,koa.LogisticsID,l.LogisticsName");
                    sb.AppendLine("         ,b.Goods_no,c.ColorID,c.Long");
                    // p_GetColDataFromSize takes the size columns of the summary table and writes
                    // rows into tempMXTable. The later queries read Size, Quantity, RetailOrderID,
                    // SortingID and the goods key from that table.
                    sb.AppendLine(" EXEC p_GetColDataFromSize '" + tempHZTable + "','" + tempMXTable + "'");    //按货号明细行, 转列 

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        // Fills both the summary table and the detail table in one round trip.
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    //创建零售订单临时表的索引
                    sb.Length = 0;
                    // The clustered index serves the per-order joins. The two nonclustered indexes
                    // cover the goods key used to join to the per-order goods summary.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_RetailOrderID ON [dbo].[" + tempMXTable + "] (RetailOrderID)");

                    sb.AppendLine("CREATE NONCLUSTERED INDEX IX_RetailOrderList1 ON [dbo].[" + tempMXTable + "] (Goods_No, ColorID, Long, Size)");
                    sb.AppendLine("CREATE NONCLUSTERED INDEX IX_RetailOrderList2 ON [dbo].[" + tempMXTable + "] (RetailOrderID, Goods_No, ColorID, Long, Size)");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // Must run before the two result queries, which read tempMXTable several
                        // times.
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    //零售订单
                    sb.Length = 0;
                    // First result set: one row per sorting record. Selected always starts as
                    // false, and IsExamine is true only when OperatorStatusID is 4, with NULL
                    // counting as 0.
                    sb.AppendLine("SELECT  CAST(0 AS BIT) AS Selected ");
                    sb.AppendLine("       ,CONVERT(bit,CASE WHEN ISNULL(koa.OperatorStatusID,0)=4 THEN 1 ElSE 0 END) IsExamine ");
                    // Weighed orders take their stored Heavy value. All others sum quantity times
                    // unit weight, and a goods key with no weight record counts as 1. For example,
                    // 2 pieces at 0.5 plus 3 with no record gives 1 + 3 = 4.
                    sb.AppendLine("       ,a.RetailOrderID,koa.EOrderID,a.SortingID,a.ExpressNo, CASE WHEN koa.IsWeighed = 1 THEN MAX(ISNULL(koa.Heavy,0)) ELSE SUM(a.Quantity*ISNULL(kob.Heavry,1)) END GoodsWeight,a.LogisticsID,a.LogisticsName");
                    // The address is joined from its parts, with each NULL part read as '', so one
                    // missing part doesn't blank the whole address.
                    sb.AppendLine("       ,koa.RetailOrderDate,kc.SellerNo,koa.ReceiverName,koa.ReceiverNameEncrypt,ISNULL(koa.ReceiverState,'')+ISNULL(koa.ReceiverCity,'')+ISNULL(koa.ReceiverDistrict,'')+ISNULL(koa.ReceiverStreet,'')+ ISNULL(koa.ReceiverAddress,'') ReceiverAddress,koa.ReceiverAddressEncrypt,koa.BuyerNo");
                    sb.AppendLine("       ,CONVERT(BIT,MAX(kob.IsApplyRefund)) IsApplyRefund ");
                    sb.AppendLine("       ,koa.SellerRemark,koa.BuyerRemark,koa.OperatorRemark,ISNULL(koa.SellerFlag,0) AS SellerFlag ");
                    sb.AppendLine("       ,koa.KSCustomer_ID,koa.PlatformID");
                    sb.AppendLine("       ,SUM(a.Quantity) Quantity,koa.IsWeighed,koa.IsJitx,koa.OldEOrderID,kc.RealUserId, ISNULL(koa.[IsManual], 0) IsManual");
                    sb.AppendLine("       , koa.OperatorStatusID, koa.OrderStatusID, koa.IsLock");
                    sb.AppendLine("FROM " + tempMXTable + " a INNER JOIN KS2_RetailOrder koa ON a.RetailOrderID=koa.RetailOrderID ");
                    sb.AppendLine("                         INNER JOIN (");
                    // Heavry is the unit weight of one goods key, taken once however many
                    // lines carry it.
                    sb.AppendLine("                             SELECT CA.RetailOrderID, CA.Goods_No, CA.ColorID, CA.Long, CA.Size, MAX(CB.Heavry) Heavry");
                    // Blank, SELLER_REFUSE_BUYER and CLOSED count as no refund, and any other
                    // status counts as 1. MAX means one refunding line flags the whole goods key,
                    // and the outer MAX then flags the whole sorting row.
                    sb.AppendLine("                                 , MAX(CASE WHEN ISNULL(CA.RefundStatus, '') = '' OR ISNULL(CA.RefundStatus, '') = 'SELLER_REFUSE_BUYER' OR ISNULL(CA.RefundStatus, '') = 'CLOSED' THEN 0 ELSE 1 END) IsApplyRefund");
                    sb.AppendLine("                             FROM KS2_RetailOrderGoods CA");
                    sb.AppendLine("                             LEFT JOIN KS2_GoodsHeavy CB ON CA.BarCode = CB.BarCode");
                    sb.AppendLine("                             WHERE EXISTS (SELECT 1 FROM " + tempMXTable + " TA WHERE CA.RetailOrderID = TA.RetailOrderID)");
                    sb.AppendLine("                             GROUP BY CA.RetailOrderID, CA.Goods_No, CA.ColorID, CA.Long, CA.Size");
                    // This is an inner join on the full key, including Size. A row in tempMXTable
                    // with no matching line in KS2_RetailOrderGoods drops out of this result set,
                    // and a sorting record with no match at all disappears from it.
                    sb.AppendLine("                         ) kob ON a.RetailOrderID=kob.RetailOrderID AND kob.Goods_no=a.Goods_no AND kob.ColorID=a.ColorID AND kob.Long=a.Long  AND kob.Size=a.Size");
                    sb.AppendLine("                         LEFT JOIN KS2_Customer kc ON koa.KSCustomer_ID=kc.KSCustomer_ID");
                    // The CASE is repeated instead of using its alias, because SQL Server doesn't
                    // accept SELECT aliases in GROUP BY. The address parts are listed as well,
                    // since the joined address is built from them.
                    sb.AppendLine("GROUP BY CONVERT(bit,CASE WHEN ISNULL(koa.OperatorStatusID,0)=4 THEN 1 ElSE 0 END) ");
                    sb.AppendLine("       ,a.RetailOrderID,koa.EOrderID,a.SortingID,a.ExpressNo,GoodsWeight,a.LogisticsID,a.LogisticsName");
                    sb.AppendLine("       ,koa.RetailOrderDate,kc.SellerNo,koa.ReceiverName,koa.ReceiverNameEncrypt,koa.ReceiverAddress,koa.ReceiverAddressEncrypt,koa.BuyerNo");
                    sb.AppendLine("       ,koa.SellerRemark,koa.BuyerRemark,koa.OperatorRemark,koa.SellerFlag");
                    sb.AppendLine("       ,koa.KSCustomer_ID,koa.ReceiverState,koa.ReceiverCity,koa.ReceiverDistrict,koa.ReceiverStreet,koa.IsWeighed,koa.PlatformID,koa.IsJitx,koa.OldEOrderID,kc.RealUserId, koa.[IsManual]");
                    sb.AppendLine("       , koa.OperatorStatusID, koa.OrderStatusID, koa.IsLock");

                    //零售订单明细
                    sb.AppendLine("SELECT a.SortingID,a.Goods_No,g.Goods_Name,a.ColorID,vgc.Color,a.Long,a.Size");
                    // A NULL HelpRemember becomes '', and GROUP BY repeats that same expression.
                    sb.AppendLine("      ,SUM(a.Quantity) Quantity,isnull(g.HelpRemember,'') HelpRemember");
                    sb.AppendLine("FROM " + tempMXTable + " a INNER JOIN Goods g ON a.Goods_No=g.Goods_No ");
                    sb.AppendLine("                         INNER JOIN vGoodsColor vgc ON a.Goods_NO=vgc.Goods_NO AND a.ColorID=vgc.ColorID");
                    sb.AppendLine("GROUP BY a.SortingID,a.Goods_No,g.Goods_Name,a.ColorID,vgc.Color,a.Long,a.Size,isnull(g.HelpRemember,'')");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // One call runs both SELECTs and returns a DataSet holding the two tables
                        // in statement order.
                        DataSet dsOut = db.ExecuteDataSet(cmd);
                        // The tables are renamed so they can be found by name rather than by
                        // position.
                        dsOut.Tables[0].TableName = "Sorting";
                        dsOut.Tables[1].TableName = "SortingDetail";

                        // 删除临时表
                        DatabaseService.DropTable(conn, retailOrderTable);
                        DatabaseService.DropTable(conn, filterTable);
                        DatabaseService.DropTable(conn, tempHZTable);
                        DatabaseService.DropTable(conn, tempMXTable);

                        return dsOut;
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // sb still holds the SQL that was being built or run when the error happened, so
                // the log shows which stage failed.
                Log.Instance.SaveLog("KS2_RetailOrderDelivery(Find)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }
        #endregion
    }
}
