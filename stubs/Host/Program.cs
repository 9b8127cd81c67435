// Stand-in for the mod loader and the game around the mod: a console program that starts the mod as
// the loader does, runs its frames on a simulated clock, and plays the game's, the player's and a
// script's part from commands typed (or piped) one a line. It prints the mod's log, the events a
// call's callback gets, every calls.changed state, and on request what the player would see.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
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

namespace Stubs.Host;

/// <summary>
/// Plays the mod loader and the game from a console. Main first builds the game's singletons, whose
/// constructors set their Instance, and the local player. It then prints every event sent to the
/// calls app and starts the mod. After that it reads one command a line, skipping blank lines and
/// lines starting with #, and runs each through Run. A format or argument error in a command only
/// prints a message and does not end the program.
/// </summary>
internal static class Program
{
    private const float FrameSeconds = 1f / 30f;
    private const string CallsApp = "sideload-calls";

    private const string Help = @"commands:
  load <folder>        load the save in that folder (made if missing); unload: back to the menu
  npc <id> <full name> add an NPC with a generated mugshot
  time <day> <hhmm>    set the game's day and time of day
  ring <id>|<caller>|<npc id>|<none or npc>|<options>|<line>|<line>...
                       a script rings a call; every part may be empty
  withdraw <id> [why]  a script takes the call back
  state <id>           where the call stands (StateOf)
  json                 the calls app's state (StateJson)
  answer [drive]       answer the ringing call; drive: in the small dialog even on foot
  decline, hangup      decline the ringing call; hang up the running one
  toggle               the phone's call key: call screen and small dialog, left and middle
  key <name>           press a key (Y, N, H or C, as the key hint names them)
  next, close          click the call screen on to its next line; close it
  car in, car out      get into or out of a vehicle
  raise, lower, app    hold the phone up; put it away; open the calls app on it
  wait <seconds>       let the game run
  screen               what the player sees and hears now
  quit";

    private static MelonMod _mod;

