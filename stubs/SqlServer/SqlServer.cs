// Stand-in for SQL Server, which this machine does not have: a small TDS server on 127.0.0.1 that keeps the role
// database's three tables in memory (as src/Security/sts/Security/Database/Security.sql makes and seeds them) and
// runs the stored procedures MinoTia.Security.Authentication.Utils calls. It speaks only what System.Data.SqlClient
// needs for them: PRELOGIN without encryption, LOGIN7 (any SQL login is taken) and RPC calls.
// Usage: SqlServer.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SqlServer
    {
        public static readonly Guid SuperUsersId = new Guid("898e3b65-563d-4d8f-93a6-3da3723c3465");

        public readonly List<(Guid Id, string Name, string Description)> Roles = new List<(Guid, string, string)> { (SuperUsersId, "SuperUsers", "Built-in") };
        public readonly List<(string UserId, Guid RoleId)> UserRoles = new List<(string, Guid)>();
        public readonly List<(string UserRoleName, string UserId, string Domains)> MemberOf = new List<(string, string, string)>();

        // TDS packet types, tokens and data types
        const byte Prelogin = 0x12, Login7 = 0x10, Rpc = 0x03, TabularResult = 0x04;
        const byte ColMetadata = 0x81, Row = 0xD1, EnvChange = 0xE3, LoginAck = 0xAD, Error = 0xAA, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const byte GuidN = 0x24, VarChar = 0xA7, NVarChar = 0xE7;
        const ushort DoneError = 0x02, DoneCount = 0x10;

        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding CodePage = Encoding.GetEncoding(1252);

        // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte: not supported)
        static readonly byte[] PreloginResponse = { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 };

        private readonly TcpListener _listener;

        public SqlServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        static void Main(string[] args)
        {
            new SqlServer(int.Parse(args[0])).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    BinaryReader reader = new BinaryReader(stream);
                    byte type;
                    byte[] message;
                    while ((message = Receive(reader, out type)) != null)
                    {
                        MemoryStream response = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(response);
                        if (type == Prelogin)
                            writer.Write(PreloginResponse);
                        else if (type == Login7)
                            Login(writer);
                        else if (type == Rpc)
                            lock (this)
                                Call(new BinaryReader(new MemoryStream(message)), writer);
                        else
                        {
                            WriteError(writer, 40000, "Only stored procedure calls are supported.");
                            WriteDone(writer, Done, DoneError, 0);
                        }
                        Send(stream, response.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Unlike SQL Server, which also reports database, language and packet size changes at
        /// login, this stub sends only a collation change and an acknowledgement that names itself
        /// with a fixed version 11.0.0.0.
        /// </summary>
        private static void Login(BinaryWriter writer)
        {
            WriteToken(writer, EnvChange, token =>
            {
                token.Write((byte)7);
                token.Write((byte)Collation.Length);
                token.Write(Collation);
                token.Write((byte)0);
            });
            WriteToken(writer, LoginAck, token =>
            {
                token.Write((byte)1);                               // SQL_TSQL
                token.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                WriteBVarChar(token, "SqlServer");
                token.Write(new byte[] { 11, 0, 0, 0 });
            });
            WriteDone(writer, Done, 0, 0);
        }

        private void Call(BinaryReader reader, BinaryWriter writer)
        {
            reader.ReadBytes(reader.ReadInt32() - 4);           // ALL_HEADERS
            string procedure = ReadUnicode(reader, reader.ReadUInt16());
            reader.ReadUInt16();                                // option flags

            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = ReadUnicode(reader, reader.ReadByte());
                reader.ReadByte();                              // status flags
                byte type = reader.ReadByte();
                if (type == GuidN)
                {
                    reader.ReadByte();
                    int length = reader.ReadByte();
                    parameters[name] = length == 0 ? null : (object)new Guid(reader.ReadBytes(length));
                }
                else if (type == NVarChar || type == VarChar)
                {
                    reader.ReadUInt16();                        // maximum length
                    reader.ReadBytes(Collation.Length);
                    int length = reader.ReadUInt16();
                    parameters[name] = length == 0xFFFF ? null : (type == NVarChar ? Encoding.Unicode : CodePage).GetString(reader.ReadBytes(length));
                }
                else
                    throw new IOException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
            Console.WriteLine("{0} {1}", procedure, string.Join(", ", parameters.Select(parameter => parameter.Key + "=" + parameter.Value)));

            long count = 1;
            switch (procedure.ToUpperInvariant())
            {
                case "GET_ROLE_BYNAME":
                    List<Guid> ids = Roles.Where(role => string.Equals(role.Name, (string)parameters["@Name"], StringComparison.OrdinalIgnoreCase)).Select(role => role.Id).ToList();
                    writer.Write(ColMetadata);
                    writer.Write((ushort)1);
                    writer.Write(0);                            // user type
                    writer.Write((ushort)0);                    // flags
                    writer.Write(GuidN);
                    writer.Write((byte)16);
                    WriteBVarChar(writer, "ID");
                    foreach (Guid id in ids)
                    {
                        writer.Write(Row);
                        writer.Write((byte)16);
                        writer.Write(id.ToByteArray());
                    }
                    count = ids.Count;
                    break;
                case "INS_ROLE_WITH_NOTIFICATION":
                    Roles.Add(((Guid)parameters["@ID"], (string)parameters["@NAME"], (string)parameters["@DESCRIPTION"]));
                    break;
                case "INS_USER_ROLE_WITH_NOTIFICATION":
                    UserRoles.Add(((string)parameters["@USER_ID"], (Guid)parameters["@ROLE_ID"]));
                    break;
                case "INS_MEMBEROF":
                    MemberOf.Add(((string)parameters["@USER_ROLE_NAME"], (string)parameters["@USER_ID"], (string)parameters["@DOMAINS"]));
                    break;
                case "DEL_ALL_USER_ROLE":
                    count = UserRoles.RemoveAll(userRole => userRole.RoleId == (Guid)parameters["@ROLE_ID"]);
                    break;
                default:
                    // Unlike SQL Server, this stub knows only the five procedures above, so every
                    // other name gets error 2812.
                    WriteError(writer, 2812, "Could not find stored procedure '" + procedure + "'.");
                    WriteDone(writer, DoneProc, DoneError, 0);
                    return;
            }
            WriteDone(writer, DoneInProc, DoneCount, count);
            WriteDone(writer, DoneProc, 0, 0);
        }

        private static byte[] Receive(BinaryReader reader, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header;
            do
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8)
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);                   // until end of message
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            // Responses are always cut into packets of at most 4096 bytes including the 8-byte
            // header, whatever packet size the client asked for at login; SQL Server uses the
            // negotiated size.
            const int size = 4096 - 8;
            for (int offset = 0; ; offset += size)
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, length);
                if (last)
                    return;
            }
        }

        private static string ReadUnicode(BinaryReader reader, int length)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        private static void WriteBVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteToken(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void WriteError(BinaryWriter writer, int number, string message)
        {
            WriteToken(writer, Error, token =>
            {
                token.Write(number);
                token.Write((byte)1);                           // state
                token.Write((byte)16);                          // class
                token.Write((ushort)message.Length);
                token.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(token, "SqlServer");
                WriteBVarChar(token, string.Empty);
                token.Write(1);                                 // line number
            });
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);                            // current command
            writer.Write(count);
        }
    }
}
