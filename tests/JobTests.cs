/*
 * Runs the program as a child process through Companion, each test on freshly picked UDP and
 * HTTP/WebSocket ports, and judges it only from outside. It checks the files the program writes,
 * the datagrams it forwards, its local HTTP and WebSocket answers and its exit on SIGINT. Files
 * and held ports are set up before Start, since the program reads them as it starts.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

namespace RedlineLink;

/// <summary>Each job as a user meets it: the program runs as its own process.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own two free ports.
    /// </summary>
    private readonly int port = Companion.FreePort(), wsPort = Companion.FreePort();

    private static string Str(JsonElement j, string k) => j.GetProperty(k).GetString()!;

    [Fact]
    public void No_tray_start_makes_settings_state_and_heartbeat_and_clears_leftovers()
    {
        using var c = new Companion();
        // A leftover shaped like a temporary copy of state.json, which start must remove.
        File.WriteAllText(c.PathOf("state.json~RF1a2b.TMP"), "");
        c.Start("--port", $"{port}", "--ws-port", $"{wsPort}");

        Assert.Equal("waiting", Str(c.Until("state.json"), "state"));
        Assert.False(File.Exists(c.PathOf("state.json~RF1a2b.TMP")));
        var settings = c.Until("companion-settings.json");
        // The settings file keeps defaults, not the arguments: 5605 for both ports, network off
        // and no forward targets.
        Assert.Equal((5605, false, 0, 5605), (settings.GetProperty("port").GetInt32(), settings.GetProperty("network").GetBoolean(),
            settings.GetProperty("forward").GetArrayLength(), settings.GetProperty("wsPort").GetInt32()));

        var beat = c.Until("companion.json");
        Assert.Equal(("Redline Link", c.Process.Id, port), (Str(beat, "app"), beat.GetProperty("pid").GetInt32(), beat.GetProperty("port").GetInt32()));
        long at = beat.GetProperty("at").GetInt64();
        var next = c.Until("companion.json", j => j.GetProperty("at").GetInt64() != at);
        // Consecutive heartbeats must be 1900 to 3000 apart in their at value.
        Assert.InRange(next.GetProperty("at").GetInt64() - at, 1900, 3000);
    }

    [Fact]
    public void Arguments_override_the_file_and_a_bad_port_becomes_5605()
    {
        using var c = new Companion();
        // The file's usable port loses to the --port argument, and since 5250 is refused the
        // listener falls back to 5605, not to the file's port.
        File.WriteAllText(c.PathOf("companion-settings.json"), $"{{\"port\": {port}, \"wsPort\": {Companion.FreePort()}}}");
        c.Start("--port", "5250", "--ws-port", $"{wsPort}");
        Assert.Equal(5605, c.Until("companion.json").GetProperty("port").GetInt32());
        Assert.StartsWith("HTTP/1.1 200 OK", Companion.Http(wsPort, "GET /state HTTP/1.1\r\nHost: localhost\r\n"));
    }

    [Fact]
    public void Dash_packets_drive_the_state_and_their_absence_pauses_it()
    {
        using var c = new Companion();
        c.Start("--port", $"{port}", "--ws-port", $"{wsPort}");
        c.Until("state.json");
        for (int i = 0; i < 60; i++) { Companion.Send(port, Bytes.Dash(speed: 30 + i)); Thread.Sleep(20); }
        // A 323-byte datagram is no dash packet, so the count must stay 60.
        Companion.Send(port, new byte[323]);

        var s = c.Until("state.json", j => Str(j, "state") == "driving" && j.GetProperty("link").GetProperty("packets").GetInt32() == 60);
        // 89 m/s times 3.6 is 320.4 km/h; 74570 divided by 745.7 is 100.
        Assert.Equal((320.4, 100), (s.GetProperty("speed").GetDouble(), s.GetProperty("power").GetDouble())); // 89 m/s, 74570 W
        Assert.Equal("3", Str(s, "gear"));
        // frac is rpm over max rpm: 6000 / 8000.
        Assert.Equal((6000, 0.75), (s.GetProperty("rpm").GetProperty("now").GetDouble(), s.GetProperty("rpm").GetProperty("frac").GetDouble()));
        // The sleep between sends limits packets to at most about 50 a second, so the rate read
        // stays below 60.
        Assert.InRange(s.GetProperty("link").GetProperty("pps").GetInt32(), 20, 59);
        foreach (var k in new[] { "inputs", "race", "tyres", "g", "pos", "airborne" }) Assert.True(s.TryGetProperty(k, out _), k);
        Assert.Equal("A", Str(s.GetProperty("car"), "piClass"));

        // When packets stop the state turns paused and the count keeps 60.
        Assert.Equal(60, c.Until("state.json", j => Str(j, "state") == "paused").GetProperty("link").GetProperty("packets").GetInt32());
    }

    [Fact]
    public void Every_datagram_reaches_up_to_four_targets_unchanged()
    {
        // Each target binds a free port; the timeout turns a lost datagram into a failure, not a
        // hang.
        UdpClient Target(IPAddress a) => new(new IPEndPoint(a, 0)) { Client = { ReceiveTimeout = 2000 } };
        int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint!).Port;
        using UdpClient a = Target(IPAddress.Loopback), b = Target(IPAddress.IPv6Loopback), d = Target(IPAddress.Loopback),
            e = Target(IPAddress.Loopback), fifth = Target(IPAddress.Loopback);
        using var c = new Companion();
        // A bad entry and the listener's own address, set by --port over the file, take no place among the four.
        File.WriteAllText(c.PathOf("companion-settings.json"), $"{{\"port\": {Companion.FreePort()}, \"wsPort\": {wsPort}, \"forward\": " +
            $"[\"nonsense\", \"localhost:{port}\", \"{Port(a)}\", \"[::1]:{Port(b)}\", \"localhost:{Port(d)}\", \"127.0.0.1:{Port(e)}\", \"{Port(fifth)}\"]}}");
        // Without --ws-port that port comes from the file. A bare number means loopback, and after
        // the two dropped entries a, b, d and e fill the four places.
        c.Start("--port", $"{port}");
        c.Until("state.json");

        // A datagram that is not a dash packet is forwarded too, byte for byte, and each target
        // must get both in the order sent.
        var sent = new[] { "not a dash packet"u8.ToArray(), Bytes.Dash() };
        Companion.Send(port, sent);
        foreach (var u in new[] { a, b, d, e })
            foreach (var datagram in sent)
            {
                var from = new IPEndPoint(IPAddress.IPv6Any, 0);
                Assert.Equal(datagram, u.Receive(ref from));
            }
        fifth.Client.ReceiveTimeout = 300;
        var none = new IPEndPoint(IPAddress.Any, 0);
        // The timeout's SocketException shows nothing reached the fifth target.
        Assert.Throws<SocketException>(() => fifth.Receive(ref none));
    }

    [Fact]
    public void A_taken_port_says_busy_at_once()
    {
        // Holding the port before start makes the first state read busy.
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        using var c = new Companion();
        c.Start("--port", $"{port}", "--ws-port", $"{wsPort}");
        Assert.Equal("busy", Str(c.Until("state.json"), "state"));
    }

    [Fact]
    public void Http_answers_the_state_to_local_gets_only()
    {
        using var c = new Companion();
        c.Start("--port", $"{port}", "--ws-port", $"{wsPort}");
        c.Until("companion.json"); // written once the listeners are up
        foreach (var path in new[] { "/", "/state", "/state.json" })
        {
            var answer = Companion.Http(wsPort, $"GET {path} HTTP/1.1\r\nHost: localhost:{wsPort}\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", answer);
            // The body after the blank line is the state, whose app value differs from the
            // heartbeat's.
            Assert.Equal("Redline Deck", Str(JsonDocument.Parse(answer[(answer.IndexOf("\r\n\r\n") + 4)..]).RootElement, "app"));
        }
        Assert.StartsWith("HTTP/1.1 404", Companion.Http(wsPort, "GET /other HTTP/1.1\r\nHost: 127.0.0.1\r\n"));
        // A foreign Host or Origin, the literal Origin null and any POST all get 403.
        foreach (var request in new[] { "GET / HTTP/1.1\r\nHost: example.com\r\n", "GET / HTTP/1.1\r\nHost: localhost\r\nOrigin: http://example.com\r\n",
                                        "GET / HTTP/1.1\r\nHost: localhost\r\nOrigin: null\r\n",
                                        "POST / HTTP/1.1\r\nHost: localhost\r\n" })
            Assert.StartsWith("HTTP/1.1 403", Companion.Http(wsPort, request));
    }

    [Fact]
    public void WebSocket_sends_the_state_at_once_then_each_one_written()
    {
        using var c = new Companion();
        c.Start("--port", $"{port}", "--ws-port", $"{wsPort}");
        c.Until("companion.json"); // written once the listeners are up
        using var tcp = new TcpClient("127.0.0.1", wsPort) { ReceiveTimeout = 5000 };
        var s = tcp.GetStream();
        s.Write(Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: localhost:{wsPort}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n"));
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
        Assert.StartsWith("HTTP/1.1 101", head.ToString());
        // The accept value follows from the key through the handshake's fixed hash, so it can be
        // checked as a constant.
        Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", head.ToString());

        // Reads one server frame. 0x81 marks a final text frame, and a length byte of 126 is
        // followed by a 16-bit big-endian length, so 0x01 0x2C gives 300.
        string Frame()
        {
            var b = new byte[2];
            s.ReadExactly(b);
            Assert.Equal(0x81, b[0]);
            int n = b[1];
            if (n == 126) { s.ReadExactly(b); n = b[0] << 8 | b[1]; }
            var payload = new byte[n];
            s.ReadExactly(payload);
            return Str(JsonDocument.Parse(payload).RootElement, "state");
        }
        Assert.Equal("waiting", Frame());
        Companion.Send(port, Bytes.Dash());
        // Frames written before the packet is taken up still read waiting, so reading goes on
        // until one says driving.
        while (Frame() != "driving") { }
    }

    /// <summary>
    /// Signals go through libc, so this test needs a libc to load.
    /// </summary>
    [DllImport("libc")] private static extern nint signal(int sig, nint handler);
    [DllImport("libc")] private static extern int kill(int pid, int sig);

    [Fact]
    public void Ctrl_C_ends_with_0_and_removes_the_heartbeat()
    {
        const int SIGINT = 2;
        // A SIGINT ignored by whatever started the tests would be ignored by the child too.
        signal(SIGINT, 0 /*SIG_DFL*/);
        using var c = new Companion();
        c.Start("--port", $"{port}", "--ws-port", $"{wsPort}");
        c.Until("companion.json");
        kill(c.Process.Id, SIGINT);
        // The program must end by itself within 5000 ms and report 0.
        Assert.True(c.Process.WaitForExit(5000));
        Assert.Equal(0, c.Process.ExitCode);
        Assert.False(File.Exists(c.PathOf("companion.json")));
    }
}
