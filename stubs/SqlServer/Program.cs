// A stand-in for SQL Server and the ledger procedure [dbo].[P_F_G_UPD_LEDGER_JOURNAL]. It speaks only the
// TDS that TestApp_UDTT's System.Data.SqlClient code uses: PRELOGIN without any TLS, LOGIN7 for any SQL
// login, then the one RPC, whose outputs it computes from the rows of the table-valued parameter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    class Program
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xd0, 0x00, 0x34 };
        // Columns of the ledger journal table type that carry the amounts (0-based).
        const int DebitAmountColumn = 25, CreditAmountColumn = 26;
        static int batchNumber = 0;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try { Serve(client.GetStream()); }
                    catch (IOException) { }
                }
            }
        }

        // Answers one connection's messages until the client closes it.
        static void Serve(Stream stream)
        {
            byte[] message;
            int type;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                // Every PRELOGIN gets the same fixed bytes, whatever the client asks; SQL Server
                // negotiates encryption with each client.
                if (type == 0x12)
                    Send(stream, new byte[] { 0x00, 0x00, 0x0b, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xff, 0x0f, 0x00, 0x07, 0xd0, 0x00, 0x00, 0x02 });
                else if (type == 0x10)
                    Send(stream, LoginReply());
                else if (type == 0x03)
                    Send(stream, RunProcedure(new BinaryReader(new MemoryStream(message), Encoding.Unicode)));
            }
        }

        // Reads the packets of one message up to the one marked end-of-message; null at end of stream.
        static byte[] ReadMessage(Stream stream, out int type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (stream.Read(header, 0, 1) == 0) return null;
                stream.ReadExactly(header, 1, 7);
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        /// <summary>
        /// Each reply goes out as a single packet marked end-of-message, whatever its length; SQL
        /// Server splits replies at the negotiated packet size.
        /// </summary>
        static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0x00, 0x00, 0x01, 0x00 });
            stream.Write(payload);
        }

        static byte[] LoginReply()
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply, Encoding.Unicode);
            w.Write(new byte[] { 0xe3, 0x08, 0x00, 0x07, 0x05 });
            w.Write(Collation);
            w.Write((byte)0x00);
            string program = "SQL Server stand-in";
            w.Write((byte)0xad);
            w.Write((short)(10 + program.Length * 2));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteName(w, program);
            w.Write(new byte[] { 0x10, 0x00, 0x00, 0x00 });
            WriteDone(w, 0xfd, 0x00);
            return reply.ToArray();
        }

        // Reads the RPC's parameters, runs the ledger procedure on the journal rows and answers its outputs.
        static byte[] RunProcedure(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadInt32();
            // The procedure name is only printed, so every RPC gets the ledger outputs; SQL Server
            // fails a call to a procedure that does not exist.
            string procedure = new string(r.ReadChars(r.ReadUInt16()));
            r.ReadUInt16();
            var outputs = new List<string>();
            List<object[]> rows = new List<object[]>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = ReadName(r);
                bool output = (r.ReadByte() & 0x01) != 0;
                byte type = r.ReadByte();
                if (type == 0xf3)
                    rows = ReadTable(r);
                else
                    ReadValue(r, type, ReadTypeInfo(r, type));
                if (output) outputs.Add(name);
            }

            int failed = 0;
            foreach (var row in rows)
                if (IsZeroOrNull(row[DebitAmountColumn]) && IsZeroOrNull(row[CreditAmountColumn])) failed++;
            var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["@chvReturnStatus"] = failed == 0 ? "SUCCESS" : "FAILED",
                ["@intBatchNumber"] = ++batchNumber,
                ["@intRecordsReceived"] = rows.Count,
                ["@intRecordsValidated"] = rows.Count - failed,
                ["@intRecordsFailed"] = failed,
            };
            Console.WriteLine($"{procedure}: batch {batchNumber}, {rows.Count} received, {failed} failed");

            var reply = new MemoryStream();
            var w = new BinaryWriter(reply, Encoding.Unicode);
            for (int i = 0; i < outputs.Count; i++)
            {
                w.Write((byte)0xac);
                w.Write((short)i);
                WriteName(w, outputs[i]);
                w.Write((byte)0x01);
                w.Write(0);
                w.Write((short)0);
                if (results[outputs[i]] is string status)
                {
                    w.Write(new byte[] { 0xa7, 0x32, 0x00 });
                    w.Write(Collation);
                    w.Write((short)status.Length);
                    w.Write(Encoding.ASCII.GetBytes(status));
                }
                else
                {
                    w.Write(new byte[] { 0x26, 0x04, 0x04 });
                    w.Write((int)results[outputs[i]]);
                }
            }
            WriteDone(w, 0xfe, 0xe0);
            return reply.ToArray();
        }

        // A table-valued parameter: its column types, then its rows, each value read by its column's type.
        static List<object[]> ReadTable(BinaryReader r)
        {
            for (int i = 0; i < 3; i++) ReadName(r);
            int count = r.ReadUInt16();
            var types = new byte[count];
            var sizes = new int[count];
            for (int c = 0; c < count; c++)
            {
                r.ReadBytes(6);
                types[c] = r.ReadByte();
                sizes[c] = ReadTypeInfo(r, types[c]);
                ReadName(r);
            }
            r.ReadByte();
            var rows = new List<object[]>();
            while (r.ReadByte() == 0x01)
            {
                var row = new object[count];
                for (int c = 0; c < count; c++) row[c] = ReadValue(r, types[c], sizes[c]);
                rows.Add(row);
            }
            return rows;
        }

        // Returns the type's maximum length; string types also carry a collation.
        static int ReadTypeInfo(BinaryReader r, byte type)
        {
            if (type == 0xe7 || type == 0xa7)
            {
                int size = r.ReadUInt16();
                r.ReadBytes(5);
                return size;
            }
            return r.ReadByte();
        }

        static object ReadValue(BinaryReader r, byte type, int size)
        {
            if (type == 0xe7 || type == 0xa7)
            {
                var encoding = type == 0xe7 ? Encoding.Unicode : Encoding.Latin1;
                if (size != 0xffff)
                {
                    int length = r.ReadUInt16();
                    return length == 0xffff ? null : encoding.GetString(r.ReadBytes(length));
                }
                // PLP: a total length (all ones for null), then chunks up to a zero-length one.
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var bytes = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) != 0;) bytes.Write(r.ReadBytes(chunk));
                return encoding.GetString(bytes.ToArray());
            }
            int n = r.ReadByte();
            if (n == 0) return null;
            if (type == 0x6d) return n == 8 ? r.ReadDouble() : r.ReadSingle();
            if (type == 0x68) return r.ReadByte() != 0;
            return n == 8 ? r.ReadInt64() : n == 4 ? r.ReadInt32() : n == 2 ? r.ReadInt16() : (object)r.ReadByte();
        }

        static bool IsZeroOrNull(object amount)
        {
            return amount == null || Convert.ToDouble(amount) == 0;
        }

        static string ReadName(BinaryReader r)
        {
            return new string(r.ReadChars(r.ReadByte()));
        }

        static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteDone(BinaryWriter w, byte token, byte command)
        {
            w.Write(token);
            w.Write((short)0);
            w.Write((short)command);
            w.Write(0L);
        }
    }
}
