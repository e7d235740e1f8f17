// Stand-in for the Minecraft test server, for a local try of the launcher's status check.
// It is not a game server: it answers the status protocol (handshake, status request, ping)
// with its own settings and closes every login attempt.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class StatusStub
{
    public static void Main(string[] args)
    {
        IPAddress address = IPAddress.Loopback;
        int port = 25565, maxPlayers = 20, protocol = 774;
        string version = "1.21.11";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--address": address = IPAddress.Parse(args[i + 1]); break;
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--max-players": maxPlayers = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--version": version = args[i + 1]; break;
                case "--protocol": protocol = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        TcpListener listener = new TcpListener(address, port);
        listener.Start();
        Console.WriteLine("Minecraft status stand-in on " + listener.LocalEndpoint + " (" + version + ", protocol " + protocol + ")");
        Serve(listener, maxPlayers, version, protocol);
    }

    /// <summary>Answers status requests until the listener is stopped.</summary>
    public static void Serve(TcpListener listener, int maxPlayers, string version = "1.21.11", int protocol = 774)
    {
        // The reply is built once with zero players online and a fixed description, unlike a real
        // server, which reports its current player count and configured message.
        string status = new JavaScriptSerializer().Serialize(new
        {
            version = new { name = version, protocol = protocol },
            players = new { max = maxPlayers, online = 0 },
            description = new { text = "Minecraft status stand-in" }
        });
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            Task.Run(() => Answer(client, status));
        }
    }

    private static void Answer(TcpClient client, string status)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            stream.ReadTimeout = 5000;
            try
            {
                BinaryReader handshake = Packet(stream);
                if (ReadInteger(handshake) != 0x00) return;
                ReadInteger(handshake);
                handshake.ReadBytes(ReadInteger(handshake));
                handshake.ReadBytes(2);
                if (ReadInteger(handshake) != 1) return;
                while (true)
                {
                    BinaryReader request = Packet(stream);
                    int id = ReadInteger(request);
                    MemoryStream reply = new MemoryStream();
                    WriteInteger(reply, id);
                    if (id == 0x00)
                    {
                        byte[] json = Encoding.UTF8.GetBytes(status);
                        WriteInteger(reply, json.Length);
                        reply.Write(json, 0, json.Length);
                    }
                    else if (id == 0x01)
                    {
                        reply.Write(request.ReadBytes(8), 0, 8);
                    }
                    else return;
                    MemoryStream frame = new MemoryStream();
                    WriteInteger(frame, (int)reply.Length);
                    reply.WriteTo(frame);
                    frame.WriteTo(stream);
                    if (id == 0x01) return;
                }
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
        }
    }

    private static BinaryReader Packet(Stream stream)
    {
        int length = ReadInteger(new BinaryReader(stream));
        if (length < 1 || length > 32767) throw new InvalidDataException();
        byte[] payload = new byte[length];
        for (int offset = 0, read; offset < length; offset += read)
            if ((read = stream.Read(payload, offset, length - offset)) == 0) throw new EndOfStreamException();
        return new BinaryReader(new MemoryStream(payload));
    }

    private static int ReadInteger(BinaryReader input)
    {
        int value = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            byte next = input.ReadByte();
            value |= (next & 0x7F) << shift;
            if ((next & 0x80) == 0) return value;
        }
        throw new InvalidDataException();
    }

    private static void WriteInteger(Stream output, int value)
    {
        while ((value & ~0x7F) != 0) { output.WriteByte((byte)((value & 0x7F) | 0x80)); value = (int)((uint)value >> 7); }
        output.WriteByte((byte)value);
    }
}
