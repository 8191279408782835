// Stand-in for the MongoDB server (mongod), used to run and test the User Data service; not the real server.
// Speaks just enough of the wire protocol for MongoDB.Driver 2.30 and keeps all data in memory.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Mongod;

public static class Program
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;

    private static int _nextRequestId;
    private static int _nextConnectionId;

    public static void Main(string[] args)
    {
        // The port is a bare first argument here, whereas mongod takes it through --port; the
        // default 27017 is mongod's own.
        int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Mongod stand-in listening on 127.0.0.1:" + port);
        Console.Out.Flush();
        var commands = new Commands();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            int connectionId = Interlocked.Increment(ref _nextConnectionId);
            new Thread(() => Serve(client, commands, connectionId)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client, Commands commands, int connectionId)
    {
        try
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                var reader = new BinaryReader(stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    int requestId = reader.ReadInt32();
                    reader.ReadInt32();
                    int opCode = reader.ReadInt32();
                    var body = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                    byte[] reply = opCode == OpQuery ? HandleQuery(body, requestId, commands, connectionId)
                        : opCode == OpMsg ? HandleMsg(body, requestId, commands, connectionId)
                        : throw new InvalidDataException("Unsupported opCode " + opCode);
                    if (reply != null)
                    {
                        stream.Write(reply);
                    }
                }
            }
        }
        catch (Exception)
        {
            // The client closed the connection or sent something unreadable: drop the connection.
        }
    }

    // OP_QUERY is only used by the driver for the handshake on admin.$cmd; it is answered with OP_REPLY.
    private static byte[] HandleQuery(BinaryReader body, int requestId, Commands commands, int connectionId)
    {
        body.ReadInt32();
        string ns = ReadCString(body);
        body.ReadInt64();
        BsonDocument result = commands.Execute(ns.Substring(0, ns.IndexOf('.')), ReadDocument(body), connectionId);
        var prefix = new byte[20];
        prefix[16] = 1;
        return Message(requestId, OpReply, prefix, result);
    }

    private static byte[] HandleMsg(BinaryReader body, int requestId, Commands commands, int connectionId)
    {
        uint flags = body.ReadUInt32();
        // A CRC-32C checksum announced by flag bit 0 is cut off without being verified, whereas
        // mongod rejects a message whose checksum does not match.
        long end = body.BaseStream.Length - ((flags & 1) != 0 ? 4 : 0);
        BsonDocument command = null;
        var sequences = new BsonDocument();
        while (body.BaseStream.Position < end)
        {
            byte kind = body.ReadByte();
            if (kind == 0)
            {
                command = ReadDocument(body);
            }
            else if (kind == 1)
            {
                long stop = body.BaseStream.Position + body.ReadInt32();
                string identifier = ReadCString(body);
                var documents = new BsonArray();
                while (body.BaseStream.Position < stop)
                {
                    documents.Add(ReadDocument(body));
                }
                sequences[identifier] = documents;
            }
            else
            {
                throw new InvalidDataException("Unknown OP_MSG section kind " + kind);
            }
        }
        command.Merge(sequences, true);
        BsonDocument result = commands.Execute(command.GetValue("$db", "admin").AsString, command, connectionId);
        return (flags & 2) != 0 ? null : Message(requestId, OpMsg, new byte[5], result);
    }

    private static byte[] Message(int responseTo, int opCode, byte[] prefix, BsonDocument document)
    {
        byte[] bson = document.ToBson();
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(16 + prefix.Length + bson.Length);
        writer.Write(Interlocked.Increment(ref _nextRequestId));
        writer.Write(responseTo);
        writer.Write(opCode);
        writer.Write(prefix);
        writer.Write(bson);
        return stream.ToArray();
    }

    private static BsonDocument ReadDocument(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        reader.BaseStream.Position -= 4;
        return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(length));
    }

    private static string ReadCString(BinaryReader reader)
    {
        var bytes = new MemoryStream();
        for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
        {
            bytes.WriteByte(b);
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
