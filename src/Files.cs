namespace RedlineLink;

// The pages cannot open a UDP socket, so the companion writes files and the
// HUD watches them.
public static class Files
{
    private static string StatePath => Path.Combine(Program.Dir, "state.json");

    /// <summary>
    /// Returns "renamed", "in place", "held" or "failed" to say which path was taken.
    /// </summary>
    public static string WriteState(byte[] json)
    {
        // Writing a temp file and renaming it over the target means a reader normally sees either
        // the old file or the new one whole.
        string tmp = StatePath + ".tmp";
        try { File.WriteAllBytes(tmp, json); }
        catch (IOException) { return "failed"; }
        catch (UnauthorizedAccessException) { return "failed"; }

        // The rename fails while the HUD has the file open; try twice, five milliseconds apart.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try { File.Move(tmp, StatePath, true); return "renamed"; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (attempt == 0) Thread.Sleep(5);
        }

        // Still held: overwrite it in place. The sharing mode admits the writer, and a
        // read that catches the file half written sees JSON that is not yet whole.
        try
        {
            using var fs = new FileStream(StatePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            fs.Write(json, 0, json.Length);
            return "in place";
        }
        catch (IOException) { return "held"; }
        catch (UnauthorizedAccessException) { return "held"; }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public static void Heartbeat(long now)
    {
        var path = Path.Combine(Program.Dir, "companion.json");
        // The process id and time let a reader tell whether the companion is still running.
        try { File.WriteAllText(path, $"{{\"app\":\"Redline Link\",\"pid\":{Environment.ProcessId},\"at\":{now},\"port\":{Program.Port}}}"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // An interrupted replace of state.json leaves temporary files behind.
    public static void CleanLeftovers()
    {
        try { foreach (var f in Directory.GetFiles(Program.Dir, "state.json~RF*.TMP")) try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static void RemoveHeartbeat()
    {
        try { File.Delete(Path.Combine(Program.Dir, "companion.json")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
