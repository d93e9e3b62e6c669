/*
 * Builds 324-byte little-endian dash datagrams with fixed engine values (max 8000, idle 800 and
 * current 6000 rpm, power 74570, suspension 0.5) plus the chosen fields. Both the in-process rule
 * tests and the datagrams sent to the running program use them.
 */
using System.Buffers.Binary;

namespace RedlineLink;

/// <summary>Dash packets laid out as Packet.Parse reads them.</summary>
public static class Bytes
{
    public static byte[] Dash(int raceOn = 1, int ordinal = 100, int pi = 750, float speed = 30,
        int gear = 3, float accX = 0, float accZ = 0, float bestLap = 0, float lastLap = 0)
    {
        // Every offset not written stays zero.
        var b = new byte[324];
        I(b, 0, raceOn);
        F(b, 8, 8000); F(b, 12, 800); F(b, 16, 6000);
        F(b, 20, accX); F(b, 28, accZ);
        for (int i = 0; i < 4; i++) F(b, 68 + 4 * i, 0.5f);
        I(b, 212, ordinal); I(b, 216, 3); I(b, 220, pi); I(b, 224, 1); I(b, 228, 6);
        F(b, 256, speed); F(b, 260, 74570); F(b, 296, bestLap); F(b, 300, lastLap);
        b[319] = (byte)gear;
        return b;
    }

    public static void I(byte[] b, int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), v);
    public static void F(byte[] b, int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), v);
}
