// A plain stand-in for SQL Server, not SQL Server itself. It speaks just enough TDS 7.4 on
// 127.0.0.1 for Microsoft.Data.SqlClient 2.1.4 to log in, run SQL batches and sp_executesql and
// read typed rows, and hands the SQL to SQLite: one in-memory database per Initial Catalog, kept
// while the server runs. No TLS, no MARS, no transactions; the login password is never read.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off).
        private static readonly byte[] PreloginAnswer = { 0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 };
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int PacketSize = 8000;
        private const string ServerName = "SqlServerStandIn";
        private readonly TcpListener listener;
        private readonly Dictionary<string, SqliteConnection> databases = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);

        // The TDS type, its length (bytes; for nchar and nvarchar the maximum), precision and scale of a result column.
        private record Column(byte Tds, int Size, byte Precision = 0, byte Scale = 0);

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14330);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1 at the port (0 takes a free one) and serves each client on its own thread.</summary>
        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                SqliteConnection? database = null;
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(stream, out byte type);
                        MemoryStream answer = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(answer);
                        if (type == 0x12)
                        {
                            writer.Write(PreloginAnswer);
                        }
                        else if (type == 0x10)
                        {
                            database = Login(message, writer);
                        }
                        else
                        {
                            Execute(database!, type == 0x03, message, writer);
                        }
                        Send(stream, answer.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] answer)
        {
            for (int offset = 0, packetId = 1; offset < answer.Length; offset += PacketSize - 8, packetId++)
            {
                int length = Math.Min(PacketSize - 8, answer.Length - offset);
                byte status = (byte)(offset + length == answer.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packetId, 0 });
                stream.Write(answer, offset, length);
            }
        }

        private SqliteConnection Login(byte[] login, BinaryWriter writer)
        {
            // Only the catalog is taken from the login record; the user name is not read either,
            // so every login is accepted, unlike SQL Server, which rejects unknown credentials.
            string catalog = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            SqliteConnection? database;
            lock (databases)
            {
                if (!databases.TryGetValue(catalog, out database))
                {
                    database = new SqliteConnection("Data Source=:memory:");
                    database.Open();
                    // A catalog seen for the first time gets a new empty in-memory SQLite
                    // database, so any Initial Catalog opens, whereas SQL Server fails the login
                    // for a database that does not exist.
                    databases.Add(catalog, database);
                }
            }
            EnvChange(writer, 1, catalog, "master");
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write((byte)7);
            writer.Write((byte)5);
            writer.Write(Collation);
            writer.Write((byte)0);
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + 2 * ServerName.Length));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(writer, ServerName);
            writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            EnvChange(writer, 4, PacketSize.ToString(), "4096");
            Done(writer, 0xFD, 0, 0, 0);
            return database;
        }

        private static void Execute(SqliteConnection database, bool rpc, byte[] message, BinaryWriter writer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            byte last = rpc ? (byte)0xFE : (byte)0xFD;
            lock (database)
            {
                try
                {
                    SqliteCommand command = database.CreateCommand();
                    if (rpc)
                    {
                        // sp_executesql, named by its procedure id after 0xFFFF; then the option flags.
                        reader.ReadBytes(reader.ReadUInt16() == 0xFFFF ? 4 : 2);
                        for (int index = 0; reader.BaseStream.Position < message.Length; index++)
                        {
                            string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                            reader.ReadByte();
                            object? value = ReadValue(reader);
                            // The statement comes first, then its declaration text, then the parameters.
                            if (index == 0)
                            {
                                command.CommandText = (string)value!;
                            }
                            else if (index > 1)
                            {
                                // Values are bound with the types they were sent in and the
                                // declaration text at index 1 is skipped, whereas SQL Server
                                // converts each parameter to the type declared there.
                                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                            }
                        }
                    }
                    else
                    {
                        command.CommandText = Encoding.Unicode.GetString(reader.ReadBytes(message.Length));
                    }
                    int changesBefore = SQLitePCL.raw.sqlite3_total_changes(database.Handle);
                    using (SqliteDataReader result = command.ExecuteReader())
                    {
                        do
                        {
                            if (result.FieldCount > 0)
                            {
                                WriteResult(database, result, writer, done);
                            }
                        } while (result.NextResult());
                        if (result.RecordsAffected >= 0)
                        {
                            Done(writer, done, 0x11, 0, SQLitePCL.raw.sqlite3_total_changes(database.Handle) - changesBefore);
                        }
                    }
                    if (rpc)
                    {
                        writer.Write((byte)0x79);
                        writer.Write(0);
                    }
                    Done(writer, last, 0, 0, 0);
                }
                catch (Exception exception)
                {
                    // Any failure drops what was already written for this request and reports
                    // error number 50000, state 1, class 16 with the exception's message, whereas
                    // SQL Server sends its own number for each kind of error.
                    writer.BaseStream.SetLength(0);
                    writer.Write((byte)0xAA);
                    writer.Write((ushort)(14 + 2 * (exception.Message.Length + ServerName.Length)));
                    writer.Write(50000);
                    writer.Write((byte)1);
                    writer.Write((byte)16);
                    writer.Write((ushort)exception.Message.Length);
                    writer.Write(Encoding.Unicode.GetBytes(exception.Message));
                    BVarChar(writer, ServerName);
                    BVarChar(writer, "");
                    writer.Write(0);
                    Done(writer, last, 0x02, 0, 0);
                }
            }
        }

        // One RPC parameter value as SqlParameter.AddWithValue sends it; null for NULL.
        private static object? ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7 || type == 0xEF)
            {
                reader.ReadBytes(7);
                ushort byteLength = reader.ReadUInt16();
                return byteLength == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(byteLength));
            }
            reader.ReadByte();
            byte precision = 0, scale = 0;
            if (type == 0x6A || type == 0x6C)
            {
                precision = reader.ReadByte();
                scale = reader.ReadByte();
            }
            byte length = reader.ReadByte();
            if (length == 0)
            {
                return null;
            }
            switch (type)
            {
                case 0x26:
                    return length == 1 ? reader.ReadByte() : length == 2 ? reader.ReadInt16() : length == 4 ? reader.ReadInt32() : reader.ReadInt64();
                case 0x68:
                    return reader.ReadByte() != 0;
                case 0x6D:
                    return length == 4 ? reader.ReadSingle() : reader.ReadDouble();
                case 0x6F:
                    return new SqlDateTime(reader.ReadInt32(), reader.ReadInt32()).Value;
                case 0x6A:
                case 0x6C:
                    bool positive = reader.ReadByte() == 1;
                    int[] data = new int[4];
                    for (int index = 0; index < (length - 1) / 4; index++)
                    {
                        data[index] = reader.ReadInt32();
                    }
                    return new SqlDecimal(precision, scale, positive, data).Value;
                default:
                    // Other parameter types, such as binary or uniqueidentifier values, throw
                    // here, though SQL Server accepts them.
                    throw new NotSupportedException("The SQL Server stand-in takes no parameter of TDS type 0x" + type.ToString("X2"));
            }
        }

        private static void WriteResult(SqliteConnection database, SqliteDataReader result, BinaryWriter writer, byte done)
        {
            DataTable schema = result.GetSchemaTable();
            List<object[]> rows = new List<object[]>();
            while (result.Read())
            {
                object[] row = new object[result.FieldCount];
                result.GetValues(row);
                rows.Add(row);
            }
            writer.Write((byte)0x81);
            writer.Write((ushort)result.FieldCount);
            Column[] columns = new Column[result.FieldCount];
            for (int index = 0; index < columns.Length; index++)
            {
                columns[index] = ColumnType(database, schema.Rows[index], rows.Select(row => row[index]));
                writer.Write(0);
                writer.Write((ushort)0x0009);
                writer.Write(columns[index].Tds);
                if (columns[index].Tds >= 0xE7)
                {
                    writer.Write((ushort)columns[index].Size);
                    writer.Write(Collation);
                }
                else
                {
                    writer.Write((byte)columns[index].Size);
                }
                if (columns[index].Tds == 0x6A)
                {
                    writer.Write(columns[index].Precision);
                    writer.Write(columns[index].Scale);
                }
                BVarChar(writer, result.GetName(index));
            }
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int index = 0; index < columns.Length; index++)
                {
                    WriteValue(writer, columns[index], row[index]);
                }
            }
            Done(writer, done, 0x11, 0xC1, rows.Count);
        }

        // SQL Server's type for a result column: from the declared type of its base table column, else from its values.
        private static Column ColumnType(SqliteConnection database, DataRow info, IEnumerable<object> values)
        {
            SqliteCommand pragma = database.CreateCommand();
            pragma.CommandText = "SELECT type FROM pragma_table_info($table) WHERE name = $column";
            pragma.Parameters.AddWithValue("$table", info["BaseTableName"]);
            pragma.Parameters.AddWithValue("$column", info["BaseColumnName"]);
            Match declared = Regex.Match(pragma.ExecuteScalar() as string ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
            int size = declared.Groups[2].Success ? int.Parse(declared.Groups[2].Value) : 0;
            switch (declared.Groups[1].Value.ToUpperInvariant())
            {
                case "INT": return new Column(0x26, 4);
                case "SMALLINT": return new Column(0x26, 2);
                case "TINYINT": return new Column(0x26, 1);
                case "BIGINT": return new Column(0x26, 8);
                case "BIT": return new Column(0x68, 1);
                case "FLOAT":
                // REAL gets the same 8-byte float column as FLOAT, so it reads back as double,
                // whereas SQL Server sends real as a 4-byte float.
                case "REAL": return new Column(0x6D, 8);
                case "DECIMAL":
                case "NUMERIC": return new Column(0x6A, 17, (byte)(size > 0 ? size : 18), (byte)(declared.Groups[3].Success ? int.Parse(declared.Groups[3].Value) : 0));
                case "DATETIME": return new Column(0x6F, 8);
                case "CHAR":
                case "NCHAR": return new Column(0xEF, 2 * Math.Max(size, 1));
                case "VARCHAR":
                case "NVARCHAR":
                // VARCHAR and TEXT columns are sent as UTF-16 text of up to 8000 bytes, while SQL
                // Server returns varchar as single-byte text.
                case "TEXT": return new Column(0xE7, 8000);
            }
            object? first = values.FirstOrDefault(value => value is not DBNull);
            if (first is long)
            {
                return new Column(0x26, values.Any(value => value is long number && (number < int.MinValue || number > int.MaxValue)) ? 8 : 4);
            }
            return first is double ? new Column(0x6D, 8) : new Column(0xE7, 8000);
        }

        private static void WriteValue(BinaryWriter writer, Column column, object value)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (value is DBNull)
            {
                if (column.Tds >= 0xE7)
                {
                    writer.Write((ushort)0xFFFF);
                }
                else
                {
                    writer.Write((byte)0);
                }
                return;
            }
            switch (column.Tds)
            {
                case 0x26:
                case 0x68:
                    writer.Write((byte)column.Size);
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value, invariant)), 0, column.Size);
                    break;
                case 0x6D:
                    writer.Write((byte)8);
                    writer.Write(Convert.ToDouble(value, invariant));
                    break;
                case 0x6A:
                    SqlDecimal number = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(value, invariant)), column.Precision, column.Scale);
                    writer.Write((byte)17);
                    writer.Write((byte)(number.IsPositive ? 1 : 0));
                    foreach (int part in number.Data)
                    {
                        writer.Write(part);
                    }
                    break;
                case 0x6F:
                    SqlDateTime date = new SqlDateTime(Convert.ToDateTime(value, invariant));
                    writer.Write((byte)8);
                    writer.Write(date.DayTicks);
                    writer.Write(date.TimeTicks);
                    break;
                default:
                    string text = Convert.ToString(value, invariant)!;
                    byte[] bytes = Encoding.Unicode.GetBytes(column.Tds == 0xEF ? text.PadRight(column.Size / 2) : text);
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                    break;
            }
        }

        private static void EnvChange(BinaryWriter writer, byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            writer.Write(type);
            BVarChar(writer, newValue);
            BVarChar(writer, oldValue);
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter writer, byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }
    }
}
