// Stand-in for Microsoft SQL Server, which is not on these machines and which no registry serves:
// the TDS 7.4 side of it, without encryption, as System.Data.SqlClient speaks it. Only what this
// project sends is understood; Database answers the statements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A column of a table or of a result set. Type is one of int, bit, decimal, datetime,
    /// nvarchar and uniqueidentifier.
    /// </summary>
    public class Column
    {
        public string Name;
        public string Type;
        public byte Precision = 18;
        public byte Scale;
        public int Length = 4000;
        public bool Identity;

        public Column(string name, string type)
        {
            Name = name;
            Type = type;
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 and serves each connection on its own thread.
    /// </summary>
    public class TdsServer
    {
        private const byte SqlBatch = 1, Rpc = 3, Reply = 4, Login7 = 16, BulkLoad = 7, PreLogin = 18;
        private const ushort DoneMore = 1, DoneError = 2, DoneCount = 16;
        /// <summary>
        /// One fixed collation is announced at login and for every nvarchar column, where SQL
        /// Server sends the server's and each column's own collation.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private readonly Database _database;
        private TcpListener _listener;

        public TdsServer(Database database)
        {
            _database = database;
        }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string bulkTable = null;
                try
                {
                    while (true)
                    {
                        byte type;
                        var message = ReadMessage(stream, out type);
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == PreLogin)
                            WritePreLogin(writer);
                        else if (type == Login7)
                            WriteLoginAck(writer);
                        else
                        {
                            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                            if (type != BulkLoad)
                                reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
                            // There is no transaction isolation or rollback here: every change is
                            // applied at once, under one lock shared by all connections.
                            lock (_database)
                            {
                                if (type == SqlBatch)
                                    bulkTable = Batch(new string(reader.ReadChars((message.Length - (int)reader.BaseStream.Position) / 2)), writer);
                                else if (type == Rpc)
                                    Call(reader, writer);
                                else if (type == BulkLoad)
                                    Bulk(reader, writer, bulkTable);
                                else
                                    WriteError(writer, "Unsupported message type " + type, 0xFD);
                            }
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static void WriteMessage(Stream stream, byte[] message)
        {
            // Replies are always cut into 4096-byte packets, whatever packet size the login asked
            // for, where SQL Server confirms a packet size and uses it.
            const int size = 4096 - 8;
            byte packet = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(size, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
            stream.Flush();
        }

        private static void WritePreLogin(BinaryWriter writer)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), then the data.
            byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (var option in options)
                writer.Write(option);
        }

        /// <summary>
        /// The login's user, password and database are not read, so every login succeeds and the
        /// database is always reported as master. SQL Server checks the credentials and switches to
        /// the requested database.
        /// </summary>
        private static void WriteLoginAck(BinaryWriter writer)
        {
            WriteEnvChange(writer, 1, "master");
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + Collation.Length));
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);
            string name = "SqlServerStandIn";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + name.Length * 2));
            writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
            writer.Write(name.ToCharArray());
            writer.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(writer, 0xFD, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter writer, byte type, string value)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + value.Length * 2));
            writer.Write(type);
            writer.Write((byte)value.Length);
            writer.Write(value.ToCharArray());
            writer.Write((byte)0);
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static void WriteError(BinaryWriter writer, string text, byte doneToken)
        {
            string server = "SqlServerStandIn";
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // Every error carries number 50000, state 1 and severity 16, whatever its cause, where
            // SQL Server sends the number, state and class of the specific error.
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)text.Length);
            writer.Write(text.ToCharArray());
            writer.Write((byte)server.Length);
            writer.Write(server.ToCharArray());
            writer.Write((byte)0);
            writer.Write(0);
            WriteDone(writer, doneToken, DoneError, 0);
        }

        /// <summary>
        /// Answers a SQL batch; returns the table that an "insert bulk" statement names, so that the
        /// bulk load message that follows goes there.
        /// </summary>
        private string Batch(string text, BinaryWriter writer)
        {
            try
            {
                var results = _database.Batch(text);
                for (int i = 0; i < results.Length; i++)
                    WriteResult(writer, results[i], 0xFD, (ushort)(i < results.Length - 1 ? DoneMore : 0));
                if (results.Length == 0)
                    WriteDone(writer, 0xFD, 0, 0);
                return Database.InsertBulkTable(text);
            }
            catch (Exception e)
            {
                WriteError(writer, e.Message, 0xFD);
                return null;
            }
        }

        /// <summary>
        /// An RPC: a stored procedure called by name, or sp_executesql (procedure id 10) whose first
        /// parameter is the statement.
        /// </summary>
        private void Call(BinaryReader reader, BinaryWriter writer)
        {
            try
            {
                int nameLength = reader.ReadUInt16();
                string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(reader.ReadChars(nameLength));
                reader.ReadUInt16();
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                string statement = null;
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    // The parameter status flags are skipped, so output parameters are never sent
                    // back, unlike SQL Server, which returns their values after the result.
                    reader.ReadByte();
                    var value = ReadValue(reader, ReadTypeInfo(reader, name));
                    if (procedure == "sp_executesql" && statement == null)
                        statement = (string)value;
                    else
                        parameters[name] = value;
                }
                var result = _database.Call(statement ?? procedure, parameters);
                WriteResult(writer, result, 0xFF, DoneMore);
                // The return status is always 0, where SQL Server returns the value that the
                // procedure returns.
                writer.Write((byte)0x79);
                writer.Write(0);
                WriteDone(writer, 0xFE, 0, 0);
            }
            catch (Exception e)
            {
                WriteError(writer, e.Message, 0xFE);
            }
        }

        private void Bulk(BinaryReader reader, BinaryWriter writer, string table)
        {
            try
            {
                if (reader.ReadByte() != 0x81)
                    throw new InvalidDataException("The bulk load does not start with its column metadata");
                var columns = new Column[reader.ReadUInt16()];
                for (int i = 0; i < columns.Length; i++)
                {
                    reader.ReadBytes(6);
                    var column = ReadTypeInfo(reader, null);
                    column.Name = new string(reader.ReadChars(reader.ReadByte()));
                    columns[i] = column;
                }
                var rows = new List<object[]>();
                while (reader.ReadByte() == 0xD1)
                {
                    var row = new object[columns.Length];
                    for (int i = 0; i < columns.Length; i++)
                        row[i] = ReadValue(reader, columns[i]);
                    rows.Add(row);
                }
                _database.Insert(table, columns, rows);
                WriteDone(writer, 0xFD, DoneCount, rows.Count);
            }
            catch (Exception e)
            {
                WriteError(writer, e.Message, 0xFD);
            }
        }

        private static void WriteResult(BinaryWriter writer, Result result, byte doneToken, ushort status)
        {
            if (result.Columns != null)
            {
                writer.Write((byte)0x81);
                writer.Write((ushort)result.Columns.Length);
                foreach (var column in result.Columns)
                {
                    writer.Write(0);
                    // Every column is flagged nullable: SqlClient reads a column that is not as the
                    // fixed-length type, without the length byte that these types carry.
                    writer.Write((ushort)(column.Identity ? 0x11 : 0x09));
                    WriteTypeInfo(writer, column);
                    writer.Write((byte)column.Name.Length);
                    writer.Write(column.Name.ToCharArray());
                }
                foreach (var row in result.Rows)
                {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                        WriteValue(writer, result.Columns[i], row[i]);
                }
            }
            WriteDone(writer, doneToken, (ushort)(status | DoneCount), result.Count);
        }

        private static void WriteTypeInfo(BinaryWriter writer, Column column)
        {
            switch (column.Type)
            {
                case "int": writer.Write(new byte[] { 0x26, 4 }); break;
                case "bit": writer.Write(new byte[] { 0x68, 1 }); break;
                case "datetime": writer.Write(new byte[] { 0x6F, 8 }); break;
                case "uniqueidentifier": writer.Write(new byte[] { 0x24, 16 }); break;
                // SqlClient writes every decimal as a sign and 16 bytes, so the length is always 17.
                case "decimal": writer.Write(new byte[] { 0x6A, 17, column.Precision, column.Scale }); break;
                case "nvarchar":
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)(column.Length * 2));
                    writer.Write(Collation);
                    break;
                default: throw new NotSupportedException("Column type " + column.Type);
            }
        }

        private static Column ReadTypeInfo(BinaryReader reader, string name)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: reader.ReadByte(); return new Column(name, "int");
                case 0x68: reader.ReadByte(); return new Column(name, "bit");
                case 0x6F: reader.ReadByte(); return new Column(name, "datetime");
                case 0x24: reader.ReadByte(); return new Column(name, "uniqueidentifier");
                case 0x6A:
                case 0x6C:
                    reader.ReadByte();
                    return new Column(name, "decimal") { Precision = reader.ReadByte(), Scale = reader.ReadByte() };
                case 0xE7:
                    var column = new Column(name, "nvarchar") { Length = reader.ReadUInt16() / 2 };
                    reader.ReadBytes(5);
                    return column;
                // Types outside these, such as varchar or float, are refused here, though SQL
                // Server supports them.
                default: throw new NotSupportedException(string.Format("TDS type 0x{0:X2}", type));
            }
        }

        private static void WriteValue(BinaryWriter writer, Column column, object value)
        {
            if (value == null)
            {
                if (column.Type == "nvarchar")
                    writer.Write((ushort)0xFFFF);
                else
                    writer.Write((byte)0);
                return;
            }
            switch (column.Type)
            {
                case "int": writer.Write((byte)4); writer.Write((int)value); break;
                case "bit": writer.Write((byte)1); writer.Write((bool)value); break;
                case "uniqueidentifier": writer.Write((byte)16); writer.Write(((Guid)value).ToByteArray()); break;
                case "nvarchar":
                    writer.Write((ushort)(((string)value).Length * 2));
                    writer.Write(((string)value).ToCharArray());
                    break;
                case "datetime":
                    var date = (DateTime)value;
                    writer.Write((byte)8);
                    writer.Write((date.Date - BaseDate).Days);
                    writer.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond));
                    break;
                case "decimal":
                    // Math.Round rounds a midpoint to even, so 2.125 at scale 2 gives 2.12 where
                    // SQL Server gives 2.13. A value beyond the column's precision is also sent
                    // on, where SQL Server raises an overflow error.
                    var unscaled = new BigInteger(Math.Round((decimal)value, column.Scale) * (decimal)BigInteger.Pow(10, column.Scale));
                    writer.Write((byte)17);
                    writer.Write((byte)(unscaled.Sign < 0 ? 0 : 1));
                    var bytes = new byte[16];
                    BigInteger.Abs(unscaled).ToByteArray(true).CopyTo(bytes, 0);
                    writer.Write(bytes);
                    break;
            }
        }

        private static object ReadValue(BinaryReader reader, Column column)
        {
            if (column.Type == "nvarchar")
            {
                int size = reader.ReadUInt16();
                return size == 0xFFFF ? null : new string(reader.ReadChars(size / 2));
            }
            int length = reader.ReadByte();
            if (length == 0)
                return null;
            switch (column.Type)
            {
                case "int": return reader.ReadInt32();
                case "bit": return reader.ReadByte() != 0;
                case "uniqueidentifier": return new Guid(reader.ReadBytes(16));
                case "datetime":
                    return BaseDate.AddDays(reader.ReadInt32()).AddTicks((long)Math.Round(reader.ReadUInt32() * (decimal)TimeSpan.TicksPerSecond / 300));
                default:
                    bool positive = reader.ReadByte() == 1;
                    var unscaled = new BigInteger(reader.ReadBytes(length - 1), true);
                    var value = (decimal)unscaled / (decimal)BigInteger.Pow(10, column.Scale);
                    return positive ? value : -value;
            }
        }
    }
}
