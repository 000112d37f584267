namespace MuLauncher;

// =====================================================================
//  CLIENT SETTINGS  (window mode + resolution)
//
//  These settings are stored in the STANDARD config.ini next to the
//  client, so everything is contained in ONE config.ini. No separate
//  launcher.ini needed.
//
//  config.ini:
//      [Window]
//      Windowed = 1      ; 0 = fullscreen, 1 = windowed
//      Width    = 1024   ; horizontal resolution
//      Height   = 768    ; vertical resolution (always matches the index)
//
//  Resolution indices:
//      1 = 800 x 600
//      2 = 1024 x 768   (default)
//      3 = 1280 x 1024
//      6 = 1600 x 900
//      4 = 1600 x 1200
//      7 = 1920 x 1080
// =====================================================================
public static class ClientSettings
{
    // (index, label, width, height)
    public static readonly (int Index, string Label, int Width, int Height)[] Resolutions =
    {
        (1, "800 x 600",   800,  600),
        (2, "1024 x 768",  1024, 768),
        (3, "1280 x 1024", 1280, 1024),
        (6, "1600 x 900",  1600, 900),
        (4, "1600 x 1200", 1600, 1200),
        (7, "1920 x 1080", 1920, 1080),
    };

    const string IniName = "config.ini"; // standard game settings file

    // -------- getters --------

    public static bool GetWindowMode(string rootDir) => ReadKey(rootDir, "Window", "Windowed", "1") == "1";

    // Map stored Width x Height -> resolution index. An exact Width and
    // Height match wins, else the first exact Width match, so config.ini
    // alone is the single source of truth.
    public static int GetResolutionIndex(string rootDir)
    {
        // A missing or non-numeric Width is treated as 1024, which maps to index 2.
        int width = int.TryParse(ReadKey(rootDir, "Window", "Width", "1024"), out var w) ? w : 1024;
        int height = int.TryParse(ReadKey(rootDir, "Window", "Height", "768"), out var h) ? h : 768;
        foreach (var r in Resolutions)
            if (r.Width == width && r.Height == height) return r.Index;
        foreach (var r in Resolutions)
            if (r.Width == width) return r.Index;
        return 2; // unknown width -> default 1024x768
    }

    // -------- setter --------

    public static void Save(string rootDir, bool windowMode, int resolutionIndex)
    {
        var res = Resolutions.FirstOrDefault(r => r.Index == resolutionIndex);
        // An unknown index produces a default tuple whose Width is 0; Resolutions[1] is entry 2,
        // 1024 x 768, not index 1.
        if (res.Width == 0) res = Resolutions[1]; // default 1024 x 768
        WriteKeys(rootDir, "Window", new Dictionary<string, string>
        {
            ["Width"]    = res.Width.ToString(),
            ["Height"]   = res.Height.ToString(),
            ["Windowed"] = windowMode ? "1" : "0",
        });
    }

    // -------- connection (server address) --------

    // Write the launcher's connect target into the [CONNECTION SETTINGS]
    // section of config.ini. The launcher re-applies it on every Play.
    public static void ApplyConnection(string rootDir, string ip, int port)
    {
        WriteKeys(rootDir, "CONNECTION SETTINGS", new Dictionary<string, string>
        {
            ["ServerIP"]   = ip,
            ["ServerPort"] = port.ToString(),
        });
    }

    // -------- tiny INI helpers --------

    static string IniPath(string rootDir) => Path.Combine(rootDir, IniName);

    /// <summary>
    /// Returns the first matching key in the first matching section by name. Section names are
    /// compared case-insensitively, and lines without "=" are skipped.
    /// </summary>
    static string ReadKey(string rootDir, string section, string key, string fallback)
    {
        var path = IniPath(rootDir);
        if (!File.Exists(path)) return fallback;

        string? current = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1];
                continue;
            }
            if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
            {
                var eq = line.IndexOf('=');
                // eq > 0 skips lines starting with "=", so an empty key never matches.
                if (eq > 0)
                {
                    var k = line[..eq].Trim();
                    var v = line[(eq + 1)..].Trim();
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
                }
            }
        }
        return fallback;
    }

    // Writes/updates the given keys inside [section]. Preserves every other
    // key and comment line, and keeps other sections intact.
    static void WriteKeys(string rootDir, string section, Dictionary<string, string> values)
    {
        var path = IniPath(rootDir);
        var lines = File.Exists(path)
            ? File.ReadAllLines(path).ToList()
            : new List<string>();

        int sectionStart = -1; // index of "[section]" line
        // Stays at EOF when the section is last or missing.
        int sectionEnd = lines.Count; // first line of the NEXT section (or EOF)

        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                // Stops at the section header after the first match; a duplicate section further
                // down is never edited.
                if (sectionStart >= 0) { sectionEnd = i; break; }
                var sec = t[1..^1];
                if (string.Equals(sec, section, StringComparison.OrdinalIgnoreCase)) sectionStart = i;
            }
        }

        // Replace existing keys in place.
        var toInsert = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        if (sectionStart >= 0)
        {
            for (int i = sectionStart + 1; i < sectionEnd; i++)
            {
                var line = lines[i];
                var t = line.Trim();
                if (t.StartsWith('[') && t.EndsWith(']')) break;
                var eq = t.IndexOf('=');
                if (eq <= 0) continue;
                var key = t[..eq].Trim();
                if (toInsert.TryGetValue(key, out var newVal))
                {
                    // A rewritten line loses its original spacing and any inline comment, and the
                    // key keeps its casing from the file.
                    lines[i] = $"{key}={newVal}";
                    toInsert.Remove(key);
                }
            }
        }

        // Add keys that weren't found (new section or new key).
        if (toInsert.Count > 0)
        {
            if (sectionStart < 0)
            {
                // New section at the end.
                if (lines.Count > 0 && lines[^1].Trim().Length != 0) lines.Add(string.Empty);
                lines.Add($"[{section}]");
                foreach (var kv in toInsert) lines.Add($"{kv.Key}={kv.Value}");
            }
            else
            {
                // Append before the next section (or at end-of-file).  Skip
                // trailing blank lines that belong to the next section.
                int insertAt = sectionEnd;
                while (insertAt > sectionStart + 1 && lines[insertAt - 1].Trim().Length == 0) insertAt--;
                // Trailing blanks are skipped, so new keys sit right after the last entry and the
                // gap before the next header stays.
                foreach (var kv in toInsert) lines.Insert(insertAt++, $"{kv.Key}={kv.Value}");
            }
        }

        // The whole file is rewritten each time with no temp-file swap; if the write is
        // interrupted, config.ini can be left truncated.
        File.WriteAllLines(path, lines);
    }
}
