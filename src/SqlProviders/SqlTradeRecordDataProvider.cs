/*
 * Implements TradeRecordDataProvider over SQL Server, mostly through stored procedures named under
 * databaseOwner. Each method opens its own connection, runs one command and closes it, so no
 * connection or transaction is shared between calls. GetTradeRecords builds a SELECT from the
 * TradeQuery filters and passes it as text to a paging procedure. That procedure returns the page
 * rows and a total count, and each row becomes a TradeRecord through
 * PopulateTradeRecordFromIReader.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TunyNet.Common;
using TunyNet.Data.Utils;
using SpaceBuilder.Pay.Account;
using SpaceBuilder.Pay.Providers;

namespace SpaceBuilder.Pay.SqlProviders
{
    public class SqlTradeRecordDataProvider : TradeRecordDataProvider
    {
        /// <summary>
        /// Prefixed to procedure names and to the table name in GetTradeRecords.
        /// </summary>
        protected string databaseOwner = "dbo";

        // The connection string to use when connecting to SQL Server.
        private string connectionString = null;

        /// <summary>
        /// databaseOwner is used verbatim, so "dbo" gives dbo.wl_UserTradeRecord_Get.
        /// </summary>
        public SqlTradeRecordDataProvider(string databaseOwner, string connectionString)
        {
            this.connectionString = connectionString;
            this.databaseOwner = databaseOwner;
        }

        #region Override Method
        public override void CreateDeleteTradeRecord(TradeRecord record, DataProviderAction action)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                SqlCommand myCommand = new SqlCommand(databaseOwner + ".wl_UserTradeRecord_CreateDelete", connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                myCommand.Parameters.Add("@Action", SqlDbType.Int).Value = (int)action;

                myCommand.Parameters.Add("@OrderNumber", SqlDbType.NVarChar, 64).Value = record.OrderNumber;
                if (action == DataProviderAction.Create)
                {
                    myCommand.Parameters.Add("@UserID", SqlDbType.Int).Value = record.UserID;

                    myCommand.Parameters.Add("@SellerUserID", SqlDbType.Int).Value = record.SellerUserID;
                    myCommand.Parameters.Add("@Seller", SqlDbType.NVarChar, 256).Value = record.Seller;
                    myCommand.Parameters.Add("@SellerPayAccount", SqlDbType.NVarChar, 256).Value = record.SellerPayAccount;

                    myCommand.Parameters.Add("@BuyerUserID", SqlDbType.Int).Value = record.BuyerUserID;
                    myCommand.Parameters.Add("@Buyer", SqlDbType.NVarChar, 256).Value = record.Buyer;
                    myCommand.Parameters.Add("@BuyerPayAccount", SqlDbType.NVarChar, 256).Value = record.BuyerPayAccount;

                    // The numbers of TradeType, TradeStatus and PayType are what the table stores.
                    myCommand.Parameters.Add("@TradeType", SqlDbType.SmallInt).Value = record.TradeType;
                    myCommand.Parameters.Add("@RelativeItemID", SqlDbType.Int).Value = record.RelativeItemID;
                    myCommand.Parameters.Add("@Subject", SqlDbType.NVarChar, 256).Value = record.Subject;
                    myCommand.Parameters.Add("@Body", SqlDbType.NVarChar, 512).Value = record.Body;
                    myCommand.Parameters.Add("@Price", SqlDbType.Float).Value = record.Price;
                    myCommand.Parameters.Add("@Number", SqlDbType.Int).Value = record.Number;

                    myCommand.Parameters.Add("@TradeDescription", SqlDbType.NVarChar, 512).Value = record.TradeDescription;
                    myCommand.Parameters.Add("@TradeStatus", SqlDbType.SmallInt).Value = record.TradeStatus;
                    myCommand.Parameters.Add("@PayType", SqlDbType.SmallInt).Value = record.PayType;
                    
                    myCommand.Parameters.Add("@PayLog", SqlDbType.NVarChar, 512).Value = record.PayLog;
                }

                connection.Open();
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
                connection.Close();
            }
        }

        /// <summary>
        /// Only the order number, status and pay log are sent; other fields are not part of this
        /// call.
        /// </summary>
        public override void SetTradeStatus(TradeRecord record)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                SqlCommand myCommand = new SqlCommand(databaseOwner + ".wl_UserTradeRecord_SetTradeStatus", connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                myCommand.Parameters.Add("@OrderNumber", SqlDbType.NVarChar, 64).Value = record.OrderNumber;
                myCommand.Parameters.Add("@TradeStatus", SqlDbType.SmallInt).Value = (int)record.TradeStatus;
                myCommand.Parameters.Add("@PayLog", SqlDbType.NVarChar, 3000).Value = record.PayLog;

                connection.Open();
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
                connection.Close();
            }
        }

        public override TradeRecord GetTradeRecord(string orderNumber)
        {
            // The record starts empty, so an unknown order number returns an empty TradeRecord
            // rather than null.
            TradeRecord record = new TradeRecord();

            using (SqlConnection connection = GetSqlConnection())
            {
                SqlCommand myCommand = new SqlCommand(databaseOwner + ".wl_UserTradeRecord_Get", connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                myCommand.Parameters.Add("@OrderNumber", SqlDbType.NVarChar, 64).Value = orderNumber;

                connection.Open();

                // CloseConnection closes the connection when the reader closes, in addition to the
                // using block.
                using (IDataReader reader = myCommand.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    if (reader.Read())
                        record = PopulateTradeRecordFromIReader(reader, false);
                }

                myCommand.Dispose();
                connection.Close();
            }

            return record;
        }

        /// <summary>
        /// Returns the first matching order number, or an empty string when none matches;
        /// TradeRecords.GetTradeRecordByRelativeItemID turns the empty string into null.
        /// </summary>
        public override string GetOrderNumberByRelativeItemID(int relativeItemID, TradeType tradeType, int buyerUserID)
        {
            string orderNumber = string.Empty;

            using (SqlConnection connection = GetSqlConnection())
            {
                SqlCommand myCommand = new SqlCommand(databaseOwner + ".wl_UserTradeRecord_GetOrderNumberByRelativeItemID", connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                myCommand.Parameters.Add("@RelativeItemID", SqlDbType.Int).Value = relativeItemID;
                myCommand.Parameters.Add("@TradeType", SqlDbType.SmallInt).Value = (int)tradeType;
                myCommand.Parameters.Add("@BuyerUserID", SqlDbType.Int).Value = buyerUserID;

                connection.Open();

                using (IDataReader reader = myCommand.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    if (reader.Read())
                        orderNumber = Convert.ToString(reader["OrderNumber"]);
                }

                myCommand.Dispose();
                connection.Close();
            }

            return orderNumber;
        }

        public override PagingDataSet<TradeRecord> GetTradeRecords(TradeQuery query)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                SqlCommand myCommand = new SqlCommand(databaseOwner + ".wl_UserTradeRecords_GetSet", connection);
                myCommand.CommandType = CommandType.StoredProcedure;

                // Read uncommitted lets the listing read rows that other transactions are still
                // writing, without waiting on their locks.
                System.Text.StringBuilder sbSqlPopulateDynamic = new System.Text.StringBuilder("SET Transaction Isolation Level Read UNCOMMITTED ");
                System.Text.StringBuilder sbSqlSelect = new System.Text.StringBuilder(" select ");

                // With IgnorePaging the select is capped with TOP PageSize, and PageIndex and
                // PageSize are still passed to the procedure.
                if (query.IgnorePaging)
                    sbSqlSelect.AppendFormat(" Top {0} ", query.PageSize);

                // The generated text selects only R.OrderNumber; the rows read back are whatever
                // the procedure returns for the page.
                sbSqlSelect.Append(" R.OrderNumber ");

                System.Text.StringBuilder sbSqlFrom = new System.Text.StringBuilder(" FROM " + databaseOwner + ".wl_UserTradeRecords R ");
                // WHERE 1 = 1 lets each filter be appended as " and ..." without tracking whether
                // it is the first.
                System.Text.StringBuilder sbSqlWhere = new System.Text.StringBuilder(" WHERE 1 = 1 ");
                System.Text.StringBuilder sbSqlOrder = new System.Text.StringBuilder(" ORDER BY ");

                // Each value formatted into the text is an int or an enum number. For example,
                // UserID 7 with TradeType Deposit appends "and R.UserID = 7" and "and R.TradeType
                // = 1".
                if (query.UserID != -1)
                    sbSqlWhere.AppendFormat(" and R.UserID = {0} ", query.UserID);

                if (query.TradeType != TradeType.All)
                    sbSqlWhere.AppendFormat(" and R.TradeType = {0} ", (int)query.TradeType);

                if (query.TradeStatus != TradeStatus.All)
                    sbSqlWhere.AppendFormat(" and R.TradeStatus = {0} ", (int)query.TradeStatus);

                if (query.PayType != PayType.All)
                    sbSqlWhere.AppendFormat(" and R.PayType = {0} ", (int)query.PayType);

                // Groups are combined with the single-status filter by AND, so TradeStatus
                // TradeFinished together with group Underway matches no rows.
                switch (query.TradeStatusGroup)
                {
                    case TradeStatusGroup.Underway:
                        sbSqlWhere.AppendFormat(" and (R.TradeStatus = {0} or R.TradeStatus = {1} or R.TradeStatus = {2})", (int)TradeStatus.WaitBuyerPay
                            , (int)TradeStatus.WaitSellerSendGoods, (int)TradeStatus.WaitBueryConfirmGoods);
                        break;
                    case TradeStatusGroup.TradeFinished:
                        sbSqlWhere.AppendFormat(" and R.TradeStatus = {0} ", (int)TradeStatus.TradeFinished);
                        break;
                    case TradeStatusGroup.TradeClosed:
                        sbSqlWhere.AppendFormat(" and (R.TradeStatus = {0} or R.TradeStatus = {1})", (int)TradeStatus.TradeAborted, (int)TradeStatus.TradeCanceled);
                        break;
                    default:
                        break;
                }

                switch (query.TradeTypeGroup)
                {
                    case TradeTypeGroup.Input:
                        sbSqlWhere.AppendFormat(" and (R.TradeType = {0} or R.TradeType = {1})", (int)TradeType.Deposit
                            , (int)TradeType.InputForReward);
                        break;
                    case TradeTypeGroup.Output:
                        sbSqlWhere.AppendFormat(" and (R.TradeType = {0} or R.TradeType = {1} or R.TradeType = {2})", (int)TradeType.DrawMoney
                             , (int)TradeType.DepositForReward, (int)TradeType.OutputForReward);
                        break;
                }

                // Adds a condition that SellerUserID or BuyerUserID is 0.
                if (query.IsManager)
                    sbSqlWhere.AppendFormat(" and (R.SellerUserID = {0} or R.BuyerUserID = {1})", 0, 0);

                switch (query.SortBy)
                {
                    case SortTradeRecordsBy.CreateDate:
                    default:
                        // Any SortOrder other than Ascending sorts newest first.
                        if (query.SortOrder == Components.SortOrder.Ascending)
                            sbSqlOrder.Append(" R.CreateDate ");
                        else
                            sbSqlOrder.Append(" R.CreateDate desc ");
                        break;
                }

                // For a default query with owner dbo, the text is, with spacing collapsed: "SET
                // Transaction Isolation Level Read UNCOMMITTED select R.OrderNumber FROM
                // dbo.wl_UserTradeRecords R WHERE 1 = 1 ORDER BY R.CreateDate desc".
                sbSqlPopulateDynamic.Append(sbSqlSelect.ToString());
                sbSqlPopulateDynamic.Append(sbSqlFrom.ToString());
                sbSqlPopulateDynamic.Append(sbSqlWhere.ToString());
                sbSqlPopulateDynamic.Append(sbSqlOrder.ToString());

                myCommand.Parameters.Add("@SqlPopulate", SqlDbType.NText).Value = sbSqlPopulateDynamic.ToString();
                myCommand.Parameters.Add("@PageIndex", SqlDbType.Int).Value = query.PageIndex;
                myCommand.Parameters.Add("@PageSize", SqlDbType.Int).Value = query.PageSize;
                myCommand.Parameters.Add("@TotalRecords", SqlDbType.Int).Direction = ParameterDirection.Output;

                PagingDataSet<TradeRecord> records = new PagingDataSet<TradeRecord>();
                connection.Open();

                using (IDataReader reader = myCommand.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        records.Records.Add(PopulateTradeRecordFromIReader(reader, true));
                    }
                    // ADO.NET fills output parameters only after the reader is closed, so
                    // @TotalRecords is read after Close.
                    reader.Close();
                    records.TotalRecords = (int)myCommand.Parameters["@TotalRecords"].Value;
                }

                myCommand.Dispose();
                connection.Close();
                return records;
            }
        }

        /// <summary>
        /// A parameterized text insert instead of a procedure, with no owner prefix on the table;
        /// null arguments become empty strings.
        /// </summary>
        public override void CreateNotifyLog(string orderNumber, string action, string rawUrl)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                string sql = "insert into wl_Temp_PayLogs (OrderNumber,Action,RawUrl) values (@OrderNumber,@Action,@RawUrl)";

                SqlCommand myCommand = new SqlCommand(sql, connection);
                myCommand.CommandType = CommandType.Text;

                myCommand.Parameters.Add("@OrderNumber", SqlDbType.NVarChar).Value = orderNumber ?? string.Empty;
                myCommand.Parameters.Add("@Action", SqlDbType.NVarChar).Value = action ?? string.Empty;
                myCommand.Parameters.Add("@RawUrl", SqlDbType.NVarChar).Value = rawUrl ?? string.Empty;

                connection.Open();
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
                connection.Close();
            }
        }

        #endregion

        #region Helper Method

        // Get a new SqlConnection object using the connectionString
        protected SqlConnection GetSqlConnection()
        {
            // A malformed connection string makes the SqlConnection constructor throw, and that is
            // rethrown as an SBException of type Configuration.
            try
            {
                return new SqlConnection(ConnectionString);
            }
            catch
            {
                throw new Components.SBException(Components.SBExceptionType.Configuration, "SQL Connection String is invalid.");
            }
        }

        // The connection string to use when connecting to SQL Server.
        public string ConnectionString
        {
            get
            {
                return connectionString;
            }
            set
            {
                connectionString = value;
            }
        }

        #endregion
    }
}
