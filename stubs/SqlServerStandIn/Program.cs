/*
 * Stand-in for SQL Server (not SQL Server). It listens on this machine and speaks to
 * System.Data.SqlClient the part of the TDS protocol that SqlClient uses here: pre-login without
 * encryption, login, RPC calls of stored procedures with typed input and output parameters,
 * sp_executesql and text batches. Each call is handed on to PostgreSQL through Npgsql:
 *   - a stored procedure dbo.Name(@A, @B OUTPUT) runs as SELECT * FROM name(p_a => ...), inside a
 *     transaction; the function hands output values back with set_config('out.b', ..., true);
 *   - sp_executesql and batches run their text as it is, with the @named parameters.
 * PostgreSQL errors come back as SQL Server errors: a SQLSTATE of five digits (the procedures
 * raise '50000' to '50004') becomes that error number, a unique violation becomes 2627.
 *
 * Usage: SqlServerStandIn [host:port] [PostgreSQL connection string]
 * (defaults: SQLSTANDIN_LISTEN or 127.0.0.1:14330, SQLSTANDIN_POSTGRES or
 * Host=127.0.0.1;Port=5432;Username=postgres;Database=ratingstore)
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string listen = args.Length > 0 ? args[0]
                : Environment.GetEnvironmentVariable("SQLSTANDIN_LISTEN") ?? "127.0.0.1:14330";
            string postgres = args.Length > 1 ? args[1]
                : Environment.GetEnvironmentVariable("SQLSTANDIN_POSTGRES")
                  ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=ratingstore";
            int colon = listen.LastIndexOf(':');
            var listener = new TcpListener(IPAddress.Parse(listen.Substring(0, colon)),
                int.Parse(listen.Substring(colon + 1)));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on " + listen);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, postgres).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection, with its own PostgreSQL connection.</summary>
    internal sealed class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _postgres;
        private NpgsqlConnection _db;

        public Session(TcpClient client, string postgres)
        {
            _client = client;
            _stream = client.GetStream();
            _postgres = postgres;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null) break;
                    var reply = new Writer();
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: Login(reply); break;
                        case 0x03: Rpc(new Reader(message), reply); break;
                        case 0x01: Batch(new Reader(message), reply); break;
                        // An attention is answered at once with an acknowledging DONE. Each
                        // request runs to its end before the next packet is read, so nothing is
                        // cancelled here, unlike SQL Server, which stops the running command.
                        case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                        // Any other packet type, such as a bulk load or a transaction manager
                        // request, throws and so ends the connection, whereas SQL Server handles
                        // those requests.
                        default: throw new InvalidDataException("Unknown TDS packet type " + type);
                    }
                    Send(reply.ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidDataException)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                _db?.Dispose();
                _client.Close();
            }
        }

        // Packets: type, status (1 = last of message), big-endian length, spid, packet id, window.
        private byte[] ReadMessage(out byte type)
        {
            var data = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            do
            {
                if (!ReadExactly(header)) return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body)) return null;
                data.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return data.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] data)
        {
            const int size = 4096 - 8;
            int offset = 0, id = 1;
            do
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, (byte)id++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        /// <summary>
        /// The client's own pre-login options are never read, and encryption is always refused. SQL
        /// Server reads them and can start TLS when the client requires encryption.
        /// </summary>
        private static void PreLogin(Writer reply)
        {
            // Option table (token, offset, length), then VERSION, ENCRYPTION = not supported,
            // INSTOPT, THREADID and MARS off.
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                reply.Byte((byte)i);
                reply.UInt16BE(offset);
                reply.UInt16BE(values[i].Length);
                offset += values[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] value in values) reply.Bytes(value);
        }

        private void Login(Writer reply)
        {
            _db = new NpgsqlConnection(_postgres);
            // Nothing in the client's login packet is read, so any user name, password and
            // database are accepted. SQL Server checks the credentials and refuses a failed login.
            _db.Open();
            var ack = new Writer();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            reply.Byte(0xAD);
            reply.UInt16(ack.Length);
            reply.Bytes(ack.ToArray());
            // The database is always reported as RatingStore, whatever the client asked for,
            // whereas SQL Server switches to the database named in the login.
            EnvChange(reply, 1, Text("RatingStore"), Text("master"));
            // The packet size is fixed at 4096 both here and in Send, rather than the size the
            // client requests at login.
            EnvChange(reply, 4, Text("4096"), Text("4096"));
            EnvChange(reply, 7, Bytes(Collation), new byte[] { 0 });
            reply.Done(0xFD, 0, 0, 0);
        }

        private static byte[] Text(string s) { var w = new Writer(); w.BVarChar(s); return w.ToArray(); }

        private static byte[] Bytes(byte[] b) { var w = new Writer(); w.Byte((byte)b.Length); w.Bytes(b); return w.ToArray(); }

        private static void EnvChange(Writer reply, byte type, byte[] newValue, byte[] oldValue)
        {
            reply.Byte(0xE3);
            reply.UInt16(1 + newValue.Length + oldValue.Length);
            reply.Byte(type);
            reply.Bytes(newValue);
            reply.Bytes(oldValue);
        }

        private sealed class Parameter
        {
            public string Name;
            public bool Output;
            public byte Type;
            public object Value;
            public int Ordinal;
        }

        private void Rpc(Reader message, Writer reply)
        {
            message.Skip((int)message.UInt32() - 4); // ALL_HEADERS
            int nameLength = message.UInt16();
            string procedure = nameLength == 0xFFFF ? "#" + message.UInt16() : message.Unicode(nameLength);
            message.UInt16(); // option flags
            var parameters = new List<Parameter>();
            // Reading stops at the first batch separator, so further procedure calls sent in the
            // same request are ignored. SQL Server runs each of them in turn.
            while (!message.AtEnd)
            {
                var p = new Parameter { Ordinal = parameters.Count, Name = message.Unicode(message.Byte()) };
                p.Output = (message.Byte() & 0x01) != 0;
                p.Type = message.Byte();
                p.Value = ReadValue(message, p.Type);
                parameters.Add(p);
            }

            NpgsqlTransaction transaction = _db.BeginTransaction();
            try
            {
                using (var command = new NpgsqlCommand { Connection = _db, Transaction = transaction })
                {
                    var inputs = parameters.Where(p => !p.Output).ToList();
                    if (procedure == "#10" || procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        command.CommandText = (string)inputs[0].Value;
                        foreach (Parameter p in inputs.Skip(2))
                            command.Parameters.Add(ToNpgsql(p.Name.TrimStart('@'), p));
                    }
                    else
                    {
                        string name = procedure.Split('.').Last().Trim('[', ']').ToLowerInvariant();
                        var args = new List<string>();
                        for (int i = 0; i < inputs.Count; i++)
                        {
                            args.Add("p_" + inputs[i].Name.TrimStart('@').ToLowerInvariant() + " => @a" + i);
                            command.Parameters.Add(ToNpgsql("a" + i, inputs[i]));
                        }
                        command.CommandText = "SELECT * FROM " + name + "(" + string.Join(", ", args) + ")";
                    }
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        WriteResults(reader, reply, 0xFF);
                    }
                }
                var outputs = new List<object>();
                foreach (Parameter p in parameters.Where(p => p.Output))
                {
                    using (var read = new NpgsqlCommand("SELECT current_setting(@name, true)", _db, transaction))
                    {
                        read.Parameters.AddWithValue("name", "out." + p.Name.TrimStart('@').ToLowerInvariant());
                        object value = read.ExecuteScalar();
                        outputs.Add(value is string s && s.Length > 0 ? ConvertOutput(s, p.Type) : null);
                    }
                }
                transaction.Commit();
                reply.Byte(0x79);
                // The return status is always 0, whereas SQL Server sends the value the procedure
                // returned.
                reply.Int32(0);
                int index = 0;
                foreach (Parameter p in parameters.Where(p => p.Output))
                {
                    reply.Byte(0xAC);
                    reply.UInt16(p.Ordinal);
                    reply.BVarChar(p.Name);
                    reply.Byte(0x01);
                    WriteColumnType(reply, outputs[index] == null ? TypeOf(p.Type) : outputs[index].GetType());
                    WriteValue(reply, outputs[index++]);
                }
                reply.Done(0xFE, 0, 0xE0, 0);
            }
            catch (PostgresException ex)
            {
                transaction.Rollback();
                Error(reply, ex, procedure);
                reply.Done(0xFE, 0x02, 0xE0, 0);
            }
            finally
            {
                transaction.Dispose();
            }
        }

        private void Batch(Reader message, Writer reply)
        {
            message.Skip((int)message.UInt32() - 4); // ALL_HEADERS
            string text = message.Unicode((message.Remaining) / 2);
            try
            {
                using (var command = new NpgsqlCommand(text, _db))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    WriteResults(reader, reply, 0xFD);
                }
            }
            catch (PostgresException ex)
            {
                Error(reply, ex, "");
                reply.Done(0xFD, 0x02, 0, 0);
            }
        }

        // Every result set as COLMETADATA and ROW tokens, each closed by a DONE (batch) or
        // DONEINPROC (procedure) token. Functions returning void send no rows.
        private static void WriteResults(NpgsqlDataReader reader, Writer reply, byte doneToken)
        {
            bool any = false;
            do
            {
                if (reader.FieldCount == 0 || (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void"))
                    continue;
                any = true;
                reply.Byte(0x81);
                reply.UInt16(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    WriteColumnType(reply, reader.GetFieldType(i), 0x01);
                    reply.BVarChar(reader.GetName(i));
                }
                long rows = 0;
                while (reader.Read())
                {
                    rows++;
                    reply.Byte(0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                        WriteValue(reply, reader.IsDBNull(i) ? null : reader.GetValue(i), reader.GetFieldType(i));
                }
                reply.Done(doneToken, 0x10, 0xC1, rows);
            } while (reader.NextResult());
            if (!any)
                reply.Done(doneToken, 0x10, 0xC1, Math.Max(reader.RecordsAffected, 0));
        }

        private static void Error(Writer reply, PostgresException ex, string procedure)
        {
            int number = ex.SqlState == "23505" ? 2627
                : ex.SqlState.All(char.IsDigit) && ex.SqlState.StartsWith("5") ? int.Parse(ex.SqlState) : 0;
            var body = new Writer();
            body.Int32(number);
            body.Byte(1);
            body.Byte(16);
            body.UInt16(ex.MessageText.Length);
            body.Unicode(ex.MessageText);
            body.BVarChar("postgres");
            body.BVarChar(procedure);
            body.Int32(1);
            reply.Byte(0xAA);
            reply.UInt16(body.Length);
            reply.Bytes(body.ToArray());
        }

        private static object ReadValue(Reader r, byte type)
        {
            switch (type)
            {
                case 0x26: // INTN
                {
                    r.Byte();
                    int length = r.Byte();
                    if (length == 0) return null;
                    byte[] b = r.Bytes(length);
                    return length == 8 ? BitConverter.ToInt64(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0)
                        : length == 2 ? (int)BitConverter.ToInt16(b, 0) : (object)(int)b[0];
                }
                case 0x68: // BITN
                    r.Byte();
                    return r.Byte() == 0 ? null : (object)(r.Byte() != 0);
                case 0x6D: // FLTN
                {
                    r.Byte();
                    int length = r.Byte();
                    if (length == 0) return null;
                    byte[] b = r.Bytes(length);
                    return length == 8 ? BitConverter.ToDouble(b, 0) : (double)BitConverter.ToSingle(b, 0);
                }
                case 0xA7: // BIGVARCHAR
                case 0xE7: // NVARCHAR
                case 0xAF: // BIGCHAR
                case 0xEF: // NCHAR
                {
                    bool unicode = type == 0xE7 || type == 0xEF;
                    int max = r.UInt16();
                    r.Skip(5); // collation
                    byte[] data = max == 0xFFFF ? r.Plp() : r.ShortLengthBytes();
                    return data == null ? null : unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
                case 0x63: // NTEXT
                case 0x23: // TEXT
                {
                    r.Int32();
                    r.Skip(5);
                    int length = r.Int32();
                    if (length < 0) return null;
                    byte[] data = r.Bytes(length);
                    return type == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
                default:
                    // A parameter of any other type, such as decimal, date and time or binary,
                    // ends the connection through the handler in Run, while SQL Server accepts
                    // such parameters.
                    throw new InvalidDataException("Unsupported parameter type " + type);
            }
        }

        private static NpgsqlParameter ToNpgsql(string name, Parameter p)
        {
            NpgsqlDbType type = p.Type == 0x26 ? NpgsqlDbType.Integer : p.Type == 0x68 ? NpgsqlDbType.Boolean
                : p.Type == 0x6D ? NpgsqlDbType.Double : NpgsqlDbType.Text;
            if (p.Value is long) type = NpgsqlDbType.Bigint;
            return new NpgsqlParameter(name, type) { Value = p.Value ?? DBNull.Value };
        }

        private static Type TypeOf(byte tdsType)
        {
            return tdsType == 0x26 ? typeof(int) : tdsType == 0x68 ? typeof(bool) : tdsType == 0x6D ? typeof(double) : typeof(string);
        }

        private static object ConvertOutput(string value, byte tdsType)
        {
            return tdsType == 0x26 ? int.Parse(value) : tdsType == 0x68 ? value == "on" || value == "true" : tdsType == 0x6D ? double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) : (object)value;
        }

        // UserType, Flags and TYPE_INFO of a column or return value.
        private static void WriteColumnType(Writer w, Type type, int flags = 0)
        {
            // Only int, bigint, float, bit, datetime and nvarchar(max) column types are ever
            // described here. Decimals go out as 8-byte floats and lose digits beyond double
            // precision, and any other type becomes nvarchar(max) text, whereas SQL Server
            // describes each column by its own type.
            w.UInt32(0);
            w.UInt16(flags);
            if (type == typeof(int) || type == typeof(short)) { w.Byte(0x26); w.Byte(4); }
            else if (type == typeof(long)) { w.Byte(0x26); w.Byte(8); }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) { w.Byte(0x6D); w.Byte(8); }
            else if (type == typeof(bool)) { w.Byte(0x68); w.Byte(1); }
            else if (type == typeof(DateTime)) { w.Byte(0x6F); w.Byte(8); }
            else { w.Byte(0xE7); w.UInt16(0xFFFF); w.Bytes(Collation); }
        }

        private static void WriteValue(Writer w, object value, Type type = null)
        {
            type = type ?? value?.GetType() ?? typeof(string);
            if (type == typeof(int) || type == typeof(short))
            {
                if (value == null) { w.Byte(0); return; }
                w.Byte(4);
                w.Int32(Convert.ToInt32(value));
            }
            else if (type == typeof(long))
            {
                if (value == null) { w.Byte(0); return; }
                w.Byte(8);
                w.Bytes(BitConverter.GetBytes((long)value));
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                if (value == null) { w.Byte(0); return; }
                w.Byte(8);
                w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
            }
            else if (type == typeof(bool))
            {
                if (value == null) { w.Byte(0); return; }
                w.Byte(1);
                w.Byte((byte)((bool)value ? 1 : 0));
            }
            else if (type == typeof(DateTime))
            {
                if (value == null) { w.Byte(0); return; }
                DateTime time = (DateTime)value;
                w.Byte(8);
                w.Int32((time.Date - new DateTime(1900, 1, 1)).Days);
                w.UInt32((uint)Math.Round(time.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
            }
            else if (value == null)
            {
                w.Bytes(BitConverter.GetBytes(ulong.MaxValue));
            }
            else
            {
                byte[] data = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                w.Bytes(BitConverter.GetBytes((ulong)data.Length));
                if (data.Length > 0)
                {
                    w.UInt32((uint)data.Length);
                    w.Bytes(data);
                }
                w.UInt32(0);
            }
        }
    }

    internal sealed class Reader
    {
        private readonly byte[] _data;
        private int _position;

        public Reader(byte[] data) { _data = data; }

        public bool AtEnd => _position >= _data.Length || _data[_position] == 0xFF || _data[_position] == 0x80;
        public int Remaining => _data.Length - _position;
        public void Skip(int count) { _position += count; }
        public byte Byte() => _data[_position++];
        public int UInt16() { int v = BitConverter.ToUInt16(_data, _position); _position += 2; return v; }
        public uint UInt32() { uint v = BitConverter.ToUInt32(_data, _position); _position += 4; return v; }
        public int Int32() { int v = BitConverter.ToInt32(_data, _position); _position += 4; return v; }
        public byte[] Bytes(int count) { byte[] b = new byte[count]; Array.Copy(_data, _position, b, 0, count); _position += count; return b; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        public byte[] ShortLengthBytes()
        {
            int length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        // Partially length-prefixed: total length (all ones for null), then chunks up to a zero.
        public byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(_data, _position);
            _position += 8;
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (uint chunk = UInt32(); chunk != 0; chunk = UInt32())
                data.Write(Bytes((int)chunk), 0, (int)chunk);
            return data.ToArray();
        }
    }

    internal sealed class Writer
    {
        private readonly MemoryStream _data = new MemoryStream();

        public int Length => (int)_data.Length;
        public byte[] ToArray() => _data.ToArray();
        public void Byte(byte b) => _data.WriteByte(b);
        public void Bytes(byte[] b) => _data.Write(b, 0, b.Length);
        public void UInt16(int v) => Bytes(BitConverter.GetBytes((ushort)v));
        public void UInt16BE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void UInt32(uint v) => Bytes(BitConverter.GetBytes(v));
        public void Int32(int v) => Bytes(BitConverter.GetBytes(v));
        public void Unicode(string s) => Bytes(Encoding.Unicode.GetBytes(s));
        public void BVarChar(string s) { Byte((byte)s.Length); Unicode(s); }

        // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF): status, current command, row count.
        public void Done(byte token, int status, int command, long rows)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(rows));
        }
    }
}
