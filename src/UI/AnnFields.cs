/*
 * Keeps the display order of annotation fields and the set switched off, loads both once from a
 * settings file when the class is first used, and writes them back with Save. The file holds two
 * parts split by ';', for example order=value,tag;off=time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenvoNo.UI;

// 标注显示字段的顺序与关闭项，存于本地应用数据目录
public static class AnnFields
{
    public static readonly string[] All = { "tag", "desc", "value", "unit", "time" };
    public static List<string> Order = new(All);
    public static HashSet<string> Off = new();

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "ann_fields.txt");

    static AnnFields()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (var part in File.ReadAllText(FilePath).Split(';'))
            {
                var kv = part.Split('=');
                if (kv.Length != 2) continue;
                // Names not in All are dropped, so a stale file cannot add unknown fields.
                var names = kv[1].Split(',').Select(x => x.Trim()).Where(x => All.Contains(x)).ToList();
                // An order part with no known names leaves the default order in place.
                if (kv[0] == "order" && names.Count > 0)
                {
                    // Fields missing from the saved order are appended in All order, so
                    // order=value,tag becomes value, tag, desc, unit, time.
                    Order = names;
                    foreach (var f in All)
                        if (!Order.Contains(f)) Order.Add(f);
                }
                else if (kv[0] == "off")
                {
                    Off = new HashSet<string>(names);
                }
            }
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, "order=" + string.Join(",", Order) + ";off=" + string.Join(",", Off));
        }
        catch { }
    }

    public static string Label(string field) => Strings.L("ann.f." + field);
}
