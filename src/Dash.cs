/*
 * Dash receives each parsed packet through Push. Push records it as the latest, keeps the last
 * readable gear and, only while the race flag is 1, folds it into per-car top speed, peak g and
 * best lap. StateJson turns that state into one UTF-8 JSON document: a header with link figures
 * and units, the car, the per-car session numbers, and live readings from the latest packet only
 * when State reports driving. Dash does no locking of its own; Program calls Push and StateJson
 * inside the same lock.
 */
using System.Text.Json;

namespace RedlineLink;

// Keeps the latest packet and the numbers gathered per car, and writes them
// out as the JSON the HUD reads.
public sealed class Dash
{
    /// <summary>
    /// Indexed by CarClass, so only 0 through 7 map to a name; StateJson writes null for any other
    /// value.
    /// </summary>
    private static readonly string[] Classes = { "D", "C", "B", "A", "S1", "S2", "R", "X" };
    /// <summary>
    /// Indexed by Drivetrain, so only 0, 1 and 2 map to a name.
    /// </summary>
    private static readonly string[] Drives = { "FWD", "RWD", "AWD" };

    /// <summary>
    /// Latest packet whatever its race flag; null until the first Push, and State reports that as
    /// waiting.
    /// </summary>
    public Packet? P;
    /// <summary>
    /// Arrival time of P in milliseconds; State calls the feed paused once it is more than 1000 ms
    /// old.
    /// </summary>
    private long at;

    // The gear holds for 600 ms across a shift so the readout does not blink.
    private long gearAt;
    /// <summary>
    /// Changed only by Push, and only when GearText accepts the gear, so a gear byte outside 0..10
    /// leaves the last shown gear and its time in place.
    /// </summary>
    private string? gear;

    // Per car: top speed, peak g and best lap, started over when the car changes.
    private double topSpeed;
    private double peakLat;
    private double peakLon;
    private double peakTot;
    /// <summary>
    /// Null until a positive, finite lap time is seen for the current car, and written to the JSON
    /// as null while it stays so.
    /// </summary>
    private double? bestLap;

    private Packet? car;           // last packet of the car now on track
    private Packet? lastRun;       // last packet while RaceOn, session over or not
    private string? runCar;        // ordinal:pi of the car those numbers are from

    public long Packets;

