// Stand-in for SQL Server, which can't be had here: it speaks the part of TDS 7.4 that the
// project's SqlClient calls use (PRELOGIN, LOGIN7, SQL batch, RPC) and hands the SQL to SQLite.
// Usage: SqlServer PORT DATABASEFILE (listens on 127.0.0.1; a new file gets schema.sql).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	class Program
	{
		const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
		const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		static SqliteConnection db;
		static readonly object dbLock = new object();

		static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			bool isNew = !File.Exists(args[1]);
			db = new SqliteConnection("Data Source=" + args[1]);
			db.Open();
			if (isNew)
			{
				using (SqliteCommand schema = db.CreateCommand())
				{
					schema.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
					schema.ExecuteNonQuery();
				}
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", database " + args[1]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// Answers one client's requests until it closes the connection.
		/// </summary>
		static void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				int type;
				byte[] message;
				while ((message = ReadMessage(stream, out type)) != null)
				{
					if (type == 0x12)
					{
						Send(stream, Prelogin());
						continue;
					}
					Tokens answer = new Tokens();
					try
					{
						switch (type)
						{
							case 0x10: Login(answer, message); break;
							case 0x01:
								int headers = BitConverter.ToInt32(message, 0);
								lock (dbLock)
									Execute(answer, Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>(), false);
								break;
							case 0x03: lock (dbLock) Rpc(answer, message); break;
							case 0x06: answer.Done(DONE, DONE_ATTN, 0); break;
							default: throw new NotSupportedException("Request type " + type + " is not supported.");
						}
					}
					catch (Exception e)
					{
						answer = new Tokens();
						answer.Error(e.Message);
						answer.Done(DONE, DONE_ERROR, 0);
					}
					Send(stream, answer.ToArray());
				}
			}
		}

		/// <summary>
		/// Reads the packets of one message; null when the client has closed the connection.
		/// </summary>
		static byte[] ReadMessage(Stream stream, out int type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			while (true)
			{
				if (!ReadFully(stream, header))
					return null;
				type = header[0];
				byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(stream, payload))
					return null;
				message.Write(payload, 0, payload.Length);
				if ((header[1] & 0x01) != 0)
					return message.ToArray();
			}
		}

		static bool ReadFully(Stream stream, byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length)
			{
				int n;
				try
				{
					n = stream.Read(buffer, read, buffer.Length - read);
				}
				catch (IOException)
				{
					return false;
				}
				if (n == 0)
					return false;
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Sends a tabular result (packet type 4) in packets of at most 4096 bytes.
		/// </summary>
		static void Send(Stream stream, byte[] data)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(4096 - 8, data.Length - offset);
				int total = length + 8;
				byte[] header = { 0x04, (byte)(offset + length == data.Length ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 };
				stream.Write(header, 0, 8);
				stream.Write(data, offset, length);
				offset += length;
			} while (offset < data.Length);
			stream.Flush();
		}

		/// <summary>
		/// PRELOGIN answer: version, no encryption, instance ok, no MARS.
		/// </summary>
		static byte[] Prelogin()
		{
			byte[] options = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF };
			byte[] data = { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 };
			byte[] answer = new byte[options.Length + data.Length];
			options.CopyTo(answer, 0);
			data.CopyTo(answer, options.Length);
			return answer;
		}

		/// <summary>
		/// LOGIN7 answer: any user logs on to the database it names.
		/// </summary>
		static void Login(Tokens answer, byte[] login)
		{
			string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
			answer.EnvChange(1, Tokens.BVarchar(database), Tokens.BVarchar(""));
			answer.EnvChange(7, Concat(new byte[] { 5 }, Collation), new byte[] { 0 });
			byte[] ack = Concat(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 }, Tokens.BVarchar("SqlServer"), new byte[] { 16, 0, 0, 0 });
			answer.Token(0xAD, ack);
			answer.Done(DONE, 0, 0);
		}

		/// <summary>
		/// An RPC request: a named procedure, or sp_executesql with the statement, its declarations
		/// and the named parameters.
		/// </summary>
		static void Rpc(Tokens answer, byte[] m)
		{
			int pos = BitConverter.ToInt32(m, 0);
			int nameLength = BitConverter.ToUInt16(m, pos);
			pos += 2;
			string name = "sp_executesql";
			if (nameLength == 0xFFFF)
				pos += 2;
			else
			{
				name = Encoding.Unicode.GetString(m, pos, nameLength * 2);
				pos += nameLength * 2;
			}
			pos += 2;
			List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
			while (pos < m.Length)
			{
				int length = m[pos++];
				string parameter = Encoding.Unicode.GetString(m, pos, length * 2);
				pos += length * 2 + 1;
				values.Add(new KeyValuePair<string, object>(parameter, ReadValue(m, ref pos)));
			}
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			string sql;
			int first = 0;
			if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				sql = (string)values[0].Value;
				first = 2;
			}
			else
				sql = Procedure(name) ?? throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
			for (int i = first; i < values.Count; i++)
				parameters[values[i].Key] = values[i].Value;
			Execute(answer, sql, parameters, true);
		}

		/// <summary>
		/// A parameter's TYPE_INFO and value: INTN or NVARCHAR (PLP when its maximum is 0xFFFF).
		/// </summary>
		static object ReadValue(byte[] m, ref int pos)
		{
			byte type = m[pos++];
			if (type == 0x26)
			{
				int length = m[++pos];
				pos++;
				object value = length == 0 ? null : length == 1 ? m[pos] : length == 2 ? BitConverter.ToInt16(m, pos) : length == 4 ? BitConverter.ToInt32(m, pos) : (object)BitConverter.ToInt64(m, pos);
				pos += length;
				return value;
			}
			if (type != 0xE7)
				throw new NotSupportedException("Parameter type " + type + " is not supported.");
			int max = BitConverter.ToUInt16(m, pos);
			pos += 2 + 5;
			MemoryStream text = new MemoryStream();
			if (max == 0xFFFF)
			{
				ulong total = BitConverter.ToUInt64(m, pos);
				pos += 8;
				if (total == ulong.MaxValue)
					return null;
				int chunk;
				while ((chunk = BitConverter.ToInt32(m, pos)) != 0)
				{
					text.Write(m, pos + 4, chunk);
					pos += 4 + chunk;
				}
				pos += 4;
			}
			else
			{
				int length = BitConverter.ToUInt16(m, pos);
				pos += 2;
				if (length == 0xFFFF)
					return null;
				text.Write(m, pos, length);
				pos += length;
			}
			return Encoding.Unicode.GetString(text.ToArray());
		}

		/// <summary>
		/// The SQL of the stored procedure of that name (dbo. is the default schema), or null.
		/// </summary>
		static string Procedure(string name)
		{
			using (SqliteCommand command = db.CreateCommand())
			{
				command.CommandText = "SELECT Body FROM Procedures WHERE Name = @name COLLATE NOCASE";
				command.Parameters.AddWithValue("@name", Regex.Replace(name.Trim(), @"^dbo\.", "", RegexOptions.IgnoreCase));
				return (string)command.ExecuteScalar();
			}
		}

		/// <summary>
		/// Runs the statements of a batch or procedure, one a line or between ';', and answers
		/// each with its result set and row count. A batch that is only a procedure's name runs
		/// that procedure. The first failing statement ends the request with an ERROR token.
		/// </summary>
		static void Execute(Tokens answer, string sql, Dictionary<string, object> parameters, bool rpc)
		{
			Match call = Regex.Match(sql.Trim(), @"^(?:exec(?:ute)?\s+)?([\w.]+)$", RegexOptions.IgnoreCase);
			if (!rpc && call.Success)
				sql = Procedure(call.Groups[1].Value) ?? sql;
			List<string> statements = Split(Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase));
			byte done = rpc ? DONEINPROC : DONE;
			ushort status = 0;
			for (int i = 0; i < statements.Count; i++)
			{
				long count;
				ushort command;
				try
				{
					count = Statement(answer, statements[i], parameters, out command);
				}
				catch (SqliteException e)
				{
					answer.Error(e.Message);
					status = DONE_ERROR;
					break;
				}
				if (rpc || i < statements.Count - 1)
					answer.Done(done, DONE_MORE | DONE_COUNT, count, command);
				else
					answer.Done(DONE, DONE_COUNT, count, command);
			}
			if (rpc)
			{
				answer.Token(0x79, BitConverter.GetBytes(status == 0 ? 0 : -6), false);
				answer.Done(DONEPROC, status, 0);
			}
			else if (status != 0 || statements.Count == 0)
				answer.Done(DONE, status, 0);
		}

		static List<string> Split(string sql)
		{
			List<string> statements = new List<string>();
			StringBuilder current = new StringBuilder();
			bool quoted = false;
			foreach (char c in sql + "\n")
			{
				if (c == '\'')
					quoted = !quoted;
				if (!quoted && (c == ';' || c == '\n' || c == '\r'))
				{
					if (current.ToString().Trim().Length > 0)
						statements.Add(current.ToString().Trim());
					current.Clear();
				}
				else
					current.Append(c);
			}
			return statements;
		}

		/// <summary>
		/// Runs one statement; a result set goes into the answer. Returns its row count, and as
		/// command 0xC1 (SELECT) for a result set, so that SqlClient leaves it out of RecordsAffected.
		/// </summary>
		static long Statement(Tokens answer, string sql, Dictionary<string, object> parameters, out ushort curCmd)
		{
			curCmd = 0;
			using (SqliteCommand command = db.CreateCommand())
			{
				command.CommandText = sql;
				foreach (KeyValuePair<string, object> parameter in parameters)
					command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					if (reader.FieldCount == 0)
						return reader.RecordsAffected;
					curCmd = 0xC1;
					int columns = reader.FieldCount;
					// Integer columns go as INTN of 4 bytes, or 8 when declared BIGINT or a value
					// needs it; anything else goes as NVARCHAR text.
					int[] sizes = new int[columns];
					for (int i = 0; i < columns; i++)
					{
						string declared = reader.GetDataTypeName(i).ToUpperInvariant();
						sizes[i] = declared.Contains("BIGINT") ? 8 : declared.Contains("INT") ? 4 : 0;
					}
					List<object[]> rows = new List<object[]>();
					while (reader.Read())
					{
						object[] row = new object[columns];
						reader.GetValues(row);
						rows.Add(row);
						for (int i = 0; i < columns; i++)
						{
							if (row[i] is long value && sizes[i] == 4 && (value < int.MinValue || value > int.MaxValue))
								sizes[i] = 8;
							else if (!(row[i] is long) && row[i] != DBNull.Value)
								sizes[i] = 0;
						}
					}
					answer.Columns(reader, sizes);
					foreach (object[] row in rows)
						answer.Row(row, sizes);
					return rows.Count;
				}
			}
		}

		static byte[] Concat(params byte[][] parts)
		{
			MemoryStream all = new MemoryStream();
			foreach (byte[] part in parts)
				all.Write(part, 0, part.Length);
			return all.ToArray();
		}

		/// <summary>
		/// The tokens of one answer.
		/// </summary>
		class Tokens
		{
			readonly MemoryStream data = new MemoryStream();
			readonly BinaryWriter w;

			internal Tokens()
			{
				w = new BinaryWriter(data, Encoding.Unicode);
			}

			internal byte[] ToArray()
			{
				w.Flush();
				return data.ToArray();
			}

			internal static byte[] BVarchar(string text)
			{
				return Concat(new byte[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));
			}

			internal void Token(byte token, byte[] body, bool withLength = true)
			{
				w.Write(token);
				if (withLength)
					w.Write((ushort)body.Length);
				w.Write(body);
			}

			internal void EnvChange(byte type, byte[] newValue, byte[] oldValue)
			{
				Token(0xE3, Concat(new byte[] { type }, newValue, oldValue));
			}

			internal void Done(byte token, ushort status, long count, ushort command = 0)
			{
				w.Write(token);
				w.Write(status);
				w.Write(command);
				w.Write(count);
			}

			internal void Error(string message)
			{
				byte[] text = Encoding.Unicode.GetBytes(message);
				Token(0xAA, Concat(BitConverter.GetBytes(50000), new byte[] { 1, 16 }, BitConverter.GetBytes((ushort)message.Length), text,
					BVarchar("SqlServer"), BVarchar(""), BitConverter.GetBytes(1)));
			}

			internal void Columns(SqliteDataReader reader, int[] sizes)
			{
				w.Write((byte)0x81);
				w.Write((ushort)sizes.Length);
				for (int i = 0; i < sizes.Length; i++)
				{
					w.Write(0);
					w.Write((ushort)0x0001);
					if (sizes[i] > 0)
					{
						w.Write((byte)0x26);
						w.Write((byte)sizes[i]);
					}
					else
					{
						w.Write((byte)0xE7);
						w.Write((ushort)8000);
						w.Write(Collation);
					}
					w.Write(BVarchar(reader.GetName(i)));
				}
			}

			internal void Row(object[] row, int[] sizes)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					if (row[i] == DBNull.Value)
						w.Write(sizes[i] > 0 ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
					else if (sizes[i] == 4)
					{
						w.Write((byte)4);
						w.Write((int)(long)row[i]);
					}
					else if (sizes[i] == 8)
					{
						w.Write((byte)8);
						w.Write((long)row[i]);
					}
					else
					{
						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
						w.Write((ushort)text.Length);
						w.Write(text);
					}
				}
			}
		}
	}
}
