/*
 * Holds launcher preferences in static fields and stores them as key=value lines in a file under
 * the user's roaming application-data folder. Load resets the defaults, reads the file and runs a
 * one-time password migration; Save writes all nine keys back.
 */
using System;
using System.IO;
partial class Launcher {

static class Settings {
    /// <summary>
    /// A failure to create the folder is ignored here; the later read or write then fails inside
    /// its own catch.
    /// </summary>
    static string FilePath() {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
        try { Directory.CreateDirectory(dir); } catch {}
        return Path.Combine(dir, Launcher.IniName);
    }
    public static string Name = "玩家", Sens = "3.0", Rcon = "", Amxx = Launcher.DefAmxx, Res = "1024x768", Render = "gl", Card = "auto";
    public static bool Windowed = false;
    public static bool pwmig = false;
    /// <summary>
    /// Amxx becomes empty here, and pwmig keeps its current value.
    /// </summary>
    public static void LoadDefaults() { Name = "玩家"; Sens = "3.0"; Rcon = ""; Amxx = ""; Res = "1024x768"; Render = "gl"; Card = "auto"; Windowed = false; }
    public static void Load() {
        LoadDefaults();
        try {
            foreach (string line in File.ReadAllLines(FilePath(), System.Text.Encoding.Default)) {
                // Splits at the first '=', so values may contain '='. Lines without a key are
                // skipped, unknown keys are ignored, and a repeated key keeps its last value.
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string k = line.Substring(0, i).Trim();
                string v = line.Substring(i + 1).Trim();
                if (k == "pwmig") pwmig = (v == "1");
                else if (k == "name") Name = v;
                else if (k == "sens") Sens = v;
                else if (k == "rcon") Rcon = v;
                else if (k == "amxx") Amxx = v;
                else if (k == "res") Res = v;
                else if (k == "render") Render = v;
                else if (k == "card") Card = v;
                else if (k == "window") Windowed = (v == "1");
            }
        } catch {}
        // Runs until the file holds pwmig=1. A missing or unreadable file also reaches this point,
        // so the first Load writes a file containing the defaults.
        if (!pwmig) {
            if (Rcon == "OLD_DEFAULT_PASSWORD") Rcon = "";
            if (Amxx == "OLD_DEFAULT_PASSWORD") Amxx = "";
            pwmig = true; Save();
        }
    }
    public static void Save() {
        try {
            // Uses the same encoding as Load, so values round-trip unchanged; any write error is
            // swallowed.
            string[] lines = new string[] {
                "name=" + Name, "sens=" + Sens, "rcon=" + Rcon, "amxx=" + Amxx,
                "res=" + Res, "render=" + Render, "card=" + Card, "window=" + (Windowed ? "1" : "0"), "pwmig=" + (pwmig ? "1" : "0")
            };
            File.WriteAllLines(FilePath(), lines, System.Text.Encoding.Default);
        } catch {}
    }
}
}
