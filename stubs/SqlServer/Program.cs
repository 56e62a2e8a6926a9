// A stand-in for Microsoft SQL Server, for this library's tests and example only; it is not SQL
// Server. It speaks the part of TDS that System.Data.SqlClient uses for this library
// (PRELOGIN without encryption, any LOGIN7, SQL batches, RPC sp_executesql, transaction requests)
// and runs the T-SQL on an in-memory SQLite database, rewriting only what SQLite lacks.
// Usage: mono SqlServer.exe <schema.sql> [port]   (the port is 1433 unless one is given)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 1433);
            Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Loads the schema script and serves it on 127.0.0.1 from a background thread.</summary>
        public static TcpListener Start(string schemaPath, int port)
        {
            var database = new Database(File.ReadAllText(schemaPath));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Background(() => new Session(client.GetStream(), database).Run());
                }
            });
            return listener;
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }
    }

    /// <summary>The T-SQL side: statements, stored procedures and typed result sets on SQLite.</summary>
    class Database
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, KeyValuePair<string[], string>> procedures =
            new Dictionary<string, KeyValuePair<string[], string>>(StringComparer.OrdinalIgnoreCase);

        public Database(string script)
        {
            connection.Open();
            Command("ATTACH DATABASE ':memory:' AS dbo");
            Command("PRAGMA foreign_keys = ON");
            script = Regex.Replace(script, "--.*", "");
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                Execute(batch, new Dictionary<string, object>(), new TokenWriter(), 0xFD);
        }

        /// <summary>Runs a batch: statements end at a semicolon or a blank line.</summary>
        public void Execute(string batch, IDictionary<string, object> parameters, TokenWriter output, byte done)
        {
            var create = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", Options);
            if (create.Success)
            {
                var names = Regex.Matches(create.Groups[2].Value, @"@\w+").Cast<Match>().Select(m => m.Value).ToArray();
                procedures[create.Groups[1].Value] = new KeyValuePair<string[], string>(names, create.Groups[3].Value);
                return;
            }
            // Splits at every semicolon and blank line, one inside a string literal included,
            // where SQL Server parses the batch as a whole.
            foreach (var statement in Regex.Split(batch, @";|\n\s*\n").Where(s => s.Trim().Length > 0))
            {
                var exec = Regex.Match(statement, @"^\s*EXEC(?:UTE)?\s+(?:(@\w+)\s*=\s*)?(?:\[?\w+\]?\.)?\[?(\w+)\]?(.*)$", Options);
                if (!exec.Success)
                {
                    Run(Rewrite(statement), parameters, output, done);
                    continue;
                }
                KeyValuePair<string[], string> procedure;
                if (!procedures.TryGetValue(exec.Groups[2].Value, out procedure))
                    throw new InvalidOperationException("Could not find stored procedure '" + exec.Groups[2].Value + "'.");
                // Parameters the call does not name stay null, as declared defaults are not read,
                // and only @name = @variable arguments count; SQL Server also applies defaults and
                // takes positional and literal arguments.
                var arguments = procedure.Key.ToDictionary(name => name, name => (object)null, StringComparer.OrdinalIgnoreCase);
                foreach (Match argument in Regex.Matches(exec.Groups[3].Value, @"(@\w+)\s*=\s*(@\w+)"))
                    arguments[argument.Groups[1].Value] = parameters[argument.Groups[2].Value];
                Execute(procedure.Value, arguments, output, 0xFF);
                // The return status is always 0 here, whatever the procedure does, unlike SQL
                // Server, which gives the value of its RETURN statement.
                if (exec.Groups[1].Success)
                    parameters[exec.Groups[1].Value] = 0;
            }
        }

        static string Rewrite(string sql)
        {
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(([^)]+)\)", Options);
            if (top.Success)
                sql = "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*Int\s*,\s*SCOPE_IDENTITY\s*\(\s*\)\s*\)", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", Options);
            return Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Options);
        }

        void Run(string sql, IDictionary<string, object> parameters, TokenWriter output, byte done)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                foreach (var parameter in parameters ?? new Dictionary<string, object>())
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        output.Done(done, 0x11, 0, reader.RecordsAffected);
                        return;
                    }
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    var types = new byte[reader.FieldCount];
                    for (int i = 0; i < types.Length; i++)
                        types[i] = TypeOf(reader.GetDataTypeName(i), rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value));
                    output.Columns(types, Enumerable.Range(0, types.Length).Select(reader.GetName).ToArray());
                    foreach (var row in rows)
                        output.Row(types, row);
                    output.Done(done, 0x11, 0xC1, rows.Count);
                }
            }
        }

        /// <summary>The TDS type of a column: its declared type, else that of its values (an integer is an int).</summary>
        static byte TypeOf(string declared, object sample)
        {
            declared = declared.ToLowerInvariant();
            if (declared.StartsWith("int") || (declared == "" && sample is long))
                return TokenWriter.Int;
            if (declared == "bit")
                return TokenWriter.Bit;
            if (declared == "uniqueidentifier")
                return TokenWriter.Guid;
            // Any other declared type, bigint or decimal for one, goes out as nvarchar(max), where
            // SQL Server sends the column's own type.
            return declared == "datetime" ? TokenWriter.DateTime : TokenWriter.NVarChar;
        }

        public void Command(string sql)
        {
            Run(sql, null, new TokenWriter(), 0xFD);
        }
    }

    /// <summary>One client connection: reads TDS messages and answers each with a token stream.</summary>
    class Session
    {
        readonly Stream stream;
        readonly Database database;
        long transaction;

        public Session(Stream stream, Database database)
        {
            this.stream = stream;
            this.database = database;
        }

        /// <summary>Answers each message until the client leaves; a failed request is answered with an ERROR token.</summary>
        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = Read(out type)) != null)
                {
                    var output = new TokenWriter();
                    try
                    {
                        Answer(type, new BinaryReader(new MemoryStream(message)), output);
                    }
                    catch (Exception e)
                    {
                        output = new TokenWriter();
                        output.Error(e.Message);
                        output.Done(0xFD, 2, 0, 0);
                    }
                    Send(output.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                stream.Dispose();
            }
        }

        void Answer(byte type, BinaryReader reader, TokenWriter output)
        {
            // Any LOGIN7 is accepted without checking the user or password, which SQL Server does
            // check.
            if (type == 0x12)
                output.PreLogin();
            else if (type == 0x10)
                output.LoginAck();
            else if (type == 0x06)
                output.Done(0xFD, 0x20, 0, 0);
            else
            {
                reader.ReadBytes(reader.ReadInt32() - 4);
                // One lock and one SQLite connection serve every session, so requests run one at a
                // time and a transaction begun by one client covers the statements of all, while
                // SQL Server keeps each connection's transaction apart.
                lock (database)
                {
                    if (type == 0x01)
                        Respond(TokenWriter.Unicode(reader.ReadBytes((int)reader.BaseStream.Length)), new Dictionary<string, object>(), null, output);
                    else if (type == 0x03)
                        Rpc(reader, output);
                    else if (type == 0x0E)
                        Transaction(reader.ReadUInt16(), output);
                }
            }
        }

        byte[] Read(out byte type)
        {
            var message = new MemoryStream();
            byte[] header, body;
            type = 0;
            while ((header = ReadExactly(8)) != null && (body = ReadExactly((header[2] << 8 | header[3]) - 8)) != null)
            {
                type = header[0];
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0)
                    return message.ToArray();
            }
            return null;
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return null;
            return buffer;
        }

        void Send(byte[] data)
        {
            byte packet = 1;
            for (int offset = 0, n; offset < data.Length; offset += n)
            {
                n = Math.Min(4088, data.Length - offset);
                var status = (byte)(offset + n == data.Length ? 1 : 0);
                stream.Write(new byte[] { 4, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(data, offset, n);
            }
        }

        /// <summary>An RPC: sp_executesql, its statement first, then its declarations and the named values.</summary>
        void Rpc(BinaryReader reader, TokenWriter output)
        {
            // Only sp_executesql, called by its procedure id, is served; SQL Server also runs
            // procedures called by name.
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is served.");
            reader.ReadUInt16();
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var outputs = new List<Tuple<int, string, byte>>();
            string statement = null;
            for (int ordinal = 0; reader.BaseStream.Position < reader.BaseStream.Length; ordinal++)
            {
                var name = TokenWriter.Unicode(reader.ReadBytes(reader.ReadByte() * 2));
                var status = reader.ReadByte();
                var type = reader.ReadByte();
                var value = TokenWriter.ReadValue(reader, type);
                // The declarations at ordinal 1 are skipped, so values keep the types they were
                // sent with, where SQL Server converts them to the declared types.
                if (ordinal == 0)
                    statement = (string)value;
                else if (ordinal > 1)
                    values[name] = value;
                if ((status & 1) != 0)
                    outputs.Add(Tuple.Create(ordinal, name, type));
            }
            Respond(statement, values, outputs, output);
        }

        void Respond(string sql, Dictionary<string, object> values, List<Tuple<int, string, byte>> outputs, TokenWriter output)
        {
            database.Execute(sql, values, output, (byte)(outputs == null ? 0xFD : 0xFF));
            if (outputs != null)
            {
                output.ReturnStatus(0);
                // Each output parameter goes back with the value it came in with, or 0 for the
                // target of EXEC @name =, where SQL Server returns what the statement assigned.
                foreach (var parameter in outputs)
                    output.ReturnValue(parameter.Item1, parameter.Item2, parameter.Item3, values[parameter.Item2]);
            }
            output.Done((byte)(outputs == null ? 0xFD : 0xFE), 0, 0, 0);
        }

        /// <summary>Begin (5), commit (7) and rollback (8) of a transaction, told back by ENVCHANGE.</summary>
        void Transaction(int request, TokenWriter output)
        {
            database.Command(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
            if (request == 5)
                transaction++;
            output.TransactionChange((byte)(request == 5 ? 8 : request == 7 ? 9 : 10), transaction);
            output.Done(0xFD, 0, 0, 0);
        }
    }

    /// <summary>Writes the tokens of a TDS reply, and reads the typed values of an RPC.</summary>
    class TokenWriter
    {
        public const byte Int = 0x26, Bit = 0x68, Guid = 0x24, DateTime = 0x6F, NVarChar = 0xE7;
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly System.DateTime epoch = new System.DateTime(1900, 1, 1);
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter writer;

        public TokenWriter()
        {
            writer = new BinaryWriter(buffer);
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        public static string Unicode(byte[] bytes)
        {
            return Encoding.Unicode.GetString(bytes);
        }

        void BVarChar(string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Version 10.0 (SQL Server 2008), no encryption, no instance, no MARS.</summary>
        public void PreLogin()
        {
            var options = new[] { new byte[] { 10, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            var tokens = new byte[] { 0, 1, 2, 4 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; offset += options[i++].Length)
                writer.Write(new[] { tokens[i], (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
            writer.Write((byte)0xFF);
            foreach (var option in options)
                writer.Write(option);
        }

        public void LoginAck()
        {
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            writer.Write(collation);
            writer.Write((byte)0);
            var name = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + name.Length * 2));
            writer.Write(new byte[] { 1, 0x73, 0x0B, 0x00, 0x03 });
            BVarChar(name);
            writer.Write(new byte[] { 10, 0, 0, 0 });
            Done(0xFD, 0, 0, 0);
        }

        public void TransactionChange(byte type, long descriptor)
        {
            writer.Write(new byte[] { 0xE3, 11, 0, type });
            writer.Write((byte)(type == 8 ? 8 : 0));
            if (type == 8)
                writer.Write(descriptor);
            writer.Write((byte)(type == 8 ? 0 : 8));
            if (type != 8)
                writer.Write(descriptor);
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        public void Error(string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            // Every error is sent as number 50000, state 1, class 16, where SQL Server gives each
            // kind of error its own number.
            writer.Write(50000);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write(new byte[] { 0, 0 });
            writer.Write(1);
        }

        public void ReturnStatus(int value)
        {
            writer.Write((byte)0x79);
            writer.Write(value);
        }

        public void ReturnValue(int ordinal, string name, byte type, object value)
        {
            writer.Write((byte)0xAC);
            writer.Write((ushort)ordinal);
            BVarChar(name);
            writer.Write((byte)1);
            writer.Write(0);
            writer.Write((ushort)0);
            TypeInfo(type);
            Value(type, value);
        }

        public void Columns(byte[] types, string[] names)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                writer.Write(0);
                writer.Write((ushort)1);
                TypeInfo(types[i]);
                BVarChar(names[i]);
            }
        }

        public void Row(byte[] types, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
                Value(types[i], values[i]);
        }

        void TypeInfo(byte type)
        {
            writer.Write(type);
            if (type != NVarChar)
                writer.Write((byte)(type == Int ? 4 : type == Bit ? 1 : type == Guid ? 16 : 8));
            else
            {
                writer.Write((ushort)0xFFFF);
                writer.Write(collation);
            }
        }

        /// <summary>Strings go as nvarchar(max), in one chunk; the other types as their nullable forms.</summary>
        void Value(byte type, object value)
        {
            var missing = value == null || value == DBNull.Value;
            if (type == NVarChar)
            {
                var bytes = missing ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write(missing ? ulong.MaxValue : (ulong)bytes.Length);
                if (bytes != null && bytes.Length > 0)
                {
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                if (!missing)
                    writer.Write(0);
            }
            else if (missing)
                writer.Write((byte)0);
            else if (type == Int)
            {
                writer.Write((byte)4);
                writer.Write(Convert.ToInt32(value));
            }
            else if (type == Bit)
                writer.Write(new byte[] { 1, (byte)(Convert.ToBoolean(value) ? 1 : 0) });
            else if (type == Guid)
            {
                writer.Write((byte)16);
                writer.Write((value is System.Guid ? (System.Guid)value : value is byte[] ? new System.Guid((byte[])value) : new System.Guid(value.ToString())).ToByteArray());
            }
            else
            {
                var time = value is System.DateTime ? (System.DateTime)value : System.DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                writer.Write((byte)8);
                writer.Write((time.Date - epoch).Days);
                writer.Write((uint)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
            }
        }

        /// <summary>Reads an RPC parameter's TYPE_INFO and value: int, bit, uniqueidentifier, datetime, nvarchar.</summary>
        public static object ReadValue(BinaryReader reader, byte type)
        {
            if (type == NVarChar)
            {
                var maximum = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maximum != 0xFFFF)
                {
                    var length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : Unicode(reader.ReadBytes(length));
                }
                if (reader.ReadUInt64() == ulong.MaxValue)
                    return null;
                var text = new MemoryStream();
                for (int n; (n = reader.ReadInt32()) != 0;)
                    text.Write(reader.ReadBytes(n), 0, n);
                return Unicode(text.ToArray());
            }
            // A parameter of any other type, decimal or varbinary for instance, fails the whole
            // request, though SQL Server takes it.
            if (type != Int && type != Bit && type != Guid && type != DateTime)
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not served.");
            reader.ReadByte();
            var bytes = reader.ReadBytes(reader.ReadByte());
            if (bytes.Length == 0)
                return null;
            if (type == Int)
                return bytes.Length == 8 ? BitConverter.ToInt64(bytes, 0) : bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : bytes.Length == 2 ? BitConverter.ToInt16(bytes, 0) : bytes[0];
            if (type == Bit)
                return bytes[0] != 0;
            if (type == Guid)
                return new System.Guid(bytes);
            return epoch.AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * (double)TimeSpan.TicksPerSecond / 300));
        }
    }
}
