// A stand-in for the racing game, which can't be run here: it drives one car round a loop and
// sends its 324-byte dash packets, laid out as Packet.Parse reads them, to 127.0.0.1 about 60
// times a second. Usage: dotnet run stubs/Game.cs -- [port] [seconds]   (5605 and 60 by default)
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

int port = args.Length > 0 ? int.Parse(args[0]) : 5605;
double seconds = args.Length > 1 ? double.Parse(args[1]) : 60;
const double LapLength = 800, MaxRpm = 8000, IdleRpm = 900, GearSpan = 14;

using var udp = new UdpClient();
var game = new IPEndPoint(IPAddress.Loopback, port);
var b = new byte[324];
void I(int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), v);
void F(int o, double v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), (float)v);

double speed = 0, distance = 0, lapStart = 0, lastLap = 0, bestLap = 0, before = 0;
int lap = 0;
var clock = Stopwatch.StartNew();
for (double t = 0; t < seconds; t = clock.Elapsed.TotalSeconds)
{
    double dt = t - before;
    before = t;
    // Flat out for eight seconds, then three on the brakes, round and round.
    bool braking = t % 11 > 8;
    double accel = braking ? -12 : 7 * (1 - speed / 85);
    speed = Math.Max(8, speed + accel * dt);
    distance += speed * dt;
    if (distance >= (lap + 1) * LapLength)
    {
        lastLap = t - lapStart;
        lapStart = t;
        lap++;
        if (bestLap == 0 || lastLap < bestLap) bestLap = lastLap;
    }
    int gear = Math.Min(6, 1 + (int)(speed / GearSpan));
    double rpm = IdleRpm + (MaxRpm - IdleRpm) * Math.Min(1, 0.3 + 0.7 * (speed - (gear - 1) * GearSpan) / GearSpan);
    double bend = Math.Sin(t / 3);

    Array.Clear(b);
    I(0, 1); // racing
    F(8, MaxRpm); F(12, IdleRpm); F(16, rpm);
    F(20, speed * speed / 400 * bend); F(28, accel); // lateral and longitudinal, m/s²
    for (int i = 0; i < 4; i++) { F(68 + 4 * i, 0.5 + 0.1 * bend); F(180 + 4 * i, 0.1); F(268 + 4 * i, 180 + t % 20); }
    I(212, 2352); I(216, 3); I(220, 745); I(224, 1); I(228, 8); // the car: class A, PI 745, RWD, V8
    F(256, speed); F(260, rpm * 40); F(264, 450); F(288, 1 - t / 600); F(292, distance);
    F(296, bestLap); F(300, lastLap); F(304, t - lapStart); F(308, t);
    BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(312), (ushort)lap);
    b[314] = 1;
    b[315] = (byte)(braking ? 0 : 255);
    b[316] = (byte)(braking ? 200 : 0);
    b[319] = (byte)gear;
    b[320] = (byte)(sbyte)(bend * 60);
    udp.Send(b, b.Length, game);
    Thread.Sleep(16);
}
