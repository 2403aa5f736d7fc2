using System;
using System.Data.SqlClient;
using System.IO;
using SpaceBuilder.Pay.Account;
using SpaceBuilder.Pay.Stubs;
using TunyNet.Configuration;

namespace SpaceBuilder.Pay.Tests
{
    /// <summary>
    /// The stand-ins of stubs/, started once in the test process on the ports that web/ names,
    /// over a new database file.
    /// </summary>
    public static class StandIns
    {
        public static readonly string WebDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web"));
        public static readonly AliPayGatewayStub Gateway = Program.Start(WebDirectory, Path.GetTempFileName());

        public static TradeRecord NewTrade(int userID, TradeType tradeType, TradeStatus tradeStatus, decimal price)
        {
            TradeRecord record = new TradeRecord(userID);
            record.OrderNumber = "T" + Guid.NewGuid().ToString("N");
            record.SellerUserID = userID;
            record.TradeType = tradeType;
            record.TradeStatus = tradeStatus;
            record.PayType = PayType.AliPay;
            record.Price = price;
            record.Subject = "Deposit";
            record.SellerPayAccount = "seller@shop.example";
            TradeRecords.CreateTradeRecord(record);
            return record;
        }

        /// <summary>
        /// The first column of the first row of a query on the site database, read through SqlClient.
        /// </summary>
        public static object QueryValue(string sql, string name, object value)
        {
            Provider provider = (Provider)GlobalConfig.GetConfig().Providers["TradeRecordDataProvider"];
            using (SqlConnection connection = new SqlConnection(provider.Attributes["connectionString"]))
            {
                SqlCommand command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue(name, value);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public static double Balance(int userID, string column)
        {
            return Convert.ToDouble(QueryValue("SELECT " + column + " FROM wl_UserStatistics WHERE UserID = @UserID", "@UserID", userID) ?? 0.0);
        }
    }
}
