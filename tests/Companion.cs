using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace RedlineLink;

/// <summary>The built program, started as a child with --no-tray and APPDATA in a temporary
/// folder; everything it says is read from there or over loopback.</summary>
public sealed class Companion : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    public readonly string Dir;
    public Process Process = null!;

    public Companion() => Directory.CreateDirectory(Dir = Path.Combine(root, "RedlineDeck"));

    public string PathOf(string name) => Path.Combine(Dir, name);

    public void Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "RedlineLink.dll"), "--no-tray" } };
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["APPDATA"] = root;
        Process = Process.Start(start)!;
    }

    /// <summary>The file's JSON once it parses and passes the check, within five seconds.</summary>
    public JsonElement Until(string name, Func<JsonElement, bool>? ok = null)
    {
        for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000; Thread.Sleep(20))
        {
            try
            {
                var j = JsonDocument.Parse(File.ReadAllText(PathOf(name))).RootElement;
                if (ok is null || ok(j)) return j;
            }
            catch (IOException) { }
            catch (JsonException) { }
        }
        Assert.Fail($"{name} never came as expected");
        return default;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static void Send(int port, params byte[][] datagrams)
    {
        using var u = new UdpClient();
        foreach (var d in datagrams) u.Send(d, d.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>One request, and the whole answer up to the close.</summary>
    public static string Http(int port, string request)
    {
        using var c = new TcpClient("127.0.0.1", port);
        c.GetStream().Write(Encoding.ASCII.GetBytes(request + "\r\n"));
        return new StreamReader(c.GetStream()).ReadToEnd();
    }

    public void Dispose()
    {
        if (Process is { HasExited: false }) { Process.Kill(); Process.WaitForExit(); }
        Directory.Delete(root, true);
    }
}
