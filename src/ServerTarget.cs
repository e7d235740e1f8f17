/*
 * Asks a server for its status over TCP and returns the parsed JSON reply, or null when the server
 * is unreachable or answers badly. Probe sends a handshake and a status request in one buffer,
 * then reads one length-prefixed reply and deserializes its JSON into ServerStatus. All framing
 * integers use the 7-bit varint format of WriteInteger and ReadInteger. ForOperatorHost can first
 * swap in a loopback target.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

sealed class ServerTarget {
    internal const int Protocol = 774;
    internal readonly string Host;
    internal readonly int Port;

    internal ServerTarget(string host, int port) {
        Host = host;
        Port = port;
    }

    internal string Address {
        // A host containing a colon, such as an IPv6 literal, is bracketed so the port stays
        // separable: "::1" with port 25565 gives "[::1]:25565".
        get { return (Host.IndexOf(':') >= 0 ? "[" + Host + "]" : Host) + ":" + Port; }
    }

    internal ServerTarget ForOperatorHost() {
        string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JNLauncher", "operator", "test-public-address.txt");
        try {
            return string.Equals(File.ReadAllText(marker).Trim(), Address, StringComparison.OrdinalIgnoreCase)
                ? new ServerTarget("127.0.0.1", Port) : this;
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        return this;
    }

    internal async Task<ServerStatus> Probe(CancellationToken token) {
        using (TcpClient client = new TcpClient())
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            try {
                deadline.CancelAfter(TimeSpan.FromSeconds(4));
                // ConnectAsync takes no token, so closing the client on the 4-second deadline or
                // on caller cancellation is what aborts a hanging connect.
                CancellationTokenRegistration abort = deadline.Token.Register(client.Close);
                try {
                    await client.ConnectAsync(Host, Port).ConfigureAwait(false);
                    using (NetworkStream stream = client.GetStream())
                    using (MemoryStream handshake = new MemoryStream())
                    using (MemoryStream frame = new MemoryStream()) {
                        byte[] name = Encoding.UTF8.GetBytes(Host);
                        // Handshake body: packet id 0, protocol, host as length-prefixed UTF-8,
                        // port as two big-endian bytes, then 1 to request status.
                        handshake.WriteByte(0x00);
                        WriteInteger(handshake, Protocol);
                        WriteInteger(handshake, name.Length);
                        handshake.Write(name, 0, name.Length);
                        handshake.WriteByte((byte)(Port >> 8));
                        handshake.WriteByte((byte)Port);
                        handshake.WriteByte(0x01);
                        // The handshake goes out prefixed by its length, followed by the status
                        // request packet of length 1 and id 0.
                        WriteInteger(frame, (int)handshake.Length);
                        handshake.WriteTo(frame);
                        frame.WriteByte(0x01);
                        frame.WriteByte(0x00);
                        byte[] request = frame.ToArray();
                        await stream.WriteAsync(request, 0, request.Length, deadline.Token).ConfigureAwait(false);
                        int packetLength = await ReadInteger(stream, deadline.Token).ConfigureAwait(false);
                        // Three bytes is the minimum for packet id, JSON length and one JSON byte;
                        // the cap bounds allocation at 1 MiB.
                        if (packetLength < 3 || packetLength > 1048576) return null;
                        byte[] payload = new byte[packetLength];
                        for (int offset = 0; offset < packetLength;) {
                            int read = await stream.ReadAsync(payload, offset, packetLength - offset, deadline.Token).ConfigureAwait(false);
                            if (read == 0) return null;
                            offset += read;
                        }
                        using (MemoryStream content = new MemoryStream(payload)) {
                            if (await ReadInteger(content, deadline.Token).ConfigureAwait(false) != 0) return null;
                            int jsonLength = await ReadInteger(content, deadline.Token).ConfigureAwait(false);
                            // The declared JSON byte count must exactly match the bytes left after
                            // the two varints.
                            if (jsonLength != content.Length - content.Position) return null;
                            ServerStatus status = (ServerStatus)new DataContractJsonSerializer(typeof(ServerStatus))
                                .ReadObject(content);
                            // A reply without a version object counts as invalid; Players may
                            // still be null.
                            return status != null && status.Version != null ? status : null;
                        }
                    }
                } finally {
                    abort.Dispose();
                }
            } catch (Exception error) {
                // Listed failures, including the timeout's cancellation, become null; any other
                // exception propagates.
                if (!(error is IOException) && !(error is SocketException) &&
                    !(error is InvalidOperationException) && !(error is OperationCanceledException) &&
                    !(error is SerializationException) && !(error is ArgumentException) &&
                    !(error is InvalidDataException)) throw;
                // Cancellation by the caller's own token is rethrown rather than reported as an
                // unreachable server.
                token.ThrowIfCancellationRequested();
                return null;
            }
        }
    }

    private static void WriteInteger(Stream output, int value) {
        // Emits 7 bits per byte, low group first, with the high bit meaning more follow: 774
        // becomes 0x86 0x06.
        while (value >= 0x80) { output.WriteByte((byte)((value & 0x7F) | 0x80)); value >>= 7; }
        output.WriteByte((byte)value);
    }

    private static async Task<int> ReadInteger(Stream input, CancellationToken token) {
        byte[] buffer = new byte[1];
        for (int value = 0, shift = 0; shift < 35; shift += 7) {
            if (await input.ReadAsync(buffer, 0, 1, token).ConfigureAwait(false) != 1)
                throw new EndOfStreamException();
            // The fifth byte may add only 4 bits, keeping the result within 32 bits; a
            // continuation bit there also fails.
            if (shift == 28 && (buffer[0] & 0xF0) != 0) throw new InvalidDataException();
            value |= (buffer[0] & 0x7F) << shift;
            if ((buffer[0] & 0x80) == 0) return value;
        }
        throw new InvalidDataException();
    }
}
