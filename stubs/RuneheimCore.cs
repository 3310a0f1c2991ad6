// Stand-in for the RuneheimCore plug-in (welnelix.runeheimcore): translation folders, server-synced
// config files and settings pages. Not the real library: the page keeps its rows in order, prints
// them as text and lets a row be switched by its title; nothing is drawn or sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace RuneheimCore
{
    /// <summary>
    /// Each helper keeps its state in public static lists that later calls can inspect: translation
    /// folders and their files, config files watched for syncing, and settings pages. AddPage
    /// replaces any page with the same id. A page records toggles and sliders as rows bound to
    /// config entries. Set writes a clamped value through a row's entry, and ToString prints every
    /// row with its current value.
    /// </summary>
    public static class RhLoc
    {
        public static readonly List<string> Folders = new List<string>();
        /// <summary>Keeps the folder; the translation files in it, if any, are listed.</summary>
        public static readonly List<string> Files = new List<string>();

        public static void AddFolder(string path)
        {
            Folders.Add(path);
            if (Directory.Exists(path)) Files.AddRange(Directory.GetFiles(path));
        }
    }

    public static class RhServer
    {
        public static readonly List<ConfigFile> Watched = new List<ConfigFile>();
        public static void Watch(ConfigFile cfg) { if (!Watched.Contains(cfg)) Watched.Add(cfg); }
    }

    public static class RhSettings
    {
        public static readonly List<RhPage> Pages = new List<RhPage>();

        public static RhPage AddPage(string id, string title, string group, int order)
        {
            Pages.RemoveAll(p => p.Id == id);
            var page = new RhPage(id, title, group, order);
            Pages.Add(page);
            return page;
        }
    }

    public class RhRow
    {
        public string Kind, Title, Tooltip;
        public ConfigEntryBase Entry;
        public Func<bool> Active;
        public bool Indent;
        public float Min, Max;
        public Func<float, string> Format;
        public bool IsActive => Active == null || Active();

        public string ValueText()
        {
            object v = Entry?.BoxedValue;
            if (Kind == "Toggle") return (bool)v ? "[x]" : "[ ]";
            float f = Convert.ToSingle(v);
            return Format != null ? Format(f) : f.ToString("0.##");
        }
    }

    public class RhPage
    {
        public string Id, Title, Group;
        public int Order;
        public readonly List<RhRow> Rows = new List<RhRow>();
        public RhPage(string id, string title, string group, int order) { Id = id; Title = title; Group = group; Order = order; }

        public void Info(string text) => Rows.Add(new RhRow { Kind = "Info", Title = text });
        public void Section(string title) => Rows.Add(new RhRow { Kind = "Section", Title = title });

        public void Toggle(ConfigEntry<bool> entry, string title, string tooltip, Func<bool> active, bool indent) =>
            Rows.Add(new RhRow { Kind = "Toggle", Entry = entry, Title = title, Tooltip = tooltip, Active = active, Indent = indent });

        public void Slider(ConfigEntry<float> entry, string title, string tooltip, float min, float max,
            Func<float, string> format, Func<bool> active, bool indent, bool whole) =>
            Rows.Add(new RhRow { Kind = "Slider", Entry = entry, Title = title, Tooltip = tooltip, Min = min, Max = max, Format = format, Active = active, Indent = indent });

        public void Slider(ConfigEntry<int> entry, string title, string tooltip, int min, int max,
            Func<float, string> format, Func<bool> active, bool indent) =>
            Rows.Add(new RhRow { Kind = "Slider", Entry = entry, Title = title, Tooltip = tooltip, Min = min, Max = max, Format = format, Active = active, Indent = indent });

        public RhRow Row(string title) => Rows.Find(r => r.Title == title && r.Entry != null)
            ?? throw new KeyNotFoundException("No row titled " + title);

        /// <summary>Switches a row as the user would: a toggle to on or off, a slider to a value
        /// within its range. An inactive row can't be switched.</summary>
        public void Set(string title, object value)
        {
            var row = Row(title);
            if (!row.IsActive) throw new InvalidOperationException(title + " is inactive");
            if (row.Kind == "Slider")
            {
                float f = Math.Clamp(Convert.ToSingle(value), row.Min, row.Max);
                row.Entry.BoxedValue = row.Entry is ConfigEntry<int> ? (object)(int)Math.Round(f) : f;
            }
            else row.Entry.BoxedValue = (bool)value;
        }

        public override string ToString()
        {
            var s = new StringBuilder($"== {Title} ({Group}, {Order}) ==\n");
            foreach (var r in Rows)
            {
                string pad = r.Indent ? "    " : "  ";
                string dim = r.IsActive ? "" : " (inactive)";
                s.AppendLine(r.Kind switch
                {
                    "Section" => "-- " + r.Title + " --",
                    "Info" => "  " + r.Title,
                    _ => $"{pad}{r.Title}: {r.ValueText()}{dim}",
                });
            }
            return s.ToString();
        }
    }
}
