using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sideload.Calls;

/// <summary>
/// The ring settings and the call history of the loaded save, kept in one JSON file inside that
/// save's folder, so that each save has its own history and gets it back when it loads again.
/// Without a save there are the defaults and an empty history, and nothing is written.
/// </summary>
internal static class CallStore
{
    private const string FileName = "SideloadCalls.json";
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>One finished call: who called, how it ended, when, and what was said.</summary>
    internal sealed class Entry
    {
        public string CallId { get; set; }
        public string Caller { get; set; }
        public string NpcId { get; set; }
        /// <summary>"answered", "declined" or "missed".</summary>
        public string Outcome { get; set; }
        public int Day { get; set; }
        public int Time { get; set; }
        public string[] Lines { get; set; }
    }

    /// <summary>The file's contents.</summary>
    private sealed class Saved
    {
        public string Mode { get; set; } = "ring";
        public float Volume { get; set; } = 1f;
        public string Ringtone { get; set; } = "classic";
        public bool Muted { get; set; }
        public List<Entry> History { get; set; } = new();
    }

    private static Saved _saved = new();
    private static string _file;

    /// <summary>"ring", "vibrate" or "silent".</summary>
    internal static string Mode => _saved.Mode;
    internal static float Volume => _saved.Volume;
    internal static string Ringtone => _saved.Ringtone;
    internal static bool Muted => _saved.Muted;
    /// <summary>Oldest first.</summary>
    internal static IReadOnlyList<Entry> History => _saved.History;

    /// <summary>
    /// Switches to the save in the folder, or to no save for null, reading what that save kept.
    /// A file that cannot be read leaves the defaults, with a warning.
    /// </summary>
    internal static void UseSave(string folder)
    {
        _saved = new Saved();
        _file = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName);
        if (_file == null || !File.Exists(_file))
            return;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file), _options);
            if (saved != null)
                _saved = saved;
            _saved.History ??= new List<Entry>();
        }
        catch (Exception ex) { Core.Log?.Warning($"calls: the history in '{_file}' could not be read, it starts empty: {ex.Message}"); }
    }

    /// <summary>Adds the entry and writes the file of the loaded save at once.</summary>
    internal static void Add(Entry entry)
    {
        _saved.History.Add(entry);
        if (_file == null)
            return;
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_saved, _options)); }
        catch (Exception ex) { Core.Log?.Warning($"calls: the history could not be written to '{_file}': {ex.Message}"); }
    }
}
