// Stand-in for SQL Server, which no machine here has. It speaks SQL Server's protocol (TDS 7.4, no TLS) on
// 127.0.0.1 and keeps each database as one SQLite file, DATA_FOLDER/NAME.db, so that System.Data.SqlClient
// works unchanged against it. Each SQL batch, and each sp_executesql call with its NVARCHAR and INT parameters,
// runs in SQLite. Only the one login of the command line is accepted.
//   SqlServer PORT DATA_FOLDER USER PASSWORD     (PORT 0 picks a free port; the port is printed)
// It stops when its parent process ends.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("listening on 127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);

int parent = ParentId();
new Thread(() =>
{
	while (ParentId() == parent) Thread.Sleep(500);
	Environment.Exit(0);
}) { IsBackground = true }.Start();

while (true)
{
	TcpClient client = listener.AcceptTcpClient();
	new Thread(() => new TdsConnection(client.GetStream(), args[1], args[2], args[3]).Serve()) { IsBackground = true }.Start();
}

static int ParentId() => int.Parse(File.ReadAllText("/proc/self/stat").Split(')')[1].Split(' ')[2]);

class TdsConnection(NetworkStream stream, string folder, string user, string password)
{
	const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
	SqliteConnection database;
	byte packetId;
	readonly MemoryStream reply = new MemoryStream();

	public void Serve()
	{
		try
		{
			while (Receive(out byte type) is byte[] message)
			{
				bool open = type switch
				{
					0x12 => Prelogin(),
					0x10 => Login(message),
					0x01 => Run(Encoding.Unicode.GetString(message, AllHeaders(message), message.Length - AllHeaders(message)), []),
					0x03 => Rpc(message),
					0x06 => Done(0x20, 0),
					_ => false,
				};
				Send();
				if (!open) break;
			}
		}
		catch (Exception)
		{
			// A request that the stand-in can't read ends this connection only.
		}
		finally
		{
			database?.Dispose();
			stream.Dispose();
		}
	}

	byte[] Receive(out byte type)
	{
		MemoryStream message = new MemoryStream();
		byte[] header = new byte[8];
		do
		{
			if (stream.ReadAtLeast(header, 8, false) < 8)
			{
				type = 0;
				return null;
			}
			byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
			stream.ReadExactly(body);
			message.Write(body);
		} while ((header[1] & 0x01) == 0);
		type = header[0];
		return message.ToArray();
	}