    private static void Main()
    {
        new LoadManager();
        new TimeManager();
        new Il2CppScheduleOne.UI.Phone.Phone();
        new CallNotification();
        new CallInterface();
        Player.Local = new Player();
        Bridge.Listen(CallsApp, (evt, json) => Console.WriteLine($"{evt} {json}"));
        _mod = MelonStart.Load(typeof(CallCenter).Assembly);
        Console.WriteLine("host: the game runs - type help for the commands.");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            Console.WriteLine("> " + line);
            var space = line.IndexOf(' ');
            var command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (command == "quit")
                return;
            try { Run(command, rest); }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                Console.WriteLine($"host: {ex.Message}");
            }
            // Unlike the game, where frames run by themselves at the real frame time, time moves
            // here only by one frame of 1/30 s after each command, even one that failed, or by a
            // series of such frames during wait.
            MelonStart.Frame(_mod, FrameSeconds);
        }
    }

    private static void Run(string command, string rest)
    {
        switch (command)
        {
            case "help": Console.WriteLine(Help); break;
            case "load":
                var folder = Path.GetFullPath(Need(rest, "load <folder>"));
                Directory.CreateDirectory(folder);
                LoadManager.Instance.LoadedGameFolderPath = folder;
                LoadManager.Instance.IsGameLoaded = true;
                break;
            case "unload":
                LoadManager.Instance.IsGameLoaded = false;
                LoadManager.Instance.LoadedGameFolderPath = null;
                break;
            case "npc": AddNpc(rest); break;
            case "time":
                var clock = Need(rest, "time <day> <hhmm>").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                TimeManager.Instance.ElapsedDays = int.Parse(clock[0], CultureInfo.InvariantCulture);
                TimeManager.Instance.CurrentTime = int.Parse(clock.Length > 1 ? clock[1] : "0", CultureInfo.InvariantCulture);
                break;
            case "ring": Ring(rest); break;
            case "withdraw":
                var space = rest.IndexOf(' ');
                CallCenter.Withdraw(space < 0 ? rest : rest.Substring(0, space), space < 0 ? null : rest.Substring(space + 1));
                break;
            case "state": Console.WriteLine($"state: {CallCenter.StateOf(Need(rest, "state <id>"))}"); break;
            case "json": Console.WriteLine(CallCenter.StateJson()); break;
            case "answer": Report(CallCenter.Answer(rest == "drive")); break;
            case "decline": Report(CallCenter.Decline()); break;
            case "hangup": Report(CallCenter.HangUp()); break;
            case "toggle": CallCenter.ToggleView(); break;
            case "key": Input.Press(Enum.Parse<KeyCode>(Need(rest, "key <name>"), true)); break;
            case "next": CallInterface.Instance.Continue(); break;
            case "close": CallInterface.Instance.Close(); break;
            case "car":
                if (rest != "in" && rest != "out")
                    throw new FormatException("car in, or car out");
                Player.Local.IsInVehicle = rest == "in";
                break;
            case "raise": Il2CppScheduleOne.UI.Phone.Phone.Instance.SetIsOpen(true); break;
            case "lower": Il2CppScheduleOne.UI.Phone.Phone.Instance.SetIsOpen(false); break;
            case "app": Registry.SetAppOpen(CallsApp, true); break;
            case "wait":
                var seconds = float.Parse(Need(rest, "wait <seconds>"), CultureInfo.InvariantCulture);
                // The frames come from adding 1/30 at a time. For example, wait 0.5 runs about 15
                // frames, not a span of real time.
                for (var t = 0f; t < seconds; t += FrameSeconds)
                    MelonStart.Frame(_mod, FrameSeconds);
                break;
            case "screen": Screen(); break;
            default: throw new FormatException($"unknown command '{command}' - type help for the commands.");
        }
    }

    private static string Need(string text, string usage) =>
        string.IsNullOrWhiteSpace(text) ? throw new FormatException("usage: " + usage) : text;

    private static void Report(string error)
    {
        if (error != null)
            Console.WriteLine($"host: {error}");
    }

    /// <summary>A mugshot in the NPC's own colour, with a lighter face in the middle.</summary>
    private static void AddNpc(string rest)
    {
        var space = Need(rest, "npc <id> <full name>").IndexOf(' ');
        if (space < 0)
            throw new FormatException("usage: npc <id> <full name>");
        var id = rest.Substring(0, space);
        var hue = (uint)id.GetHashCode() % 255 / 255f;
        var pixels = new Color[32 * 32];
        for (var i = 0; i < pixels.Length; i++)
        {
            var x = i % 32 - 16;
            var y = i / 32 - 16;
            pixels[i] = x * x + y * y < 80 ? new Color(0.9f, 0.8f, 0.7f) : new Color(hue, 1f - hue, 0.5f);
        }
        var texture = new Texture2D(32, 32) { name = "mugshot " + id };
        texture.SetPixels(pixels);
        texture.Apply();
        NPCManager.All.RemoveAll(n => n.ID == id);
        NPCManager.All.Add(new NPC
        {
            ID = id,
            FullName = rest.Substring(space + 1).Trim(),
            MugshotSprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f)),
        });
    }

    private static void Ring(string rest)
    {
        var parts = rest.Split('|');
        if (parts.Length < 5)
            throw new FormatException("usage: ring <id>|<caller>|<npc id>|<none or npc>|<options>|<line>|<line>...");
        var id = parts[0].Trim();
        object picture = parts[3].Trim().ToLowerInvariant() switch
        {
            "" or "none" => null,
            "npc" => NPCManager.GetNPC(parts[2].Trim())?.MugshotSprite
                     ?? throw new FormatException($"there is no NPC '{parts[2].Trim()}' to take the picture from."),
            _ => throw new FormatException("the picture is none or npc."),
        };
        var rung = CallCenter.Ring(id, parts[1], parts[2], picture, parts.Skip(5).ToArray(), parts[4],
                                   evt => Console.WriteLine($"event: {id} {evt}"), "host");
        Console.WriteLine(rung ? $"host: '{id}' rings" : $"host: '{id}' was refused");
    }

    private static void Screen()
    {
        var card = CallNotification.Instance;
        Console.WriteLine(card.IsOpen ? $"  card: {card.Caller?.Name} is calling" : "  card: none");
        var screen = CallInterface.Instance;
        Console.WriteLine(screen.IsOpen
            ? $"  call screen: {screen.Caller?.Name}: \"{screen.ActiveCall.Stages[screen.currentCallStage].Text}\" " +
              $"(line {screen.currentCallStage + 1} of {screen.ActiveCall.Stages.Length})"
            : "  call screen: closed");
        var dialog = GameObject.Find("Sideload Call Dialog")?.transform.Find("Panel");
        Console.WriteLine(dialog != null
            ? $"  dialog: {TextOf(dialog, "Caller")}: \"{TextOf(dialog, "Line")}\" ({(DrivePanel.IsCentered ? "middle" : "left")})"
            : "  dialog: hidden");
        var hint = GameObject.Find("Sideload Call Prompt")?.transform.Find("Bar");
        Console.WriteLine($"  key hint: {(hint != null ? TextOf(hint, "Hint") : "none")}");
        var tone = GameObject.Find("Sideload Ringtone")?.GetComponent<AudioSource>();
        Console.WriteLine(tone != null && tone.isPlaying
            ? $"  tone: {tone.clip.name} at volume {tone.volume.ToString("0.##", CultureInfo.InvariantCulture)}"
            : "  tone: none");
        var open = Registry.OpenApp ?? "none";
        Console.WriteLine($"  phone: {(PhoneScreen.IsRaised ? "raised" : "put away")}, open app {open}" +
                          $"{(Registry.IsOnScreen(open) ? " (on screen)" : "")}, calls badge {Registry.Badge(CallsApp)}");
        foreach (var note in Registry.Notifications)
            Console.WriteLine($"  notification: {note}");
    }

    private static string TextOf(Transform parent, string name) => parent.Find(name).gameObject.GetComponent<Text>().text;
}
