/*
 * Parse turns a single UDP datagram into a Packet: anything other than 324 bytes is rejected, and
 * the rest is read at fixed offsets as little-endian integers, floats and single bytes into public
 * fields. No units are converted here, so the fields keep the packet's raw values, and Dash scales
 * them to g, km/h, hp and fractions.
 */
using System.Buffers.Binary;

namespace RedlineLink;

// One 324-byte Forza dash packet.
//
// This is the "Forza" / "Horizon 4/5" / "Motorsport" sled, which is what the
// game emits over UDP while a session is live.
public sealed class Packet
{
    /// <summary>
    /// Dash treats only the value 1 as racing.
    /// </summary>
    public int IsRaceOn;
    public int CarOrdinal;
    public int CarClass;
    public int Pi;
    public int Drivetrain;
    public int Cylinders;
    /// <summary>
    /// Read as unsigned 32-bit, unlike the other car fields.
    /// </summary>
    public uint CarGroup;
    public float MaxRpm;
    public float IdleRpm;
    public float Rpm;
    public float AccX;            // lateral g, x9.81
    public float AccY;
    public float AccZ;            // longitudinal g, x9.81
    public float PosX;
    public float PosY;
    public float PosZ;
    public float Speed;           // m/s
    public float Power;           // W
    public float Torque;          // N.m
    public float Boost;
    public float Fuel;
    public float Distance;
    public float BestLap;
    public float LastLap;
    public float CurrentLap;
    public float RaceTime;
    public int LapNumber;
    public int Position;
    public int Accel;             // 0..255
    public int Brake;
    public int Clutch;
    public int HandBrake;
    public int Gear;              // 0 = R
    public int Steer;             // signed -127..127
    /// <summary>
    /// Sized for four wheels and filled in index order by Parse.
    /// </summary>
    public float[] Susp = new float[4];
    public float[] Slip = new float[4];
    public float[] TempF = new float[4];

    // --- reading ---------------------------------------------------------

    private static float F(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadSingleLittleEndian(b.Slice(o, 4));
    /// <summary>
    /// Both helpers read four bytes at offset o as little-endian, so results do not depend on the
    /// host's byte order.
    /// </summary>
    private static int I(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.Slice(o, 4));

    public static Packet? Parse(ReadOnlySpan<byte> b)
    {
        // The exact length also guarantees that every fixed offset below, up to byte 320, lies
        // inside the span.
        if (b.Length != 324) return null; // any other format, or noise
        // LapNumber is a 16-bit unsigned read, Position through Gear are single unsigned bytes
        // 0..255, and Steer reinterprets its byte as signed, so 255 becomes -1.
        var p = new Packet
        {
            IsRaceOn = I(b, 0),
            MaxRpm = F(b, 8), IdleRpm = F(b, 12), Rpm = F(b, 16),
            AccX = F(b, 20), AccY = F(b, 24), AccZ = F(b, 28),
            CarOrdinal = I(b, 212), CarClass = I(b, 216), Pi = I(b, 220),
            Drivetrain = I(b, 224), Cylinders = I(b, 228),
            CarGroup = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(232, 4)),
            PosX = F(b, 244), PosY = F(b, 248), PosZ = F(b, 252),
            Speed = F(b, 256), Power = F(b, 260), Torque = F(b, 264),
            Boost = F(b, 284), Fuel = F(b, 288), Distance = F(b, 292),
            BestLap = F(b, 296), LastLap = F(b, 300), CurrentLap = F(b, 304), RaceTime = F(b, 308),
            LapNumber = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(312, 2)),
            Position = b[314], Accel = b[315], Brake = b[316], Clutch = b[317],
            HandBrake = b[318], Gear = b[319], Steer = (sbyte)b[320]
        };
        // Each array has its own block with a four-byte stride, so wheel 2 of Susp sits at 68 + 8
        // = 76.
        for (int i = 0; i < 4; i++)
        {
            p.Susp[i] = F(b, 68 + 4 * i);   // NormalizedSuspensionTravel: 0 .. 1, independent of the car
            p.Slip[i] = F(b, 180 + 4 * i);
            p.TempF[i] = F(b, 268 + 4 * i);
        }
        return p;
    }
}