	void Send()
	{
		byte[] data = reply.ToArray();
		reply.SetLength(0);
		for (int at = 0; at < data.Length; at += 4088)
		{
			int length = Math.Min(4088, data.Length - at);
			stream.Write([0x04, (byte)(at + length == data.Length ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++packetId, 0]);
			stream.Write(data, at, length);
		}
	}

	bool Prelogin()
	{
		// VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte: not supported), terminator.
		reply.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02]);
		return true;
	}

	bool Login(byte[] login)
	{
		string Field(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
		// The client swaps the nibbles of each password byte and XORs it with 0xA5.
		byte[] scrambled = login.AsSpan(BitConverter.ToUInt16(login, 44), BitConverter.ToUInt16(login, 46) * 2).ToArray();
		string loginPassword = Encoding.Unicode.GetString(scrambled.Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray());
		string loginUser = Field(40), catalog = Field(68), file = Path.Combine(folder, catalog + ".db");

		bool loginMatches = loginUser == user && loginPassword == password;
		if (!loginMatches || !File.Exists(file))
		{
			if (loginMatches)
			{
				Error(4060, 11, "Cannot open database \"" + catalog + "\" requested by the login. The login failed.");
			}
			Error(18456, 14, "Login failed for user '" + loginUser + "'.");
			Done(DoneError, 0);
			return false;
		}
		database = new SqliteConnection("Data Source=" + file);
		database.Open();

		// ENVCHANGE of the server's collation, which the client puts on each NVARCHAR parameter it sends.
		reply.Write([0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0]);
		Token(0xAD, w =>
		{
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0, 0, 0x04 });
			BVarChar(w, "SQL Server stand-in");
			w.Write(new byte[] { 16, 0, 0, 0 });
		});
		return Done(0, 0);
	}

	bool Rpc(byte[] message)
	{
		BinaryReader r = new BinaryReader(new MemoryStream(message, AllHeaders(message), message.Length - AllHeaders(message)));
		// sp_executesql comes by number (0xFFFF, 10) or by name; then the option flags.
		ushort nameLength = r.ReadUInt16();
		r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
		r.ReadUInt16();

		List<SqliteParameter> values = new List<SqliteParameter>();
		while (r.BaseStream.Position < r.BaseStream.Length)
		{
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();
			byte type = r.ReadByte();
			object value;
			if (type == 0xE7)
			{
				ushort maxLength = r.ReadUInt16();
				r.ReadBytes(5);
				byte[] text = maxLength == 0xFFFF ? PartiallyLengthPrefixed(r) : r.ReadUInt16() is ushort length && length != 0xFFFF ? r.ReadBytes(length) : null;
				value = text == null ? DBNull.Value : Encoding.Unicode.GetString(text);
			}
			else if (type == 0x26)
			{
				r.ReadByte();
				byte length = r.ReadByte();
				value = length == 0 ? DBNull.Value : length == 4 ? r.ReadInt32() : r.ReadInt64();
			}
			else
			{
				throw new IOException("unsupported parameter type " + type);
			}
			values.Add(new SqliteParameter(name, value));
		}
		// The statement, then the parameters' declarations, then the parameters.
		return Run((string)values[0].Value, values.Skip(2));
	}

	static byte[] PartiallyLengthPrefixed(BinaryReader r)
	{
		if (r.ReadUInt64() == ulong.MaxValue) return null;
		MemoryStream data = new MemoryStream();
		for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
		{
			data.Write(r.ReadBytes((int)chunk));
		}
		return data.ToArray();
	}

	bool Run(string batch, IEnumerable<SqliteParameter> parameters)
	{
		// Each statement runs by itself and gets its own DONE. What does not compile runs as it stands, to give its error.
		List<string> statements = new List<string>();
		for (string rest = batch; rest.Trim().Length > 0;)
		{
			int compiled = raw.sqlite3_prepare_v2(database.Handle, rest, out sqlite3_stmt prepared, out string tail);
			if (compiled != raw.SQLITE_OK) tail = "";
			if (compiled != raw.SQLITE_OK || !prepared.IsInvalid) statements.Add(rest.Substring(0, rest.Length - tail.Length));
			prepared?.Dispose();
			rest = tail;
		}
		if (statements.Count == 0) return Done(0, 0);

		for (int i = 0; i < statements.Count; i++)
		{
			byte more = i < statements.Count - 1 ? DoneMore : (byte)0;
			try
			{
				using SqliteCommand command = new SqliteCommand(statements[i], database);
				command.Parameters.AddRange(parameters.Select(p => new SqliteParameter(p.ParameterName, p.Value)));
				using SqliteDataReader reader = command.ExecuteReader();
				if (reader.FieldCount > 0)
				{
					Done((byte)(more | DoneCount), Rows(reader));
				}
				else if (Regex.IsMatch(statements[i], @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
				{
					Done((byte)(more | DoneCount), reader.RecordsAffected);
				}
				else
				{
					Done(more, 0);
				}
			}
			catch (Exception e)
			{
				Error(50000, 16, e.Message);
				Done((byte)(more | DoneError), 0);
			}
		}
		return true;
	}

	long Rows(SqliteDataReader reader)
	{
		// Every column goes back as NVARCHAR(4000).
		Token(0x81, w =>
		{
			for (int i = 0; i < reader.FieldCount; i++)
			{
				w.Write(0u);
				w.Write((ushort)0x0001);
				w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
				BVarChar(w, reader.GetName(i));
			}
		}, (ushort)reader.FieldCount);
		long count = 0;
		for (; reader.Read(); count++)
		{
			BinaryWriter w = new BinaryWriter(reply);
			w.Write((byte)0xD1);
			for (int i = 0; i < reader.FieldCount; i++)
			{
				byte[] text = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
				w.Write((ushort)(text?.Length ?? 0xFFFF));
				w.Write(text ?? []);
			}
		}
		return count;
	}

	static int AllHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

	static void BVarChar(BinaryWriter w, string text)
	{
		w.Write((byte)text.Length);
		w.Write(Encoding.Unicode.GetBytes(text));
	}

	/// <summary>Writes a token whose body follows its 2-byte length (or, for COLMETADATA, its column count).</summary>
	void Token(byte token, Action<BinaryWriter> body, ushort? count = null)
	{
		MemoryStream content = new MemoryStream();
		body(new BinaryWriter(content));
		BinaryWriter w = new BinaryWriter(reply);
		w.Write(token);
		w.Write(count ?? (ushort)content.Length);
		w.Write(content.ToArray());
	}

	void Error(int number, byte severity, string text)
	{
		Token(0xAA, w =>
		{
			w.Write(number);
			w.Write((byte)1);
			w.Write(severity);
			w.Write((ushort)text.Length);
			w.Write(Encoding.Unicode.GetBytes(text));
			BVarChar(w, "127.0.0.1");
			BVarChar(w, "");
			w.Write(1);
		});
	}

	bool Done(byte status, long count)
	{
		BinaryWriter w = new BinaryWriter(reply);
		w.Write((byte)0xFD);
		w.Write((ushort)status);
		w.Write((ushort)0);
		w.Write(count);
		return true;
	}
}