    /// <summary>
    /// 0 maps to R and 1..10 to their digits; any other value, such as 11, gives null, which
    /// StateJson replaces with the held gear or N.
    /// </summary>
    private static string? GearText(int g) => g == 0 ? "R" : g is >= 1 and <= 10 ? g.ToString() : null;
    private static bool Ok(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Clears top speed and the three g peaks but not bestLap; Push clears that itself when the car
    /// changes.
    /// </summary>
    public void ResetPeaks()
    {
        topSpeed = 0;
        peakLat = peakLon = peakTot = 0;
    }

    /// <summary>
    /// P, the arrival time, the packet count and the gear update for every packet, so the feed
    /// stays live in menus; the per-car numbers below change only when IsRaceOn is 1.
    /// </summary>
    public void Push(Packet p, long now)
    {
        P = p;
        at = now;
        Packets++;

        var g = GearText(p.Gear);
        if (g is not null) { gear = g; gearAt = now; }
        if (p.IsRaceOn != 1) return;
        lastRun = p;

        // The numbers below are about the car now on track, so switching it starts them over.
        var run = $"{p.CarOrdinal}:{p.Pi}";
        // Car ordinal 1234 with PI 800 gives the key 1234:800, so the same car retuned to another
        // PI also starts over.
        if (run != runCar) { runCar = run; ResetPeaks(); bestLap = null; }

        // Top speed only rises, and readings of 200 m/s (720 km/h) or more are skipped, so a 250
        // m/s spike never becomes the record.
        if (Ok(p.Speed) && p.Speed > topSpeed && p.Speed < 200) topSpeed = p.Speed;

        // Dividing by standard gravity turns m/s² into g, and Abs counts both directions: an AccX
        // of -14.7 gives 1.5 g.
        double lat = Math.Abs(p.AccX) / 9.80665;
        double lon = Math.Abs(p.AccZ) / 9.80665;
        // Combined g: 0.6 lateral and 0.8 longitudinal give 1.0.
        double tot = Math.Sqrt(lat * lat + lon * lon);
        // Each peak ignores readings of 6 g or more, so a 7 g reading leaves the peak unchanged.
        if (Ok(lat) && lat < 6) peakLat = Math.Max(peakLat, lat);
        if (Ok(lon) && lon < 6) peakLon = Math.Max(peakLon, lon);
        if (Ok(tot) && tot < 6) peakTot = Math.Max(peakTot, tot);

        // The smallest positive lap time among both fields and earlier packets wins: BestLap 0 and
        // LastLap 92.4 leave 92.4 unless a shorter one was already seen.
        foreach (double v in new[] { p.BestLap, p.LastLap })
            if (Ok(v) && v > 0 && (bestLap is null || v < bestLap)) bestLap = v;

        // An ordinal of 0 leaves the previous car in place for the car object in the JSON.
        if (p.CarOrdinal > 0) car = p;
    }

    /// <summary>
    /// No packet yet gives waiting; a packet older than 1000 ms or a race flag other than 1 gives
    /// paused; otherwise driving. A last packet 1500 ms ago reads as paused.
    /// </summary>
    public string State(long now) =>
        P is null ? "waiting" : now - at > 1000 || P.IsRaceOn != 1 ? "paused" : "driving";

    /// <summary>
    /// True when the race flag is on and the packet carries a position or a lap number above zero.
    /// </summary>
    public bool Race => P is not null && P.IsRaceOn == 1 && (P.Position > 0 || P.LapNumber > 0);

    /// <summary>
    /// Rounds to one decimal, so 12.34 becomes 12.3, while R3 keeps three; non-finite input yields
    /// null, which Num writes as JSON null.
    /// </summary>
    private static double? R1(double v) => Ok(v) ? Math.Round(v * 10) / 10 : null;
    private static double? R3(double v) => Ok(v) ? Math.Round(v * 1000) / 1000 : null;

    private static void Num(Utf8JsonWriter w, string k, double? v) { if (v is not null) w.WriteNumber(k, v.Value); else w.WriteNull(k); }

    /// <summary>
    /// Writes one element per wheel in index order, each passed through the rounding function, with
    /// null in place of a non-finite value so the array keeps its length.
    /// </summary>
    private static void Arr(Utf8JsonWriter w, string k, float[] a, Func<double, double?> r)
    {
        w.WriteStartArray(k);
        foreach (float v in a)
        {
            double? x = r(v);
            if (x is not null) w.WriteNumberValue(x.Value); else w.WriteNullValue();
        }
        w.WriteEndArray();
    }

    // The header names who wrote the file and carries the link state,
    // so the HUD reads it without checking a process.
    public byte[] StateJson(long now, int port, int pps, string linkState, string writer = "companion")
    {
        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, flushing its buffered output, before
        // the stream is copied out.
        using (var w = new Utf8JsonWriter(ms))
        {
            // A link state of busy or error wins over the packet state; any other link state, such
            // as listening, falls through to State.
            string state = linkState is "busy" or "error" ? linkState : State(now);
            w.WriteStartObject();
            w.WriteString("app", "Redline Deck");
            w.WriteNumber("v", 1);
            w.WriteString("writer", writer);
            w.WriteNumber("at", now);
            w.WriteString("state", state);
            w.WriteStartObject("link");
            w.WriteNumber("port", port);
            w.WriteNumber("pps", pps);
            // Counts every pushed packet, menus included.
            w.WriteNumber("packets", Packets);
            w.WriteEndObject();
            w.WriteStartObject("units");
            w.WriteString("speed", "kmh");
            w.WriteString("temp", "C");
            w.WriteString("power", "hp");
            w.WriteString("torque", "Nm");
            w.WriteString("boost", "psi");
            w.WriteEndObject();

            // The car, from the last on-track packet that named one.
            if (car is null) w.WriteNull("car");
            else
            {
                w.WriteStartObject("car");
                w.WriteNumber("ordinal", car.CarOrdinal);
                if (car.CarClass is >= 0 and < 8) w.WriteString("cls", Classes[car.CarClass]); else w.WriteNull("cls");
                // PI bands: below 100 gives null, 650 gives B, 900 gives S1 because the bounds are
                // inclusive, and 999 or above gives X.
                string? piClass = car.Pi < 100 ? null
                    : car.Pi <= 500 ? "D"
                    : car.Pi <= 600 ? "C"
                    : car.Pi <= 700 ? "B"
                    : car.Pi <= 800 ? "A"
                    : car.Pi <= 900 ? "S1"
                    : car.Pi <= 998 ? "S2"
                    : "X";
                if (piClass is not null) w.WriteString("piClass", piClass); else w.WriteNull("piClass");
                // Zero here, as for cylinders and group, is written as null.
                if (car.Pi != 0) w.WriteNumber("pi", car.Pi); else w.WriteNull("pi");
                if (car.Drivetrain is >= 0 and < 3) w.WriteString("drive", Drives[car.Drivetrain]); else w.WriteNull("drive");
                if (car.Cylinders != 0) w.WriteNumber("cylinders", car.Cylinders); else w.WriteNull("cylinders");
                if (car.CarGroup != 0) w.WriteNumber("group", car.CarGroup); else w.WriteNull("group");
                w.WriteEndObject();
            }

            w.WriteStartObject("session");
            // Recorded in m/s and shown in km/h, so 83.3 m/s becomes 299.9; a top speed of 0 means
            // none recorded and writes null.
            Num(w, "topSpeed", topSpeed > 0 ? R1(topSpeed * 3.6) : null);
            w.WriteStartObject("peakG");
            Num(w, "lat", R3(peakLat));
            Num(w, "lon", R3(peakLon));
            Num(w, "total", R3(peakTot));
            w.WriteEndObject();
            Num(w, "bestLap", bestLap is null ? null : R3(bestLap.Value));
            w.WriteEndObject();

            // When paused or waiting, none of the live keys below appear in the document.
            if (P is not null && State(now) == "driving")
            {
                var p = P;
                // Example: gear byte 11 arriving 200 ms after a 3 shows 3; after 700 ms it shows
                // N.
                string g = GearText(p.Gear) ?? (now - gearAt <= 600 && gear is not null ? gear : "N");

                Num(w, "speed", R1(p.Speed * 3.6)); // m/s to the km/h named in units
                w.WriteString("gear", g);
                w.WriteStartObject("rpm");
                w.WriteNumber("now", Math.Round(p.Rpm));
                w.WriteNumber("max", Math.Round(p.MaxRpm));
                w.WriteNumber("idle", Math.Round(p.IdleRpm));
                // 6000 of 8000 rpm gives 0.75, clamped to 0..1; a MaxRpm of 0 writes null instead
                // of dividing.
                Num(w, "frac", p.MaxRpm > 0 ? R3(Math.Clamp(p.Rpm / p.MaxRpm, 0, 1)) : null);
                w.WriteEndObject();
                Num(w, "boost", R1(p.Boost));
                // 223710 W gives 300 hp.
                w.WriteNumber("power", Math.Round(p.Power / 745.7)); // W to hp
                Num(w, "torque", R1(p.Torque));
                Num(w, "fuel", R3(Math.Clamp(p.Fuel, 0, 1)));

                w.WriteStartObject("race");
                w.WriteBoolean("on", Race);
                if (p.Position > 0) w.WriteNumber("position", p.Position); else w.WriteNull("position");
                // LapNumber counts from 0, so the first lap reads 1.
                w.WriteNumber("lap", p.LapNumber + 1);
                w.WriteNumber("laps", p.LapNumber);
                // A lap or race time of zero or less counts as not set and writes null.
                Num(w, "current", p.CurrentLap > 0 ? R3(p.CurrentLap) : null);
                Num(w, "last", p.LastLap > 0 ? R3(p.LastLap) : null);
                Num(w, "best", p.BestLap > 0 ? R3(p.BestLap) : null);
                Num(w, "time", p.RaceTime > 0 ? R3(p.RaceTime) : null);
                w.WriteEndObject();
                w.WriteNumber("distance", Math.Round(p.Distance));

                w.WriteStartObject("tyres");
                Arr(w, "tempF", p.TempF, R1);
                Arr(w, "slip", p.Slip, R3);
                Arr(w, "travel", p.Susp, R3);
                w.WriteEndObject();

                w.WriteStartObject("g");
                // Live g keeps its sign, unlike the session peaks, which store magnitudes.
                Num(w, "lat", R3(p.AccX / 9.80665));
                Num(w, "lon", R3(p.AccZ / 9.80665));
                Num(w, "vert", R3(p.AccY / 9.80665));
                w.WriteEndObject();

                w.WriteStartObject("inputs");
                // Pedal bytes 0..255 scale to 0..1, so 128 gives 0.502.
                Num(w, "throttle", R3(p.Accel / 255.0));
                Num(w, "brake", R3(p.Brake / 255.0));
                Num(w, "clutch", R3(p.Clutch / 255.0));
                Num(w, "handbrake", R3(p.HandBrake / 255.0));
                // Steer arrives as a signed byte; -128 would give -1.008, so the clamp holds it at
                // -1.
                Num(w, "steer", R3(Math.Clamp(p.Steer / 127.0, -1.0, 1.0)));
                w.WriteEndObject();

                w.WriteStartObject("pos");
                Num(w, "x", R1(p.PosX));
                Num(w, "y", R1(p.PosY));
                Num(w, "z", R1(p.PosZ));
                w.WriteEndObject();

                // Off the ground: moving, and every wheel hangs at full extension.
                // Every number comes straight from the packet above.
                bool airborne = Math.Abs(p.Speed) > 3;
                // Any non-finite travel, or one above 0.02, clears the flag: at 20 m/s with all
                // four wheels at 0.01 it is true, and with one at 0.05 it is false.
                foreach (float t in p.Susp) if (!Ok(t) || t > 0.02) airborne = false;
                w.WriteBoolean("airborne", airborne);
            }

            w.WriteEndObject();
        }
        // Read only after the writer's using block has closed, so the stream holds the complete
        // JSON.
        return ms.ToArray();
    }
}
