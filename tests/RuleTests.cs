/*
 * Checks the in-process rules directly: Packet.Parse offsets, how Dash turns pushed packets into
 * state, gear, class and per-car session numbers, the tray status line and how Files writes
 * state.json. Time is passed in explicitly, so each rule is checked at exact instants.
 */
using System.Text.Json;
using Xunit;

namespace RedlineLink;

public class RuleTests
{
    /// <summary>
    /// Renders the dash at a chosen instant, with the same remaining arguments every time.
    /// </summary>
    private static JsonElement Json(Dash d, long now) =>
        JsonDocument.Parse(d.StateJson(now, 5605, 0, "listening")).RootElement;

    /// <summary>
    /// Builds a 324-byte packet through Bytes.Dash, the one length Parse accepts, so the result is
    /// never null.
    /// </summary>
    private static Packet P(int raceOn = 1, int ordinal = 100, int pi = 750, float speed = 30, int gear = 3,
        float accX = 0, float accZ = 0, float bestLap = 0, float lastLap = 0) =>
        Packet.Parse(Bytes.Dash(raceOn, ordinal, pi, speed, gear, accX, accZ, bestLap, lastLap))!;

    /// <summary>The line the tray's menu and tooltip show, in each of its four states.</summary>
    [Fact]
    public void Status_follows_the_link_and_the_dash()
    {
        // Status reads the static Program fields, so each step sets them directly.
        Program.Port = 5605;
        Program.LinkState = "busy";
        Assert.Equal("port 5605 is in use", Program.Status());

        Program.LinkState = "listening";
        Assert.Equal("waiting on port 5605", Program.Status());

        Program.Dash.Push(P(), Program.Now());
        // Once a packet has made the dash drive, the line shows the packet rate.
        Program.Pps = 60;
        Assert.Equal("receiving 60/s", Program.Status());

        Program.Dash.Push(P(raceOn: 0), Program.Now());
        Assert.Equal("paused or in menus", Program.Status());
    }

    [Fact]
    public void Parse_reads_each_field_at_its_offset_and_only_324_bytes()
    {
        var b = new byte[324];
        // Each slot holds its own offset, so a field read from the wrong place shows.
        for (int o = 0; o < 312; o += 4) Bytes.F(b, o, o);
        // Integer fields are overwritten with their offsets as integers, so a float reading of
        // them would not match.
        foreach (int o in new[] { 0, 212, 216, 220, 224, 228, 232 }) Bytes.I(b, o, o);
        b[312] = 0xFE; b[313] = 0xFF; // lap 65534, read as 16 bits unsigned
        // Bytes 314 to 319 hold 14 to 19: position, accel, brake, clutch, handbrake and gear.
        for (int o = 314; o < 320; o++) b[o] = (byte)(o - 300);
        b[320] = 0xFF; // steer -1

        var p = Packet.Parse(b)!;
        Assert.Equal(new float[] { 8, 12, 16, 20, 24, 28, 244, 248, 252, 256, 260, 264, 284, 288, 292, 296, 300, 304, 308 },
            new[] { p.MaxRpm, p.IdleRpm, p.Rpm, p.AccX, p.AccY, p.AccZ, p.PosX, p.PosY, p.PosZ, p.Speed, p.Power, p.Torque,
                    p.Boost, p.Fuel, p.Distance, p.BestLap, p.LastLap, p.CurrentLap, p.RaceTime });
        // Susp at 68 to 80, Slip at 180 to 192, TempF at 268 to 280.
        Assert.Equal(new float[] { 68, 72, 76, 80, 180, 184, 188, 192, 268, 272, 276, 280 }, p.Susp.Concat(p.Slip).Concat(p.TempF));
        Assert.Equal(new long[] { 0, 212, 216, 220, 224, 228, 232, 65534, 14, 15, 16, 17, 18, 19, -1 },
            new long[] { p.IsRaceOn, p.CarOrdinal, p.CarClass, p.Pi, p.Drivetrain, p.Cylinders, p.CarGroup, p.LapNumber,
                         p.Position, p.Accel, p.Brake, p.Clutch, p.HandBrake, p.Gear, p.Steer });

        // Any length but exactly 324, one short or one long, gives null.
        Assert.Null(Packet.Parse(new byte[323]));
        Assert.Null(Packet.Parse(new byte[325]));
    }

    [Fact]
    public void Dash_states_wait_drive_and_pause()
    {
        var d = new Dash();
        Assert.Equal("waiting", d.State(0));
        d.Push(P(), 1000);
        // Pushed at 1000, the dash still drives at 2000 and pauses from 2001, so the 1000 ms limit
        // is inclusive.
        Assert.Equal("driving", d.State(2000));
        Assert.Equal("paused", d.State(2001));
        d.Push(P(raceOn: 0), 3000);
        // A race-off packet pauses at once, and the JSON then leaves out speed.
        Assert.Equal("paused", d.State(3000));
        Assert.False(Json(d, 3000).TryGetProperty("speed", out _));
    }

    [Fact]
    public void Gear_holds_600_ms_then_reads_N_and_0_is_reverse()
    {
        var d = new Dash();
        d.Push(P(gear: 3), 0);
        d.Push(P(gear: 11), 100);
        // Gear 11 first seen at 100 is not shown at 600, 500 ms later; the earlier 3 holds.
        Assert.Equal("3", Json(d, 600).GetProperty("gear").GetString());
        d.Push(P(gear: 11), 700);
        // At 700, 600 ms after 11 began, it reads N.
        Assert.Equal("N", Json(d, 700).GetProperty("gear").GetString());
        d.Push(P(gear: 0), 800);
        // Gear 0 reads R with no hold.
        Assert.Equal("R", Json(d, 800).GetProperty("gear").GetString());
    }

