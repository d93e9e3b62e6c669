using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RedlineLink;

// Listens for the game's UDP telemetry, forwards the raw packets, and
// publishes the dashboard state as a file and over WebSockets.
public static class Program
{
    public static string Dir = "";
    public static int Port = 5605;
    /// <summary>
    /// It can share 5605 with the UDP listener because WebSockets run over TCP.
    /// </summary>
    public static int WsPort = 5605;
    /// <summary>
    /// Filled in LoadSettings before the receive thread starts; that thread reads it without the
    /// lock.
    /// </summary>
    public static readonly List<IPEndPoint> Targets = new();
    public static bool Network;
    public static int Pps;
    public static long Forwarded;
    public static string LinkState = "starting";

    public static readonly Dash Dash = new();
    private static readonly object Gate = new();
    /// <summary>
    /// Arrival times in ms; Tick drops those older than 1000 ms, so the count is the number of
    /// packets in the last second.
    /// </summary>
    private static readonly Queue<long> Window = new(); // packet arrivals, for packets/s
    public static volatile bool Quit;
    /// <summary>
    /// Kept in a static field so the named mutex stays held for the life of the process.
    /// </summary>
    private static Mutex? single;

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [STAThread]
    public static int Main(string[] args)
    {
        bool tray = !args.Contains("--no-tray");

        Dir = Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RedlineDeck");
        Directory.CreateDirectory(Dir);

        if (tray)
        {
            // Local\ scopes the name to the current session. Only tray mode checks, and a second
            // tray instance exits with code 1.
            single = new Mutex(true, @"Local\RedlineLink", out bool first);
            if (!first) return 1;
        }

        LoadSettings(args);
        Files.CleanLeftovers();

        // The listener; a port already in use leaves the link busy.
        UdpClient? udp = null;
        try
        {
            // With network off, only packets sent from this machine reach the listener.
            udp = new UdpClient(new IPEndPoint(Network ? IPAddress.Any : IPAddress.Loopback, Port));
            LinkState = "listening";
        }
        catch (SocketException) { LinkState = "busy"; }

        // A busy link says so at once.
        Files.WriteState(Dash.StateJson(Now(), Port, 0, LinkState));

        // There is no receive thread when the port is busy; Tick still publishes the busy state.
        if (udp is not null)
            new Thread(() => Receive(udp)) { IsBackground = true, Name = "udp" }.Start();
        new Thread(Tick) { IsBackground = true, Name = "tick" }.Start();

        WebSockets.Start(WsPort);

        // Without a tray, Ctrl+C sets Quit instead of ending the process, so the heartbeat is
        // removed below.
        if (!tray) Console.CancelKeyPress += (_, e) => { e.Cancel = true; Quit = true; };
        if (tray) Tray.Run();
        else while (!Quit) Thread.Sleep(200);

        Quit = true;
        Files.RemoveHeartbeat();
        return 0;
    }

    // --- settings ---------------------------------------------------------

    private static void LoadSettings(string[] args)
    {
        string path = Path.Combine(Dir, "companion-settings.json");
        // A missing file is created with the defaults so it can be edited.
        if (!File.Exists(path))
            File.WriteAllText(path,
                "{\n  \"port\": 5605,\n  \"network\": false,\n  \"forward\": [],\n  \"wsPort\": 5605\n}\n");

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            if (r.TryGetProperty("port", out var pt) && pt.TryGetInt32(out int p)) Port = CleanPort(p);
            if (r.TryGetProperty("wsPort", out var wp) && wp.TryGetInt32(out int wsPort) && wsPort > 1023 && wsPort < 65536) WsPort = wsPort;
            if (r.TryGetProperty("network", out var net)) Network = net.ValueKind == JsonValueKind.True;
            if (r.TryGetProperty("forward", out var fw) && fw.ValueKind == JsonValueKind.Array)
                foreach (var e in fw.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String)
                    {
                        var ep = Target(e.GetString());
                        if (ep is not null) Targets.Add(ep);
                    }
        }
        catch (Exception) { }

