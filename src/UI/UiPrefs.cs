using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenvoNo.UI;

// 界面偏好：key=value 每行一条
internal static class UiPrefs
{
    private static Dictionary<string, string> _map;
    /// <summary>The file exists but could not be read: Write reads it again before writing.</summary>
    private static bool _unread;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "ui_prefs.txt");

    /// <summary>
    /// The file is loaded lazily once and keys compare case-insensitively. A line splits at its
    /// first '=', and lines with an empty key are skipped. A read failure keeps whatever was parsed
    /// before it and sets _unread.
    /// </summary>
    private static Dictionary<string, string> Map
    {
        get
        {
            if (_map != null) return _map;
            _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _unread = false;
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) _map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { _unread = true; }
            return _map;
        }
    }

    /// <summary>
    /// Only "1" reads as true, and any other stored value is false.
    /// </summary>
    public static bool GetBool(string key, bool def) => Map.TryGetValue(key, out var v) ? v == "1" : def;

    public static string GetString(string key, string def) => Map.TryGetValue(key, out var v) ? v : def;

    public static void SetString(string key, string value)
    {
        if (value == null) Map.Remove(key);
        else Map[key] = value.Replace("\n", " ");
        // Every change rewrites the whole file.
        Write();
    }

    public static void SetBool(string key, bool value)
    {
        Map[key] = value ? "1" : "0";
        Write();
    }

    private static void Write()
    {
        if (_unread)
        {
            // The saved preferences are read again and this session's values go over them; while
            // the file still can't be read nothing is written, so it is not cut down to these.
            var mine = _map; _map = null;
            foreach (var kv in mine) Map[kv.Key] = kv.Value;
            if (_unread) return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var kv in Map) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(FilePath, lines, Encoding.UTF8);
        }
        catch { }
    }
}
