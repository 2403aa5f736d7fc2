// Stand-in for SQL Server, which these machines lack: a TDS listener on 127.0.0.1 that speaks the
// part of TDS 7.4 that Mono's SqlClient uses (PRELOGIN without encryption, LOGIN7, RPC calls by
// procedure name and sp_executesql) and hands the data work to SQLite (Mono.Data.Sqlite) in one
// database file. The stored procedures of sql/Pay.sql stand here as SQLite statements.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SpaceBuilder.Pay.Stubs
{
    public class SqlServerStub
    {
        private const int PacketSize = 4096;
        private const string TradeColumns = "OrderNumber, UserID, SellerUserID, Seller, SellerPayAccount, BuyerUserID, Buyer, BuyerPayAccount, "
            + "TradeType, RelativeItemID, Subject, Body, Price, Number, TradeDescription, TradeStatus, PayType, PayLog";

        private static readonly string[] Schema = {
            "CREATE TABLE IF NOT EXISTS wl_UserTradeRecords (OrderNumber NVARCHAR(64) PRIMARY KEY, UserID INTEGER, SellerUserID INTEGER, "
                + "Seller NVARCHAR(256), SellerPayAccount NVARCHAR(256), BuyerUserID INTEGER, Buyer NVARCHAR(256), BuyerPayAccount NVARCHAR(256), "
                + "TradeType SMALLINT, RelativeItemID INTEGER, Subject NVARCHAR(256), Body NVARCHAR(512), Price FLOAT, Number INTEGER, "
                + "TradeDescription NVARCHAR(512), TradeStatus SMALLINT, PayType SMALLINT, PayLog NVARCHAR(3000), "
                + "CreateDate DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')))",
            "CREATE TABLE IF NOT EXISTS wl_Temp_PayLogs (OrderNumber NVARCHAR(64), Action NVARCHAR(64), RawUrl NTEXT)",
            "CREATE TABLE IF NOT EXISTS wl_UserStatistics (UserID INTEGER PRIMARY KEY, RMBMoney FLOAT NOT NULL DEFAULT 0, PrepayRMBMoney FLOAT NOT NULL DEFAULT 0)"
        };

        private static readonly Dictionary<string, string> Procedures = new Dictionary<string, string> {
            { "wl_UserTradeRecord_SetTradeStatus", "UPDATE wl_UserTradeRecords SET TradeStatus = @TradeStatus, PayLog = @PayLog WHERE OrderNumber = @OrderNumber" },
            { "wl_UserTradeRecord_Get", "SELECT * FROM wl_UserTradeRecords WHERE OrderNumber = @OrderNumber" },
            { "wl_UserTradeRecord_GetOrderNumberByRelativeItemID", "SELECT OrderNumber FROM wl_UserTradeRecords WHERE RelativeItemID = @RelativeItemID "
                + "AND TradeType = @TradeType AND BuyerUserID = @BuyerUserID ORDER BY CreateDate DESC LIMIT 1" },
            { "wl_UserStatistics_ChangeRMBMoney", "INSERT INTO wl_UserStatistics (UserID, RMBMoney) VALUES (@UserID, @Amount) "
                + "ON CONFLICT (UserID) DO UPDATE SET RMBMoney = RMBMoney + @Amount" },
            { "wl_UserStatistics_ChangePrepayRMBMoney", "INSERT INTO wl_UserStatistics (UserID, PrepayRMBMoney) VALUES (@UserID, @Amount) "
                + "ON CONFLICT (UserID) DO UPDATE SET PrepayRMBMoney = PrepayRMBMoney + @Amount" }
        };

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // VERSION, ENCRYPTION (2: not supported), INSTOPT and MARS options, then their data.
        private static readonly byte[] PreloginReply = {
            0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
            14, 0, 0, 0, 0, 0, 2, 0, 0 };

        private readonly TcpListener listener;
        private readonly SqliteConnection database;

        public SqlServerStub(int port, string databaseFile)
        {
            database = new SqliteConnection("Data Source=" + databaseFile);
            database.Open();
            foreach (string sql in Schema)
                Query(sql, new List<KeyValuePair<string, object>>());
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                            writer.Write(PreloginReply);
                        else if (type == 0x10)
                        {
                            // Any LOGIN7 is answered with a successful login, without reading the
                            // user name or password, in this stub, unlike SQL Server, which checks
                            // the credentials and refuses a bad login.
                            string name = "SQL Server stand-in";
                            writer.Write((byte)0xAD);
                            writer.Write((ushort)(10 + name.Length * 2));
                            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            WriteBVarChar(writer, name);
                            writer.Write(new byte[] { 14, 0, 0, 0 });
                            // ENVCHANGE: the default collation, which the client sends with strings
                            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                            writer.Write(Collation);
                            writer.Write((byte)0);
                            WriteDone(writer, 0xFD, 0, 0);
                        }
                        else if (type == 0x03)
                            HandleRpc(message, writer);
                        // Message types other than PRELOGIN, LOGIN7 and RPC, such as an SQL batch,
                        // get an empty reply in this stub, unlike SQL Server, which runs the batch
                        // and returns its results.
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetID = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                byte[] header = { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetID++, 0 };
                stream.Write(header, 0, header.Length);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        private void HandleRpc(byte[] message, BinaryWriter writer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32(); // ALL_HEADERS
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength != 0xFFFF ? new string(reader.ReadChars(nameLength))
                : reader.ReadUInt16() == 10 ? "sp_executesql" : "";
            procedure = procedure.Substring(procedure.LastIndexOf('.') + 1);
            reader.ReadUInt16(); // option flags

            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            List<int> outputs = new List<int>();
            try
            {
                while (reader.BaseStream.Position < message.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    if ((reader.ReadByte() & 1) != 0)
                        outputs.Add(parameters.Count);
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
                }
                Dictionary<string, object> values = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> parameter in parameters)
                    values[parameter.Key] = parameter.Value;
                DataTable result = Run(procedure, parameters, values);

                if (result.Columns.Count > 0)
                {
                    WriteTable(writer, result);
                    WriteDone(writer, 0xFF, 0x10, result.Rows.Count);
                }
                // Output parameters come back as 4-byte ints holding the value the client sent,
                // except @TotalRecords, which Run sets for wl_UserTradeRecords_GetSet, in this
                // stub, unlike SQL Server, which returns each with its declared type and the value
                // the procedure assigned.
                foreach (int ordinal in outputs)
                {
                    // RETURNVALUE of an int output parameter
                    writer.Write((byte)0xAC);
                    writer.Write((ushort)ordinal);
                    WriteBVarChar(writer, parameters[ordinal].Key);
                    writer.Write(new byte[] { 1, 0, 0, 0, 0, 1, 0, 0x26, 4 });
                    WriteValue(writer, 0x26, 4, values[parameters[ordinal].Key]);
                }
                WriteDone(writer, 0xFE, 0, 0);
            }
            catch (Exception e)
            {
                writer.BaseStream.SetLength(0);
                string text = e.Message;
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 1 + 4));
                // Every failure is reported as error 50000, severity 16, with the exception's
                // message, in this stub, unlike SQL Server, which gives each error its own number,
                // such as 2812 for a stored procedure it cannot find.
                writer.Write(50000);
                writer.Write(new byte[] { 1, 16 });
                writer.Write((ushort)text.Length);
                writer.Write(text.ToCharArray());
                writer.Write(new byte[] { 0, 0 });
                writer.Write(0);
                WriteDone(writer, 0xFE, 2, 0);
            }
        }

        private DataTable Run(string procedure, List<KeyValuePair<string, object>> parameters, Dictionary<string, object> values)
        {
            string sql;
            switch (procedure)
            {
                case "sp_executesql":
                    return Query((string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2));
                case "wl_UserTradeRecord_CreateDelete":
                    if (Convert.ToInt32(values["@Action"]) == 0)
                        return Query("INSERT INTO wl_UserTradeRecords (" + TradeColumns + ") VALUES (@" + TradeColumns.Replace(", ", ", @") + ")", parameters);
                    return Query("DELETE FROM wl_UserTradeRecords WHERE OrderNumber = @OrderNumber", parameters);
                case "wl_UserTradeRecords_GetSet":
                    // @SqlPopulate selects the order numbers; SQLite takes it without the isolation
                    // level, the owner prefix, and with Top n as LIMIT n.
                    sql = Regex.Replace((string)values["@SqlPopulate"], @"SET Transaction Isolation Level Read UNCOMMITTED|\w+\.(?=wl_)", "", RegexOptions.IgnoreCase);
                    Match top = Regex.Match(sql, @"\bTop\s+(\d+)", RegexOptions.IgnoreCase);
                    if (top.Success)
                        sql = sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
                    DataTable orderNumbers = Query(sql, new List<KeyValuePair<string, object>>());
                    values["@TotalRecords"] = orderNumbers.Rows.Count;

                    int pageSize = Convert.ToInt32(values["@PageSize"]);
                    int first = Convert.ToInt32(values["@PageIndex"]) * pageSize;
                    DataTable page = Query("SELECT * FROM wl_UserTradeRecords WHERE 0", parameters);
                    for (int i = first; i < Math.Min(first + pageSize, orderNumbers.Rows.Count); i++)
                    {
                        List<KeyValuePair<string, object>> orderNumber = new List<KeyValuePair<string, object>> {
                            new KeyValuePair<string, object>("@OrderNumber", orderNumbers.Rows[i][0]) };
                        foreach (DataRow row in Query(Procedures["wl_UserTradeRecord_Get"], orderNumber).Rows)
                            page.Rows.Add(row.ItemArray);
                    }
                    return page;
                default:
                    if (!Procedures.TryGetValue(procedure, out sql))
                        throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
                    return Query(sql, parameters);
            }
        }

        private DataTable Query(string sql, List<KeyValuePair<string, object>> parameters)
        {
            lock (database)
            {
                using (SqliteCommand command = new SqliteCommand(sql, database))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    DataTable table = new DataTable();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            table.Rows.Add(row);
                        }
                    }
                    return table;
                }
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x6D: // FLTN
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    if (length == 0)
                        return DBNull.Value;
                    if (type == 0x6D)
                        return reader.ReadDouble();
                    return length == 2 ? reader.ReadInt16() : (object)reader.ReadInt32();
                case 0xE7: // NVARCHAR, nvarchar(max) as PLP
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(Collation.Length);
                    if (maxLength != 0xFFFF)
                    {
                        ushort size = reader.ReadUInt16();
                        return size == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(reader.ReadBytes(size));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return DBNull.Value;
                    MemoryStream text = new MemoryStream();
                    for (int chunk; (chunk = reader.ReadInt32()) != 0; )
                        text.Write(reader.ReadBytes(chunk), 0, chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0x63: // NTEXT
                    reader.ReadInt32();
                    reader.ReadBytes(Collation.Length);
                    int textSize = reader.ReadInt32();
                    return textSize == -1 ? DBNull.Value : (object)Encoding.Unicode.GetString(reader.ReadBytes(textSize));
                default:
                    // Parameters other than int, float, nvarchar and ntext fail with an error
                    // reply in this stub, unlike SQL Server, which accepts every TDS data type.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private static void WriteTable(BinaryWriter writer, DataTable table)
        {
            writer.Write((byte)0x81); // COLMETADATA
            writer.Write((ushort)table.Columns.Count);
            // Every column is described as nullable, integers as 8-byte INTN and strings as
            // nvarchar(max), in this stub, unlike SQL Server, which describes each column by its
            // declared type, length and nullability.
            foreach (DataColumn column in table.Columns)
            {
                writer.Write(0);
                writer.Write((ushort)1); // nullable
                byte type = TypeOf(column);
                writer.Write(type);
                if (type == 0xE7)
                {
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                }
                else
                    writer.Write((byte)8);
                WriteBVarChar(writer, column.ColumnName);
            }
            foreach (DataRow row in table.Rows)
            {
                writer.Write((byte)0xD1); // ROW
                foreach (DataColumn column in table.Columns)
                    WriteValue(writer, TypeOf(column), 8, row[column]);
            }
        }

        private static byte TypeOf(DataColumn column)
        {
            switch (Type.GetTypeCode(column.DataType))
            {
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    return 0x26; // INTN
                case TypeCode.Double:
                    return 0x6D; // FLTN
                case TypeCode.DateTime:
                    return 0x6F; // DATETIMN
                default:
                    return 0xE7; // NVARCHAR(max)
            }
        }

        private static void WriteValue(BinaryWriter writer, byte type, byte size, object value)
        {
            if (type == 0xE7)
            {
                if (value == DBNull.Value)
                {
                    writer.Write(ulong.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                writer.Write(0);
                return;
            }
            if (value == DBNull.Value)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write(size);
            if (type == 0x6D)
                writer.Write(Convert.ToDouble(value));
            else if (type == 0x6F)
            {
                DateTime date = (DateTime)value;
                writer.Write((int)(date.Date - new DateTime(1900, 1, 1)).TotalDays);
                writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (size == 4)
                writer.Write(Convert.ToInt32(value));
            else
                writer.Write(Convert.ToInt64(value));
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(text.ToCharArray());
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
