// Stands in for SQL Server: speaks just enough of its TDS protocol on loopback for System.Data.SqlClient,
// and hands the SQL to a SQLite database, unchanged but for the parameter names.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	public class SqlServer
	{
		private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly SqliteConnection db;
		private readonly TcpListener listener;

		/// <summary>
		/// Opens DATABASE, runs the scripts when that file is new, and serves clients on 127.0.0.1:port.
		/// </summary>
		public SqlServer(int port, string database, params string[] scripts)
		{
			bool isNew = !File.Exists(database);
			db = new SqliteConnection("Data Source=" + database);
			db.Open();
			foreach (string script in isNew ? scripts : new string[0])
			{
				SqliteCommand command = db.CreateCommand();
				command.CommandText = File.ReadAllText(script);
				command.ExecuteNonQuery();
			}
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public static void Main(string[] args)
		{
			SqlServer server = new SqlServer(int.Parse(args[0]), args[1], args[2..]);
			Console.WriteLine("SQL Server stand-in listens on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		private void Accept()
		{
			while (true)
			{
				NetworkStream stream = listener.AcceptTcpClient().GetStream();
				new Thread(() => Serve(stream)) { IsBackground = true }.Start();
			}
		}

		private void Serve(NetworkStream stream)
		{
			try
			{
				while (true)
				{
					byte type;
					byte[] message = Read(stream, out type);
					MemoryStream reply = new MemoryStream();
					BinaryWriter w = new BinaryWriter(reply);
					if (type == 0x12)
					{
						// PRELOGIN: VERSION and ENCRYPTION 2, not supported, so the client starts no TLS.
						w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
					}
					else if (type == 0x10)
					{
						// LOGIN7: any login; ENVCHANGE with the collation, LOGINACK for TDS 7.4, DONE.
						w.Write((byte)0xE3);
						w.Write((ushort)8);
						w.Write((byte)7);
						w.Write((byte)5);
						w.Write(collation);
						w.Write((byte)0);
						w.Write((byte)0xAD);
						w.Write((ushort)28);
						w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
						WriteName(w, "SqlServer");
						w.Write(new byte[] { 10, 0, 0, 0 });
						Done(w, 0, 0);
					}
					else if (type == 0x01)
					{
						int start = BitConverter.ToInt32(message, 0);
						Execute(w, db.CreateCommand(), Encoding.Unicode.GetString(message, start, message.Length - start));
					}
					else if (type == 0x03)
					{
						Call(w, message);
					}
					Write(stream, reply.ToArray());
				}
			}
			catch (Exception)
			{
				// The client is gone, or sent what this stand-in does not speak: the connection ends.
			}
			finally
			{
				stream.Dispose();
			}
		}

		private static byte[] Read(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				stream.ReadExactly(header);
				byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(payload);
				message.Write(payload);
			}
			while ((header[1] & 1) == 0);
			type = header[0];
			return message.ToArray();
		}

		private static void Write(Stream stream, byte[] data)
		{
			int offset = 0;
			do
			{
				int length = Math.Min(4088, data.Length - offset);
				byte status = (byte)(offset + length == data.Length ? 1 : 0);
				stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
				stream.Write(data, offset, length);
				offset += length;
			}
			while (offset < data.Length);
		}

		/// <summary>
		/// An RPC of sp_executesql: the statement, its declarations, then the values, as NVARCHAR or DATETIMN.
		/// </summary>
		private void Call(BinaryWriter w, byte[] message)
		{
			SqliteCommand command = db.CreateCommand();
			string sql = null;
			int pos = BitConverter.ToInt32(message, 0) + 6;
			for (int index = 0; pos < message.Length; index++)
			{
				string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
				pos += message[pos] * 2 + 2;
				object value = DBNull.Value;
				if (message[pos] == 0xE7)
				{
					int length = BitConverter.ToUInt16(message, pos + 8);
					pos += 10;
					if (length != 0xFFFF)
					{
						value = Encoding.Unicode.GetString(message, pos, length);
						pos += length;
					}
				}
				else if (message[pos] == 0x6F)
				{
					int length = message[pos + 2];
					pos += 3;
					if (length == 8)
					{
						value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(message, pos)).AddMilliseconds(BitConverter.ToUInt32(message, pos + 4) * 10 / 3.0);
					}
					pos += length;
				}
				else
				{
					// An RPC parameter of any type other than nvarchar or datetime ends the
					// connection here, whereas SQL Server accepts parameters of the other TDS
					// types too.
					throw new NotSupportedException("Unsupported parameter type " + message[pos]);
				}
				if (index == 0)
				{
					sql = (string)value;
				}
				else if (index > 1)
				{
					command.Parameters.AddWithValue(name.ToLowerInvariant(), value);
				}
			}
			Execute(w, command, sql);
		}

		/// <summary>
		/// Runs the SQL one request at a time. Parameter names are matched case-insensitively, as under
		/// SQL Server's default collation; every column goes back as nvarchar.
		/// </summary>
		private void Execute(BinaryWriter w, SqliteCommand command, string sql)
		{
			command.CommandText = Regex.Replace(sql, @"@\w+", m => m.Value.ToLowerInvariant());
			try
			{
				lock (db)
				{
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						long count = reader.RecordsAffected;
						if (reader.FieldCount > 0)
						{
							w.Write((byte)0x81);
							w.Write((ushort)reader.FieldCount);
							for (int i = 0; i < reader.FieldCount; i++)
							{
								w.Write(0);
								w.Write((ushort)1);
								w.Write((byte)0xE7);
								w.Write((ushort)8000);
								w.Write(collation);
								WriteName(w, reader.GetName(i));
							}
							for (count = 0; reader.Read(); count++)
							{
								w.Write((byte)0xD1);
								for (int i = 0; i < reader.FieldCount; i++)
								{
									byte[] text = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
									w.Write((ushort)(text == null ? 0xFFFF : text.Length));
									w.Write(text ?? new byte[0]);
								}
							}
						}
						Done(w, 0x10, count);
					}
				}
			}
			catch (Exception e) when (e is SqliteException || e is InvalidOperationException)
			{
				byte[] text = Encoding.Unicode.GetBytes(e.Message);
				w.Write((byte)0xAA);
				w.Write((ushort)(text.Length + 14));
				// Every error goes back as number 50000, state 1, class 16, with SQLite's message
				// and no server or procedure name, unlike SQL Server, which sends each error's own
				// number.
				w.Write(50000);
				w.Write((byte)1);
				w.Write((byte)16);
				w.Write((ushort)(text.Length / 2));
				w.Write(text);
				w.Write((ushort)0);
				w.Write(0);
				Done(w, 2, 0);
			}
		}

		private static void WriteName(BinaryWriter w, string name)
		{
			w.Write((byte)name.Length);
			w.Write(Encoding.Unicode.GetBytes(name));
		}

		private static void Done(BinaryWriter w, ushort status, long count)
		{
			w.Write((byte)0xFD);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}
	}
}