    [Fact]
    public void Pi_gives_the_class_at_its_bounds()
    {
        // PI 99 has no class; 500 is still D and 501 already C.
        foreach (var (pi, cls) in new[] { (99, null), (500, "D"), (501, "C"), (750, "A"), (998, "S2"), (999, "X") })
        {
            var d = new Dash();
            d.Push(P(pi: pi), 0);
            Assert.Equal(cls, Json(d, 0).GetProperty("car").GetProperty("piClass").GetString());
        }
    }

    [Fact]
    public void Non_finite_values_are_written_as_null_and_never_kept()
    {
        var d = new Dash();
        d.Push(P(speed: 20), 0);
        d.Push(P(speed: float.NaN, accX: float.PositiveInfinity, lastLap: float.NaN), 10);
        var j = Json(d, 10);
        Assert.Equal(JsonValueKind.Null, j.GetProperty("speed").ValueKind);
        Assert.Equal(JsonValueKind.Null, j.GetProperty("g").GetProperty("lat").ValueKind);
        // 72 is the first packet's 20 m/s times 3.6; the NaN never replaced it.
        Assert.Equal(72, j.GetProperty("session").GetProperty("topSpeed").GetDouble());
        Assert.Equal(0, j.GetProperty("session").GetProperty("peakG").GetProperty("lat").GetDouble());
        // Neither the NaN last lap nor the zero best lap counts as a best lap.
        Assert.Equal(JsonValueKind.Null, j.GetProperty("session").GetProperty("bestLap").ValueKind);
    }

    /// <summary>Top speed, peak g and best lap belong to one car, and start over with the next.</summary>
    [Fact]
    public void Session_numbers_keep_peaks_and_best_lap_per_car()
    {
        const float g = 9.80665f;
        var d = new Dash();
        d.Push(P(speed: 50, accX: 1.2f * g, accZ: 0.9f * g, bestLap: 95.5f), 0);
        d.Push(P(speed: 250, accX: 7 * g, lastLap: 93.25f), 10); // 250 m/s and 7 g are bad samples
        d.Push(P(speed: 40), 20);
        var j = Json(d, 20);
        var s = j.GetProperty("session");
        // 180 is the first packet's 50 m/s times 3.6; the 250 m/s sample was dropped.
        Assert.Equal(180, s.GetProperty("topSpeed").GetDouble()); // km/h
        // Total 1.5 is the combined peak of one sample: √(1.2² + 0.9²) = √2.25.
        Assert.Equal(new[] { 1.2, 0.9, 1.5 }, new[] { "lat", "lon", "total" }.Select(k => s.GetProperty("peakG").GetProperty(k).GetDouble()));
        // The second packet's last lap of 93.25 beats the reported 95.5, even though its speed and
        // g were rejected.
        Assert.Equal(93.25, s.GetProperty("bestLap").GetDouble());
        Assert.Equal(100, j.GetProperty("car").GetProperty("ordinal").GetInt32());
        // cls reads A for the class value 3 that Bytes.Dash writes.
        Assert.Equal("A", j.GetProperty("car").GetProperty("cls").GetString());

        // A new car ordinal starts the session over: top speed 36 from 10 m/s, peaks 0 and no best
        // lap.
        d.Push(P(ordinal: 200, speed: 10), 30);
        s = Json(d, 30).GetProperty("session");
        Assert.Equal(36, s.GetProperty("topSpeed").GetDouble());
        Assert.Equal(0, s.GetProperty("peakG").GetProperty("total").GetDouble());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("bestLap").ValueKind);
        Assert.Equal(200, Json(d, 30).GetProperty("car").GetProperty("ordinal").GetInt32());
    }

    [Fact]
    public void WriteState_replaces_the_file_and_CleanLeftovers_removes_only_leftovers()
    {
        // Files writes into the static Program.Dir, here a fresh temp directory.
        Program.Dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal("renamed", Files.WriteState("{\"a\":1}"u8.ToArray()));
        Assert.Equal("renamed", Files.WriteState("{\"a\":2}"u8.ToArray()));
        Assert.Equal("{\"a\":2}", File.ReadAllText(Path.Combine(Program.Dir, "state.json")));

        File.WriteAllText(Path.Combine(Program.Dir, "state.json~RF1a2b.TMP"), "");
        File.WriteAllText(Path.Combine(Program.Dir, "notes.txt"), "");
        // Only the temporary leftover goes; notes.txt and state.json stay.
        Files.CleanLeftovers();
        Assert.Equal(new[] { "notes.txt", "state.json" }, Directory.GetFiles(Program.Dir).Select(Path.GetFileName).Order());

        // A state.json that cannot be replaced or written leaves the writer standing.
        File.Delete(Path.Combine(Program.Dir, "state.json"));
        // A directory at state.json's path yields held.
        Directory.CreateDirectory(Path.Combine(Program.Dir, "state.json"));
        Assert.Equal("held", Files.WriteState("{}"u8.ToArray()));
        // A directory that does not exist yields failed.
        Program.Dir = Path.Combine(Program.Dir, "gone");
        Assert.Equal("failed", Files.WriteState("{}"u8.ToArray()));
    }
}