        // Stops one short of the end because each flag takes the next argument; arguments override
        // the file.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port" && int.TryParse(args[i + 1], out int p)) Port = CleanPort(p);
            if (args[i] == "--ws-port" && int.TryParse(args[i + 1], out int w)) WsPort = w;
        }
        // Only now is the listener's port final, so a target on it is dropped before four are kept.
        Targets.RemoveAll(ep => IPAddress.IsLoopback(ep.Address) && ep.Port == Port);
        if (Targets.Count > 4) Targets.RemoveRange(4, Targets.Count - 4);
    }

    /// <summary>
    /// Accepts 1024..65535 outside 5200..5300; anything else becomes 5605, for example 80 or 5250.
    /// </summary>
    private static int CleanPort(int p) => p is >= 1024 and <= 65535 && p is < 5200 or > 5300 ? p : 5605;

    // "host:port" or a bare port on this machine.
    private static IPEndPoint? Target(string? text)
    {
        string s = text?.Trim() ?? "";
        string host = "127.0.0.1";
        string portText = s;
        // Splitting at the last colon lets "[::1]:9000" work. A leading colon leaves ":9000" as
        // the port text, which fails to parse.
        int colon = s.LastIndexOf(':');
        if (colon > 0)
        {
            host = s.Substring(0, colon).Trim('[', ']');
            portText = s.Substring(colon + 1);
        }
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) host = "127.0.0.1";

        if (!int.TryParse(portText, out int port) || port < 1 || port > 65535 || !IPAddress.TryParse(host, out var address))
            return null;

        // Forwarding to our own listener would loop.
        if (IPAddress.IsLoopback(address) && port == Port) return null;
        return new IPEndPoint(address, port);
    }

    // --- receive and forward ------------------------------------------------

    private static void Receive(UdpClient udp)
    {
        // Forwarding uses its own socket on an ephemeral port, separate from the listener; dual
        // mode lets it reach IPv6 targets such as "[::1]:9000" as well as IPv4 ones.
        using var egress = new UdpClient(AddressFamily.InterNetworkV6) { Client = { DualMode = true } };
        var epGame = new IPEndPoint(IPAddress.Any, 0);

        while (!Quit)
        {
            byte[] data;
            // A receive error skips that datagram instead of ending the thread.
            try { data = udp.Receive(ref epGame); }
            catch (SocketException) { continue; }

            // Every datagram is forwarded as received, before parsing and whether or not it
            // parses.
            foreach (var ep in Targets)
            {
                try { egress.Send(data, data.Length, ep); Interlocked.Increment(ref Forwarded); }
                catch (SocketException) { }
            }

            if (Packet.Parse(data) is { } p)
            {
                long now = Now();
                lock (Gate)
                {
                    Dash.Push(p, now);
                    Window.Enqueue(now);
                }
            }
        }
    }

    private static void Tick()
    {
        long lastWrite = 0, lastHeart = 0;
        string lastState = "";

        while (!Quit)
        {
            Thread.Sleep(100);
            long now = Now();
            byte[] json;
            string state;
            lock (Gate)
            {
                while (Window.Count > 0 && now - Window.Peek() > 1000) Window.Dequeue();
                Pps = Window.Count;
                state = LinkState == "busy" ? "busy" : Dash.State(now);
                json = Dash.StateJson(now, Port, Pps, LinkState);
            }

            // The heartbeat goes out every 2 s whatever the state.
            if (now - lastHeart >= 2000) { lastHeart = now; Files.Heartbeat(now); }

            // Ten a second while driving, one every five in menus, and at once on a change.
            if ((state == "driving" ? now - lastWrite >= 100 : now - lastWrite >= 5000) || state != lastState)
            {
                Files.WriteState(json);
                lastWrite = now;
                lastState = state;
                WebSockets.Broadcast(json);
            }
        }
    }

    public static string Status()
    {
        if (LinkState == "busy") return $"port {Port} is in use";
        string state = Dash.State(Now());
        return state == "driving" ? $"receiving {Pps}/s" : state == "paused" ? "paused or in menus" : $"waiting on port {Port}";
    }
}
