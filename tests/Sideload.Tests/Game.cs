using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using Sideload.Calls;
using Sideload.Phone;
using Sideload.Script;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sideload.Tests;

/// <summary>
/// The game around the mod, as the host program plays it: the mod started once by the loader's
/// stand-in, and for each test a fresh save with fresh game parts, so that every test starts from
/// a known state.
/// </summary>
internal static class Game
{
    internal const string CallsApp = "sideload-calls";
    private const float FrameSeconds = 1f / 30f;

    private static MelonMod _mod;

    /// <summary>"id event" as the callbacks got them.</summary>
    internal static readonly List<string> Events = new();
    /// <summary>Every calls.changed state since the test began.</summary>
    internal static readonly List<string> States = new();
    internal static StringWriter Log { get; private set; }

    internal static void Start(string folder = null)
    {
        Log = new StringWriter();
        Console.SetOut(Log);
        if (_mod == null)
        {
            Bridge.Listen(CallsApp, (evt, json) => States.Add(evt + " " + json));
            _mod = MelonStart.Load(typeof(CallCenter).Assembly);
        }
        new TimeManager();
        new Il2CppScheduleOne.UI.Phone.Phone();
        new CallNotification();
        new CallInterface();
        Player.Local = new Player();
        NPCManager.All.Clear();
        Registry.SetAppOpen(CallsApp, false);
        Load(folder ?? NewFolder());
        Events.Clear();
        States.Clear();
    }

    internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sideload-" + Guid.NewGuid())).FullName;

    /// <summary>Loads the save and runs a frame, so that the mod has seen it.</summary>
    internal static void Load(string folder)
    {
        new LoadManager { IsGameLoaded = true, LoadedGameFolderPath = folder };
        Run();
    }

    internal static void Run(float seconds = 0f)
    {
        var t = 0f;
        do
        {
            MelonStart.Frame(_mod, FrameSeconds);
            t += FrameSeconds;
        } while (t < seconds);
    }

    internal static bool Ring(string id, string[] lines, string caller = null, string npc = null,
                              object picture = null, string options = null, Action<string> onEvent = null) =>
        CallCenter.Ring(id, caller, npc, picture, lines, options, onEvent ?? (e => Events.Add($"{id} {e}")), "test");

    /// <summary>Rings a call and lets it start ringing.</summary>
    internal static void Ringing(string id, params string[] lines)
    {
        Ring(id, lines);
        Run();
    }

    internal static NPC AddNpc(string id, string name)
    {
        var texture = new Texture2D(4, 2);
        texture.SetPixels(new Color[8]);
        var npc = new NPC { ID = id, FullName = name, MugshotSprite = Sprite.Create(texture, new Rect(0, 0, 4, 2), new Vector2(0.5f, 0.5f)) };
        NPCManager.All.Add(npc);
        return npc;
    }

    internal static JsonElement State() => JsonDocument.Parse(CallCenter.StateJson()).RootElement;

    /// <summary>The small dialog's caller and line, or null while it is hidden.</summary>
    internal static string Dialog()
    {
        var panel = GameObject.Find("Sideload Call Dialog")?.transform.Find("Panel");
        return panel == null ? null : $"{TextOf(panel, "Caller")}: {TextOf(panel, "Line")}";
    }

    internal static string Hint()
    {
        var bar = GameObject.Find("Sideload Call Prompt")?.transform.Find("Bar");
        return bar == null ? null : TextOf(bar, "Hint");
    }

    /// <summary>The line the game's call screen shows, or null while it is closed.</summary>
    internal static string Screen()
    {
        var screen = CallInterface.Instance;
        return screen.IsOpen ? screen.ActiveCall.Stages[screen.currentCallStage].Text : null;
    }

    internal static AudioSource Tone() => GameObject.Find("Sideload Ringtone")?.GetComponent<AudioSource>();

    private static string TextOf(Transform parent, string name) => parent.Find(name).gameObject.GetComponent<Text>().text;
}
