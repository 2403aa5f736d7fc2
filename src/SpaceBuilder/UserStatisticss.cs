/*
 * Changes a user's balance or prepaid balance through ChangeMoney, which runs the stored procedure
 * named for that field. It uses the connection string and database owner of the
 * TradeRecordDataProvider configuration entry.
 */
using System.Data;
using System.Data.SqlClient;
using TunyNet.Configuration;

namespace SpaceBuilder.Components
{
    /// <summary>
    /// 用户账户余额。余额存于站点数据库（与交易记录同库），通过存储过程修改
    /// </summary>
    public static class UserStatisticss
    {
        /// <summary>
        /// 账户余额增加 amount（可为负）
        /// </summary>
        public static void ChangeRMBMoney(int userID, decimal amount)
        {
            ChangeMoney("wl_UserStatistics_ChangeRMBMoney", userID, amount);
        }

        /// <summary>
        /// 预付（冻结）余额增加 amount（可为负）
        /// </summary>
        public static void ChangePrepayRMBMoney(int userID, decimal amount)
        {
            ChangeMoney("wl_UserStatistics_ChangePrepayRMBMoney", userID, amount);
        }

        private static void ChangeMoney(string procedure, int userID, decimal amount)
        {
            Provider provider = (Provider)GlobalConfig.GetConfig().Providers["TradeRecordDataProvider"];
            using (SqlConnection connection = new SqlConnection(provider.Attributes["connectionString"]))
            {
                // The owner prefixes the procedure name, so an owner of dbo calls
                // dbo.wl_UserStatistics_ChangeRMBMoney.
                SqlCommand myCommand = new SqlCommand(provider.Attributes["databaseOwner"] + "." + procedure, connection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.Parameters.Add("@UserID", SqlDbType.Int).Value = userID;
                // The decimal amount is sent as a Float parameter, so it reaches the procedure as
                // a double.
                myCommand.Parameters.Add("@Amount", SqlDbType.Float).Value = amount;

                connection.Open();
                // The using block closes the connection even when the procedure throws; nothing is
                // returned to the caller.
                myCommand.ExecuteNonQuery();
            }
        }
    }
}
