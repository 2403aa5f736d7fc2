// Starts the stand-ins of this folder for the site: the SQL Server stand-in on the port of the
// connection string in web/Pay.config, and the Alipay gateway stand-in on the port of the
// AliPayNotifyQueryUrlPrefix setting in web/web.config.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Xml;

namespace SpaceBuilder.Pay.Stubs
{
    public static class Program
    {
        public static AliPayGatewayStub Start(string webDirectory, string databaseFile)
        {
            XmlDocument pay = new XmlDocument();
            pay.Load(Path.Combine(webDirectory, "Pay.config"));
            string connectionString = pay.SelectSingleNode("/configuration/providers/add[@name='TradeRecordDataProvider']/@connectionString").Value;
            string dataSource = new SqlConnectionStringBuilder(connectionString).DataSource;
            new SqlServerStub(int.Parse(dataSource.Substring(dataSource.IndexOf(',') + 1)), databaseFile).Start();

            XmlDocument web = new XmlDocument();
            web.Load(Path.Combine(webDirectory, "web.config"));
            string gatewayUrl = web.SelectSingleNode("/configuration/appSettings/add[@key='AliPayNotifyQueryUrlPrefix']/@value").Value;
            AliPayGatewayStub gateway = new AliPayGatewayStub(new Uri(gatewayUrl).Port);
            gateway.Start();
            return gateway;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Stubs.exe WEB_DIRECTORY DATABASE_FILE");
                Environment.Exit(2);
            }
            Start(args[0], args[1]);
            Console.WriteLine("SQL Server and Alipay gateway stand-ins are listening; Ctrl+C ends them.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
