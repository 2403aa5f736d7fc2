/*
 * Runs one trade or URL command per invocation: the first argument picks the case, the remaining
 * arguments are parsed into numbers and enum members, and the result of the TradeRecords or
 * PayUrls call is printed through Print, which lists every public property of a TradeRecord. The
 * process returns 0 after a handled command, and 2 with the usage text on standard error for a
 * missing or unknown command. A known command given too few arguments throws
 * IndexOutOfRangeException instead.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using SpaceBuilder.Components;
using SpaceBuilder.Pay.Account;
using TunyNet.Data.Utils;

namespace SpaceBuilder.Pay.Example
{
    /// <summary>
    /// Does the site's part for the module's library calls: one command a job, printing what the
    /// module returns. Reads web/Pay.config (copied beside the program).
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage: mono Example.exe COMMAND ARGUMENTS
  create USER_ID TRADE_TYPE PAY_TYPE PRICE NUMBER [PROPERTY=VALUE ...]
  status ORDER_NUMBER TRADE_STATUS PAY_LOG_LINE
  get ORDER_NUMBER
  relative RELATIVE_ITEM_ID TRADE_TYPE BUYER_USER_ID
  list USER_ID TRADE_STATUS_GROUP TRADE_TYPE_GROUP PAGE_INDEX PAGE_SIZE
  delete ORDER_NUMBER
  payurl ORDER_NUMBER
  notifylog ORDER_NUMBER ACTION RAW_URL
  urls USER_TYPE DOMAIN_NAME";

        public static int Main(string[] args)
        {
            // UTF-8 without a byte order mark, so non-ASCII field values print as UTF-8 and the
            // output has no leading BOM bytes.
            Console.OutputEncoding = new UTF8Encoding(false);
            // With no arguments the empty string falls through to the default case, and usage is
            // printed.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "create":
                    TradeRecord record = new TradeRecord(int.Parse(args[1]));
                    record.TradeType = Parse<TradeType>(args[2]);
                    record.PayType = Parse<PayType>(args[3]);
                    // The invariant culture keeps the dot as the decimal separator, so 12.50 reads
                    // as twelve and a half whatever the machine's locale.
                    record.Price = decimal.Parse(args[4], CultureInfo.InvariantCulture);
                    record.Number = int.Parse(args[5]);
                    // This is set before the PROPERTY=VALUE loop, so a later argument such as
                    // TradeStatus=... overrides it.
                    record.TradeStatus = TradeStatus.WaitBuyerPay;
                    for (int i = 6; i < args.Length; i++)
                    {
                        // The name is the text before the first '=' and the value is everything
                        // after it, so Subject=a=b sets Subject to "a=b". A name that is not a
                        // public TradeRecord property gives null here and then a
                        // NullReferenceException.
                        PropertyInfo property = typeof(TradeRecord).GetProperty(args[i].Split('=')[0]);
                        string value = args[i].Substring(args[i].IndexOf('=') + 1);
                        // Enum properties take a member name matched case-insensitively; other
                        // types go through Convert.ChangeType with the invariant culture.
                        property.SetValue(record, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, value, true)
                            : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                    TradeRecords.CreateTradeRecord(record);
                    // Prints the record as read back by its OrderNumber, so the output shows what
                    // the store holds after the insert rather than the object just built.
                    Print(TradeRecords.GetTradeRecord(record.OrderNumber));
                    break;
                case "status":
                    TradeRecords.SetTradeStatus(args[1], Parse<TradeStatus>(args[2]), args[3]);
                    Print(TradeRecords.GetTradeRecord(args[1]));
                    break;
                case "get":
                    Print(TradeRecords.GetTradeRecord(args[1]));
                    break;
                case "relative":
                    Print(TradeRecords.GetTradeRecordByRelativeItemID(int.Parse(args[1]), Parse<TradeType>(args[2]), int.Parse(args[3])));
                    break;
                case "list":
                    TradeQuery query = new TradeQuery();
                    query.UserID = int.Parse(args[1]);
                    query.TradeStatusGroup = Parse<TradeStatusGroup>(args[2]);
                    query.TradeTypeGroup = Parse<TradeTypeGroup>(args[3]);
                    query.PageIndex = int.Parse(args[4]);
                    query.PageSize = int.Parse(args[5]);
                    // TotalRecords comes from the set itself, while Records holds only the
                    // requested page, so the two can differ.
                    PagingDataSet<TradeRecord> records = TradeRecords.GetTradeRecords(query);
                    Console.WriteLine("TotalRecords: " + records.TotalRecords);
                    foreach (TradeRecord item in records.Records)
                        Print(item);
                    break;
                case "delete":
                    TradeRecords.DeleteTradeRecord(args[1]);
                    // Reading the record after deleting it shows whether it is gone.
                    Print(TradeRecords.GetTradeRecord(args[1]));
                    break;
                case "payurl":
                    Console.WriteLine(TradeRecords.ResolvePayUrl(TradeRecords.GetTradeRecord(args[1])));
                    break;
                case "notifylog":
                    TradeRecords.CreateNotifyLog(args[1], args[2], args[3]);
                    Console.WriteLine("notify log written");
                    break;
                case "urls":
                    UserType userType = Parse<UserType>(args[1]);
                    // The All members are passed as their integer values, the form
                    // ManageTradeRecords takes.
                    Console.WriteLine(PayUrls.Instance().ManageTradeRecords(userType, args[2], (int)TradeTypeGroup.All, (int)TradeStatusGroup.All));
                    Console.WriteLine(PayUrls.Instance().DepositMoney(userType, args[2]));
                    Console.WriteLine(PayUrls.Instance().DrawMoney(userType, args[2]));
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            return 0;
        }

        /// <summary>
        /// Matches the member name case-insensitively. Enum.Parse also accepts a numeric string,
        /// and an unknown name throws ArgumentException.
        /// </summary>
        private static T Parse<T>(string name)
        {
            return (T)Enum.Parse(typeof(T), name, true);
        }

        /// <summary>
        /// Writes one "Name: value" line per public property, in the order reflection returns them,
        /// then a blank line so that list output keeps records apart. A null record prints (no
        /// trade).
        /// </summary>
        private static void Print(TradeRecord record)
        {
            if (record == null)
            {
                Console.WriteLine("(no trade)");
                return;
            }
            foreach (PropertyInfo property in typeof(TradeRecord).GetProperties())
                Console.WriteLine("{0}: {1}", property.Name, property.GetValue(record));
            Console.WriteLine();
        }
    }
}
