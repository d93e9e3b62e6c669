/*
 * Serves this machine's browser over loopback. A plain GET returns the state as JSON, and a
 * WebSocket upgrade keeps the connection open for pushed updates. Start binds each loopback
 * address and gives it an Accept thread, which starts a Serve thread per connection. Serve parses
 * the request head and refuses anything whose Host or Origin is not local. It then either replies
 * and closes, or adds the stream to Clients. Broadcast writes a frame to every stream in Clients,
 * and Send's per-stream lock keeps those writes from interleaving with Serve's own.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RedlineLink;

/// <summary>
/// The WebSocket server, one thread per client, localhost-only — that is what
/// keeps the origin safe.
/// </summary>
public static class WebSockets
{
    /// <summary>
    /// Serve and Broadcast threads both use this list, so every access takes its lock.
    /// </summary>
    private static readonly List<NetworkStream> Clients = new();

    public static void Start(int port)
    {
        // Both loopback addresses, because whether "localhost" means 127.0.0.1
        // or ::1 depends on the machine, and a browser will use either.
        foreach (var addr in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            // A failed bind, such as a port already in use or no IPv6, skips that address while
            // the other still listens.
            try
            {
                var l = new TcpListener(addr, port);
                l.Start();
                new Thread(() => Accept(l)) { IsBackground = true,
                                              Name = "ws" }.Start();
            }
            catch (SocketException) { }
        }
    }

    private static void Accept(TcpListener l)
    {
        // AcceptTcpClient blocks, so Quit is only seen after the next connection arrives. Socket
        // errors are retried.
        while (!Program.Quit)
        {
            TcpClient c;
            try { c = l.AcceptTcpClient(); }
            catch (SocketException) { continue; }
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    /// <summary>Determine whether we're receiving a plain fetch for the state or a WebSocket connection</summary>
    private static void Serve(TcpClient c)
    {
        var s = c.GetStream();
        try
        {
            // The client gets five seconds to deliver the request head. A slower one ends with an
            // IOException, which is caught below.
            c.ReceiveTimeout = 5000;
            var head = ReadHead(s);
            if (head is null) { c.Close(); return; }

            // ReadHead keeps the closing blank line, so the split ends in empty entries. Those
            // have no colon and are skipped.
            var req = head.Split("\r\n");
            var parts = req[0].Split(' ');
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in req.Skip(1))
            {
                int i = line.IndexOf(':');
                // Splits at the first colon, so "Host: localhost:8080" keeps its port in the
                // value. A repeated header keeps its last value.
                if (i > 0) h[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
            string host = h.GetValueOrDefault("Host", "");
            // Strips the port: "[::1]:8080" gives "[::1]" and "localhost:8080" gives "localhost".
            string name = host.StartsWith("[") ? host[..(host.IndexOf(']') + 1)]
                                               : host.Split(':')[0];

            string origin = h.GetValueOrDefault("Origin", "");
            bool localName = name == "localhost" || name == "127.0.0.1" ||
                             name == "[::1]";
            // A page opened from file:// sends that as its Origin. "null" is
            // refused: any webpage can send it from a sandboxed frame.
            bool localOrigin = origin == "" ||
                origin.StartsWith("file://", StringComparison.OrdinalIgnoreCase);

            // Anything other than a GET with a local Host and a local Origin ends here.
            if (parts.Length < 2 || parts[0] != "GET" || !localName || !localOrigin)
            {
                Reply(s, "403 Forbidden", "text/plain",
                      "forbidden"u8.ToArray());
                c.Close();
                return;
            }

            if (!h.TryGetValue("Sec-WebSocket-Key", out var key))
            {
                // Plain GET: the state is answered here rather than over the
                // socket. The host and origin checks above are what keeps this
                // safe: a webpage cannot spoof its own Origin, so only this
                // machine's own browser — over exactly this URL — reaches the
                // line below.
                if (parts[1] is "/state.json" or "/state" or "/")
                    Reply(s, "200 OK", "application/json",
                          Program.Dash.StateJson(Program.Now(), Program.Port,
                                                 Program.Pps,
                                                 Program.LinkState,
                                                 "companion"));
                else Reply(s, "404 Not Found", "text/plain", "not found"u8.ToArray());
                c.Close();
                return;
            }

            // The accept value is the Base64 SHA-1 of the client's key joined with the fixed GUID
            // that the WebSocket handshake defines.
            string accept = Convert.ToBase64String(SHA1.HashData(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] resp = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: " +
                "Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            s.Write(resp);

            // Zero removes the head timeout, so an upgraded socket may stay quiet indefinitely.
            c.ReceiveTimeout = 0;
            // The stream is added before the first send, so a Broadcast may arrive first. Send's
            // lock keeps both frames whole.
            lock (Clients) Clients.Add(s);
            Send(s, Program.Dash.StateJson(Program.Now(), Program.Port, Program.Pps, Program.LinkState, "companion"));

            // Drain whatever the browser sends, until it goes away.
            var junk = new byte[512];
            while (!Program.Quit)
            {
                int n = s.Read(junk, 0, junk.Length);
                // Stops on end of stream, or when a read starts with a close frame, whose opcode
                // is 8 in the low bits of the first byte.
                if (n <= 0 || (junk[0] & 0x0F) == 0x8) break;
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        // Reached on every path after the upgrade, so the stream leaves Clients however the
        // connection ends.
        lock (Clients) Clients.Remove(s);
        try { c.Close(); } catch (SocketException) { }
    }

    private static string? ReadHead(NetworkStream s)
    {
        var sb = new StringBuilder();
        var b = new byte[1];
        // Reads one byte at a time so nothing past the blank line is taken off the stream. A head
        // of 8192 chars without one counts as no request.
        while (sb.Length < 8192)
        {
            if (s.Read(b, 0, 1) <= 0) return null;
            sb.Append((char)b[0]);
            if (sb.Length >= 4 &&
                sb[^1] == '\n' && sb[^2] == '\r' && sb[^3] == '\n' && sb[^4] == '\r')
                return sb.ToString();
        }
        return null;
    }

    /// <summary>CORS stays open on these — unlike the WebSocket itself — because
    /// the only things that can reach the port at all are this machine's own
    /// browser over http://localhost, already gated by the Origin/Host check at
    /// the top.</summary>
    private static void Reply(NetworkStream s, string status, string type, byte[] body)
    {
        // Connection: close plus an exact Content-Length lets the browser take the body without
        // chunking. The caller closes the socket afterwards.
        string head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: " +
                      $"{body.Length}\r\nAccess-Control-Allow-Origin: *\r\n" +
                      "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        s.Write(Encoding.ASCII.GetBytes(head));
        s.Write(body);
    }

    private static void Send(NetworkStream s, byte[] payload)
    {
        int n = payload.Length;
        // 0x81 marks a final text frame, and server frames are not masked. Up to 125 bytes the
        // length fits the second byte. Up to 65535 it follows 126 as two big-endian bytes, so 300
        // gives 81 7E 01 2C. Larger payloads throw.
        byte[] hdr = n < 126 ? new byte[] { 0x81, (byte)n }
            : n < 65536 ? new byte[] { 0x81, 126, (byte)(n >> 8), (byte)n }
            : throw new InvalidOperationException("too big");
        lock (s) { s.Write(hdr); s.Write(payload); }
    }

    public static void Broadcast(byte[] json)
    {
        NetworkStream[] snapshot;
        // Copies the list under the lock so slow writes happen outside it. A failed send drops
        // that client, and Serve's later Remove is then a no-op.
        lock (Clients) snapshot = Clients.ToArray();
        foreach (var s in snapshot)
            try { Send(s, json); }
            catch (Exception) { lock (Clients) Clients.Remove(s); }
    }
}
