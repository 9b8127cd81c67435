/*
 * Queues scripted phone calls and rings them one at a time, playing their lines on the game's call
 * screen or in a small in-vehicle dialog, and records each outcome in a per-save history. Ring
 * adds or updates an entry in the shared `_calls` list. Tick, called from outside, moves only the
 * first unfinished entry through Queued, Ringing and Talking until Finish removes it, records it
 * and fires the script's callback. Answer, Decline, HangUp and ToggleView are the player's inputs,
 * and each acts only on that current call. Each state change calls Changed, which serializes
 * everything to JSON for the calls app. A change of loaded save, checked at the start of each
 * Tick, drops every call and resets the card, badge and picture cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelteNia.Localization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.ScriptableObjects;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using Sideload.Paint;
using Sideload.Paint.Gfx;
using Sideload.Phone;
using Sideload.Script;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Sideload.Calls;

/// <summary>
/// Rings calls on behalf of the game's scripting clients.
///
/// <para>The call runs through the game's own pieces (<see cref="CallInterface.StartCall"/>
/// and the incoming-call card). The ringtone follows the phone's ringing setting, shared by
/// every ring. A call hung up before its last line rings again four seconds later unless
/// it was told otherwise.</para>
///
/// <para>In a vehicle the call plays in a small dialog instead, and its lines advance
/// with time.</para>
///
/// <para>Main thread only, like every call into the game.</para>
/// </summary>
internal static class CallCenter
{
    /// <summary>
    /// Seconds of game time (Time.time) between a hang-up and the next ring; HungUp sets RetryAt to
    /// now plus this.
    /// </summary>
    private const float RedialDelay = 4f;

    /// <summary>
    /// Ringing also covers a hung-up call waiting to ring again (RetryAt still in the future). Done
    /// is set just before a call leaves `_calls`.
    /// </summary>
    internal enum State
    {
        Queued,
        Ringing,
        Talking,
        Done,
    }

    /// <summary>
    /// One scripted call, holding both what the script supplied and its run state; a later Ring
    /// with the same id updates this same object.
    /// </summary>
    internal sealed class Call
    {
        internal string Id;
        internal string Caller;
        /// <summary>The NPC behind the call, or null. Drives the history's picture.</summary>
        internal string NpcId;
        internal Sprite Picture;
        internal string[] Lines;
        /// <summary>
        /// Seconds of ringing before the call counts as missed; 0 means it rings until answered or
        /// declined.
        /// </summary>
        internal float RingFor;
        /// <summary>
        /// Cleared by the option ringAgainIfHungUp=false or by Withdraw during a call; HungUp reads
        /// it to decide between redialling and finishing.
        /// </summary>
        internal bool RingAgainIfHungUp = true;
        /// <summary>
        /// Receives "ringing", "answered", "hungup", "declined", "missed", "heard" or "withdrawn";
        /// exceptions it throws are caught in Fire.
        /// </summary>
        internal Action<string> OnEvent;
        /// <summary>
        /// Only used in log messages; "?" when Ring got null.
        /// </summary>
        internal string Source;

        internal State State;
        /// <summary>
        /// Time.time the current ring began; RingFor is measured from here, and it is reset when a
        /// redial starts.
        /// </summary>
        internal float RingStarted;
        /// <summary>
        /// Time.time a hung-up call rings again, 0 when no redial is pending. While it lies in the
        /// future the call is reported as queued and cannot be answered or declined.
        /// </summary>
        internal float RetryAt;
        /// <summary>
        /// Set only by a withdraw during the call; it keeps HungUp from redialling.
        /// </summary>
        internal bool Withdrawn;
        /// <summary>
        /// Game-side call data built lazily by DataOf. ReleaseData destroys it whenever the start
        /// line or caller may have changed, so the next use rebuilds it.
        /// </summary>
        internal PhoneCallData Data;
        /// <summary>
        /// Set by the call screen's completion listener (see DataOf) and cleared on Answer;
        /// TickCallScreen turns it into Heard.
        /// </summary>
        internal bool Completed;
        /// <summary>Unscaled time the call screen opens at. -1 = already opened.</summary>
        internal float StartAt = -1f;
        // In-vehicle: the small call dialog.
        internal bool Drive;       // the call plays in the small dialog
        /// <summary>
        /// Also read by CallJson outside the small dialog, which is why it is clamped there.
        /// </summary>
        internal int DriveLine;    // index of the line shown
        /// <summary>
        /// Vehicle state from the last Tick, so TickDrive can catch the moment the player gets out.
        /// </summary>
        internal bool WasInVehicle;
        internal int StartLine;    // first line of the call screen (position after changing the view)
        internal float DriveNext;  // when the next line should come, by Time.time
        internal float OpenedAt;   // unscaled time the call screen came up — a close right after is not a hang-up
    }

    /// <summary>
    /// Calls in the order first queued; the first one not Done is the current call and the rest
    /// wait behind it. Finish removes entries.
    /// </summary>
    private static readonly List<Call> _calls = new();
    /// <summary>
    /// Picture names already handed to ImageCache, so each picture is encoded and supplied once per
    /// save; cleared on a save change.
    /// </summary>
    private static readonly HashSet<string> _suppliedPictures =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The call being handled — ringing or being heard — or null.
    /// </summary>
    internal static Call Current
    {
        // Scans in list order, so calls ring in the order they were first queued. A re-Ring of an
        // existing id keeps its place.
        get
        {
            for (var i = 0; i < _calls.Count; i++)
                if (_calls[i].State != State.Done)
                    return _calls[i];
            return null;
        }
    }

    /// <summary>
    /// Ids match case-insensitively; Done calls are skipped, so an id that has finished can be
    /// queued afresh.
    /// </summary>
    private static Call Find(string id)
    {
        for (var i = 0; i < _calls.Count; i++)
            if (_calls[i].State != State.Done && string.Equals(_calls[i].Id, id, StringComparison.OrdinalIgnoreCase))
                return _calls[i];
        return null;
    }

    // ---- the entry point -------------------------------------------------

    /// <summary>
    /// Queues a call; started by <see cref="Tick"/> once the player has nothing in progress.
    /// Main thread.
    /// </summary>
    internal static bool Ring(string id, string caller, string npcId, object picture,
                              string[] lines, string options, Action<string> onEvent, string source)
    {
        // Returns false and queues nothing when the id is blank or no usable line is left.
        if (string.IsNullOrWhiteSpace(id))
        {
            Core.Log?.Warning($"calls: a call from {source} has no id - it does not ring.");
            return false;
        }
        // The trimmed id is the key for Find, so " Mom " and "mom" address the same call.
        id = id.Trim();
        // Blank and null lines are dropped, e.g. {"Hi", " ", null, "Bye"} keeps two lines.
        var usable = new List<string>();
        if (lines != null)
            foreach (var line in lines)
                if (!string.IsNullOrWhiteSpace(line))
                    usable.Add(line);
        if (usable.Count == 0)
        {
            Core.Log?.Warning($"calls: '{id}' from {source} has no lines - it does not ring.");
            return false;
        }

        // A failed or unknown NPC lookup only warns; the call still rings, with its own name or
        // the fallback.
        NPC npc = null;
        if (!string.IsNullOrWhiteSpace(npcId))
        {
            try { npc = NPCManager.GetNPC(npcId.Trim()); }
            catch (Exception ex) { Core.Log?.Warning($"calls: looking up the NPC '{npcId}' for '{id}' failed: {ex.Message}"); }
            if (npc == null)
                Core.Log?.Warning($"calls: '{id}' names the NPC '{npcId}', which is not in the game - name and picture come from the call itself.");
        }
        // Name priority: the caller given, then the NPC's full name, then the localized "Unknown
        // caller".
        var name = !string.IsNullOrWhiteSpace(caller) ? caller.Trim()
                 : npc != null ? npc.FullName
                 : L10n.T("Unknown caller");
        // A picture from the script wins; the NPC's mugshot is only the fallback.
        var sprite = Portraits.FromObject(picture, id);
        if (sprite == null && npc != null)
        {
            try { sprite = npc.MugshotSprite; }
            catch (Exception ex) { Core.Log?.Warning($"calls: the mugshot of '{npcId}' could not be read: {ex.Message}"); }
        }

        // Ringing an id that is still unfinished updates that call in place instead of adding a
        // second one; its State, RetryAt and place in the queue stay.
        var call = Find(id);
        var isNew = call == null;
        if (call == null)
        {
            call = new Call { Id = id };
            _calls.Add(call);
        }
        call.Caller = name;
        // Kept only when the NPC was found, so the history later asks for mugshots of known NPCs
        // only.
        call.NpcId = npc != null ? npcId.Trim() : null;
        call.Picture = sprite;
        call.Lines = usable.ToArray();
        call.OnEvent = onEvent;
        call.Source = source ?? "?";
        // On an existing call, options not named here keep their earlier values; nothing resets
        // them to defaults.
        ApplyOptions(call, options);
        // A call still on the screen keeps its data — the call screen runs on the same object.
        if (call.State != State.Talking)
            ReleaseData(call);

        if (isNew)
            Core.Log?.Msg($"calls: '{id}' from {call.Source} queued ({call.Lines.Length} lines, caller '{name}'" +
                          $"{(call.RingFor > 0f ? $", rings for {call.RingFor:0}s" : "")}).");
        Changed();
        return true;
    }

    /// <summary>
    /// Options look like "ringFor=20; ringAgainIfHungUp=false", with case-insensitive keys. That
    /// example gives a 20-second ring with no redial. Parts with no '=' or an empty key are skipped
    /// without a warning.
    /// </summary>
    private static void ApplyOptions(Call call, string options)
    {
        if (string.IsNullOrWhiteSpace(options))
            return;
        foreach (var part in options.Split(';'))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = part.Substring(0, eq).Trim();
            var val = part.Substring(eq + 1).Trim();
            if (key.Equals("ringAgainIfHungUp", StringComparison.OrdinalIgnoreCase))
                call.RingAgainIfHungUp = !val.Equals("false", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("ringFor", StringComparison.OrdinalIgnoreCase) &&
                     float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                call.RingFor = Math.Max(0f, f);
            else
                Core.Log?.Warning($"calls: '{call.Id}' has the unknown option '{key}' - ignored.");
        }
    }

    /// <summary>
    /// Takes a call back before anyone answered. A call already being heard finishes;
    /// it just does not ring again.
    /// </summary>
    internal static void Withdraw(string id, string reason)
    {
        // Only unfinished calls are found; a finished or unknown id just logs.
        var call = Find(id);
        if (call == null)
        {
            Core.Log?.Msg($"calls: withdraw '{id}': no such call is waiting.");
            return;
        }
        var why = string.IsNullOrWhiteSpace(reason) ? "no reason given" : reason;
        // A call being heard is only flagged: it plays on, and a hang-up then finishes it instead
        // of ringing again.
        if (call.State == State.Talking)
        {
            call.Withdrawn = true;
            call.RingAgainIfHungUp = false;
            Core.Log?.Msg($"calls: '{call.Id}' withdrawn while the player listens ({why}) - it finishes, and does not ring again.");
            return;
        }
        Core.Log?.Msg($"calls: '{call.Id}' withdrawn ({why}).");
        // A queued, ringing or redial-waiting call ends with the event "withdrawn" and no outcome,
        // so it leaves no history entry.
        Finish(call, "withdrawn", null);
    }

    /// <summary>
    /// Where a call stands: <c>none</c> (nothing of that id is left), <c>queued</c> (waiting
    /// to ring, or waiting to ring again), <c>ringing</c> or <c>talking</c>.
    /// </summary>
    internal static string StateOf(string id)
    {
        var call = Find(id);
        if (call == null)
            return "none";
        // Matches the check in Answer and Decline: a call in its redial wait is reported as
        // queued, not ringing.
        if (call.State == State.Ringing && call.RetryAt > Time.time)
            return "queued";       // waiting to ring again — not ringing just now
        // The enum name lower-cased, i.e. "queued", "ringing" or "talking".
        return call.State.ToString().ToLowerInvariant();
    }

    // ---- the player's part -----------------------------------------------

    /// <summary>
    /// Answers the call that is ringing. Null or an error.
    /// </summary>
    internal static string Answer(bool forceDrive = false)
    {
        // Returns null on success and an error text otherwise; only a current call that is
        // actually ringing can be answered.
        var call = Current;
        if (call == null || call.State != State.Ringing || call.RetryAt > Time.time)
            return "no call is ringing";
        var player = Player.Local;
        // forceDrive picks the small dialog even on foot, while WasInVehicle records the real
        // state. The leave-the-car check in TickDrive therefore only fires for a player who really
        // was in a vehicle.
        var inVehicle = forceDrive || (player != null && player.IsInVehicle);

        // The tone and the card go down before the state changes away from Ringing.
        StopRinging();
        call.State = State.Talking;
        // Clears any completion flag left from an earlier attempt, so it cannot end this one as
        // heard at once.
        call.Completed = false;
        call.Drive = inVehicle;
        call.WasInVehicle = player != null && player.IsInVehicle;
        // A call that rang again after a hang-up starts over from its first line, with fresh data.
        call.StartLine = 0;
        ReleaseData(call);

        PhoneScreen.Lower();
        // Show returns false when the dialog cannot be used; the next branch then falls back to
        // the call screen.
        if (inVehicle && DrivePanel.Show(call.Picture, call.Caller))
        {
            call.DriveLine = 0;
            call.DriveNext = Time.time + LineSeconds(call.Lines[0]);
            DrivePanel.SetLine(call.Lines[0]);
            Core.Log?.Msg($"calls: '{call.Id}' answered at the wheel - it plays in the small call dialog on the left.");
        }
        else if (inVehicle)
        {
            call.Drive = false;
            // The call screen opens 0.35 s later in unscaled time; TickCallScreen waits for
            // StartAt.
            call.StartAt = Time.unscaledTime + 0.35f;
            Core.Log?.Warning($"calls: '{call.Id}' answered at the wheel, but the small call dialog is not available - the call screen opens.");
        }
        else
        {
            call.StartAt = Time.unscaledTime + 0.35f;
            Core.Log?.Msg($"calls: '{call.Id}' answered - the call screen opens.");
        }
        Fire(call, "answered");
        Changed();
        return null;
    }

    /// <summary>True while a call is running, in the call screen or in the small dialog.</summary>
    internal static bool IsTalking
    {
        get
        {
            var call = Current;
            return call != null && call.State == State.Talking;
        }
    }

    /// <summary>
    /// Moves a running call between the two views — the phone's call key, both ways.
    /// </summary>
    internal static void ToggleView()
    {
        // Three cases: in a car with the dialog, it switches the dialog's position; in dialog mode
        // on foot, it moves to the call screen; on the call screen, it moves to the dialog.
        var call = Current;
        if (call == null || call.State != State.Talking)
        {
            Core.Log?.Msg("calls: the phone key toggles nothing - no call is running.");
            return;
        }
        var player = Player.Local;
        // The call stays in dialog mode; only the dialog's placement flips.
        if (call.Drive && player != null && player.IsInVehicle)
        {
            var centered = !DrivePanel.IsCentered;
            DrivePanel.SetCentered(centered, false);
            Core.Log?.Msg($"calls: '{call.Id}' moves to the {(centered ? "middle" : "small dialog")} in the car.");
            Changed();
            return;
        }
        // Reached when the dialog runs without a vehicle, e.g. after Answer(forceDrive: true).
        if (call.Drive)
        {
            // Small dialog → the call screen, from the line the small dialog stands at.
            DrivePanel.Hide();
            call.Drive = false;
            // Clamped so the start line stays inside the call's lines.
            call.StartLine = Math.Min(call.DriveLine, call.Lines.Length - 1);
            ReleaseData(call);
            call.StartAt = Time.unscaledTime;   // right away — the player pressed the key
            Core.Log?.Msg($"calls: '{call.Id}' moves to the middle at line {call.StartLine + 1}.");
            Changed();
            return;
        }
        var screen = CallInterface.InstanceExists ? CallInterface.Instance : null;
        // A pending open (StartAt not yet -1) or a closed screen means there is no stage to read
        // yet, so the key does nothing.
        if (call.StartAt >= 0f || screen == null || !screen.IsOpen)
        {
            Core.Log?.Msg($"calls: '{call.Id}' is still opening - the phone key waits for the call screen.");
            return;
        }
        // Call screen → small dialog, from where the call screen stands.
        var line = call.StartLine;
        try { line = call.StartLine + Math.Max(0, screen.currentCallStage); }
        catch (Exception ex) { Core.Log?.Warning($"calls: the call screen's line could not be read, the small dialog starts at the first line it had: {ex.Message}"); }
        line = Math.Min(line, call.Lines.Length - 1);
        // Shown before any state changes, so a failure leaves the call on the call screen
        // untouched.
        if (!DrivePanel.Show(call.Picture, call.Caller))
        {
            Core.Log?.Warning($"calls: '{call.Id}' stays in the middle - the small dialog is not available.");
            return;
        }
        // Drive is set before the screen closes. The next Tick then goes to TickDrive and does not
        // see the closed screen as a hang-up in TickCallScreen.
        call.Drive = true;
        call.DriveLine = line;
        call.DriveNext = Time.time + LineSeconds(call.Lines[line]);
        call.WasInVehicle = player != null && player.IsInVehicle;
        screen.Close();      // the call simply continues in the small dialog
        DrivePanel.SetLine(call.Lines[line]);
        Core.Log?.Msg($"calls: '{call.Id}' moves to the small dialog at line {line + 1}.");
        Changed();
    }

    /// <summary>Declines the ringing call.</summary>
    internal static string Decline()
    {
        // Like Answer, a call still waiting to ring again cannot be declined.
        var call = Current;
        if (call == null || call.State != State.Ringing || call.RetryAt > Time.time)
            return "no call is ringing";
        Core.Log?.Msg($"calls: '{call.Id}' declined.");
        // Records the outcome "declined" and fires the event "declined"; a declined call does not
        // ring again.
        Finish(call, "declined", "declined");
        return null;
    }

    /// <summary>Hangs up the running call.</summary>
    internal static string HangUp()
    {
        // On the call screen this only closes it, and TickCallScreen then treats the close as a
        // hang-up. The dialog path calls HungUp directly.
        var call = Current;
        if (call == null || call.State != State.Talking)
            return "no call is open";
        if (call.Drive)
        {
            HungUp(call);   // the usual path hides the small dialog
            return null;
        }
        var screen = CallInterface.InstanceExists ? CallInterface.Instance : null;
        if (screen == null || !screen.IsOpen)
            return "the call screen is not open";
        screen.Close();     // the close is seen in Tick — the call ends there
        return null;
    }

    // ---- the loop ----------------------------------------------------------

    internal static void Tick()
    {
        // The save check runs first, so calls from a previous save are dropped before anything
        // acts on them.
        TrackSave();
        Ringtones.Tick();
        // The missed-call badge clears as long as the calls app is on the screen.
        if (_missedUnseen > 0 && Registry.IsOnScreen("sideload-calls"))
            SeenMissed();

        var call = Current;
        CallPrompt.Tick(call);
        if (call == null)
        {
            // With no call left, the tone and card are brought down on every Tick.
            StopRinging();
            return;
        }
        // Without a local player nothing advances; a queued call just waits.
        if (Player.Local == null)
            return;

        switch (call.State)
        {
            // The state change takes one Tick; the actual ring (tone, card) starts on the next
            // Tick in TickRinging.
            case State.Queued:
                call.State = State.Ringing;
                call.RingStarted = Time.time;
                Core.Log?.Msg($"calls: '{call.Id}' rings.");
                Fire(call, "ringing");
                Changed();
                break;

            case State.Ringing:
                TickRinging(call); break;

            case State.Talking:
                if (call.Drive) TickDrive(call);
                else TickCallScreen(call);
                break;
        }
    }

    /// <summary>
    /// Runs on every Tick while the call rings or waits to ring again.
    /// </summary>
    private static void TickRinging(Call call)
    {
        if (call.RetryAt > Time.time)
        {
            StopRinging();   // waiting to ring again
            return;
        }
        // The first Tick after a redial wait: RetryAt goes back to 0 and the RingFor clock
        // restarts, so the redial gets a full ring period.
        if (call.RetryAt > 0f)
        {
            call.RetryAt = 0f;
            call.RingStarted = Time.time;
            Core.Log?.Msg($"calls: '{call.Id}' rings again.");
            Fire(call, "ringing");
            Changed();
        }

        // The player is in another call in the meantime.
        var screen = CallInterface.InstanceExists ? CallInterface.Instance : null;
        // While the game's call screen is open, the ring pauses. RingStarted does not move, so a
        // call whose RingFor has passed is missed as soon as the screen closes.
        if (screen != null && screen.IsOpen)
        {
            StopRinging();
            return;
        }

        // With RingFor 20 and RingStarted 100, the call is missed on the first Tick after time
        // 120.
        if (call.RingFor > 0f && Time.time - call.RingStarted > call.RingFor)
        {
            Core.Log?.Msg($"calls: '{call.Id}' was not answered within {call.RingFor:0}s.");
            Finish(call, "missed", "missed");
            return;
        }

        var raised = PhoneScreen.IsRaised;
        // Acts only when the phone goes from lowered to raised. StopRinging keeps `_wasRaised` in
        // step, so a phone already out when the ring starts does not count.
        if (raised && !_wasRaised)
        {
            // The phone came out while the call rings: the calls app opens.
            Registry.SetAppOpen("sideload-calls", true);
            Core.Log?.Msg($"calls: the phone came out while '{call.Id}' rings - the incoming screen is shown.");
        }
        _wasRaised = raised;
        // The incoming-call card shows unless the calls app is already on the screen.
        var appOnScreen = Registry.IsOnScreen("sideload-calls");
        ShowCard(call, !appOnScreen);
        // The phone's ringing setting decides the ring: the ringtone, vibrating, or silent.
        if (CallStore.Mode == "silent")
        {
            if (Ringtones.IsPlaying)
                Ringtones.Stop();
        }
        else if (CallStore.Mode == "vibrate")
            Ringtones.Play("vibrate", CallStore.Volume);
        else
            Ringtones.Play(CallStore.Ringtone, CallStore.Volume);
    }

    /// <summary>The call screen is the game's own; ours only opens and follows it.</summary>
    private static void TickCallScreen(Call call)
    {
        // Runs while a call is Talking outside the dialog: first the delayed open, then watching
        // for completion or a close.
        var screen = CallInterface.InstanceExists ? CallInterface.Instance : null;
        if (screen == null)
        {
            // No screen counts as a hang-up, so the call may ring again.
            Core.Log?.Warning($"calls: '{call.Id}' has no call screen to open - it ends unheard.");
            HungUp(call);
            return;
        }
        if (call.StartAt >= 0f)
        {
            if (Time.unscaledTime < call.StartAt)
                return;
            // StartAt is cleared before StartCall, so a throwing StartCall is not retried every
            // Tick; the failure goes to HungUp.
            call.StartAt = -1f;
            try
            {
                var data = DataOf(call);
                // Stage 0 of data that already begins at StartLine, so a call moved over mid-way
                // resumes at its line.
                screen.StartCall(data, data.CallerID, 0);
                call.OpenedAt = Time.unscaledTime;
                Core.Log?.Msg($"calls: '{call.Id}' is on the call screen.");
            }
            catch (Exception ex)
            {
                Core.Log?.Error($"calls: opening the call screen for '{call.Id}' failed: {ex}");
                HungUp(call);
            }
            return;
        }
        // Completion from the screen's listener wins over a close seen in the same Tick.
        if (call.Completed)
        {
            Heard(call);
            return;
        }
        // The call screen closed. A close right after it opened does not count.
        if (!screen.IsOpen && Time.unscaledTime - call.OpenedAt > 0.2f)
            HungUp(call);
    }

    /// <summary>
    /// The small dialog in a vehicle: lines advance with time, and the call ends on its
    /// own after the last line.
    /// </summary>
    private static void TickDrive(Call call)
    {
        var player = Player.Local;
        var inVehicle = player != null && player.IsInVehicle;
        // Only the edge from in-car to out-of-car counts; a forced dialog on foot starts with
        // WasInVehicle false and never triggers it.
        var leftTheCar = call.WasInVehicle && !inVehicle;
        call.WasInVehicle = inVehicle;

        if (leftTheCar)
        {
            // Out of the car: the call screen takes over from the line the dialog stands at.
            DrivePanel.Hide();
            call.Drive = false;
            call.StartLine = Math.Min(call.DriveLine, call.Lines.Length - 1);
            ReleaseData(call);
            // Same 0.35 s delay as an answer on foot before the call screen opens.
            call.StartAt = Time.unscaledTime + 0.35f;
            Core.Log?.Msg($"calls: the player left the car during '{call.Id}' - the call screen takes over at line {call.StartLine + 1}.");
            Changed();
            return;
        }
        DrivePanel.Tick();

        if (Time.time < call.DriveNext)
            return;
        call.DriveLine++;
        if (call.DriveLine >= call.Lines.Length)
        {
            DrivePanel.Hide();
            Heard(call);
            return;
        }
        call.DriveNext = Time.time + LineSeconds(call.Lines[call.DriveLine]);
        DrivePanel.SetLine(call.Lines[call.DriveLine]);
        Changed();
    }

    /// <summary>
    /// 2.2 s plus 0.055 s per character of the tag-free text, kept between 3 and 11 s. At 40
    /// characters that is 4.4 s, at 10 characters 2.75 s raised to 3 s, and at 200 characters 13.2
    /// s cut to 11 s.
    /// </summary>
    private static float LineSeconds(string line)
        => Mathf.Clamp(2.2f + 0.055f * Plain(line).Length, 3f, 11f);

    /// <summary>
    /// Fires the event "heard" but records the outcome "answered", so the lines go into the
    /// history.
    /// </summary>
    private static void Heard(Call call)
    {
        Core.Log?.Msg($"calls: the player heard '{call.Id}' out.");
        Finish(call, "heard", "answered");
    }

    /// <summary>
    /// "hungup" fires first in both branches, before the redial or the finish.
    /// </summary>
    private static void HungUp(Call call)
    {
        DrivePanel.Hide();
        Fire(call, "hungup");
        if (call.RingAgainIfHungUp && !call.Withdrawn)
        {
            // The call stays at the front of the queue in Ringing; TickRinging holds it silent
            // until RetryAt.
            call.State = State.Ringing;
            call.RetryAt = Time.time + RedialDelay;
            // Sent to the call screen again next time round.
            ReleaseData(call);
            Core.Log?.Msg($"calls: '{call.Id}' was closed before its last line - it rings again in {RedialDelay:0}s.");
            Changed();
            return;
        }
        Core.Log?.Msg($"calls: '{call.Id}' was closed before its last line.");
        // No second event after "hungup"; the outcome "answered" keeps the lines in the history.
        Finish(call, null, "answered");
    }

    /// <summary>
    /// Order matters: the call is removed before its event fires. A callback then sees StateOf
    /// return "none", and a Ring with the same id from inside it queues a new call.
    /// </summary>
    private static void Finish(Call call, string evt, string outcome)
    {
        if (call.State == State.Ringing)
            StopRinging();   // the card and the tone go down with a ringing call
        call.State = State.Done;
        // Current moves on to the next queued call from here.
        _calls.Remove(call);
        if (outcome != null)
            Record(call, outcome);
        // Only missed calls raise the badge count and post a notification with the caller's name.
        if (outcome == "missed")
        {
            _missedUnseen++;
            Registry.SetBadge("sideload-calls", _missedUnseen);
            Registry.Notify("sideload-calls", L10n.T("Missed call"), call.Caller);
        }
        if (evt != null)
            Fire(call, evt);
        Changed();
    }

    /// <summary>Adds the call to the history, with the game day and the game time it happened at.</summary>
    private static void Record(Call call, string outcome)
    {
        // Day and time stay 0 when the game clock is missing or throws.
        var day = 0;
        var time = 0;
        try
        {
            if (NetworkSingleton<TimeManager>.InstanceExists)
            {
                day = NetworkSingleton<TimeManager>.Instance.ElapsedDays;
                time = NetworkSingleton<TimeManager>.Instance.CurrentTime;
            }
        }
        catch (Exception ex) { Core.Log?.Warning($"calls: the game clock could not be read for the history: {ex.Message}"); }

        // Only answered calls keep their lines, stored as tag-free text.
        var lines = outcome == "answered"
            ? call.Lines.Select(Plain).ToArray()
            : Array.Empty<string>();
        CallStore.Add(new CallStore.Entry
        {
            CallId = call.Id,
            Caller = call.Caller,
            NpcId = call.NpcId,
            Outcome = outcome,
            Day = day,
            Time = time,
            Lines = lines,
        });
    }

    /// <summary>
    /// Callback exceptions are logged and swallowed, so a failing script cannot stop the call flow.
    /// </summary>
    private static void Fire(Call call, string evt)
    {
        if (call.OnEvent == null)
            return;
        try { call.OnEvent(evt); }
        catch (Exception ex) { Core.Log?.Error($"calls: the {evt} callback of '{call.Id}' ({call.Source}) threw: {ex}"); }
    }

    /// <summary>The calls app is on the screen — the badge goes away.</summary>
    internal static void SeenMissed()
    {
        if (_missedUnseen == 0)
            return;
        _missedUnseen = 0;
        Registry.SetBadge("sideload-calls", 0);
    }

    // ---- the game's own presentation --------------------------------------

    private static bool _cardShown;
    /// <summary>
    /// Raised state from the last ringing Tick, for the raise-edge check in TickRinging.
    /// </summary>
    private static bool _wasRaised;
    /// <summary>
    /// Folder of the save last seen by TrackSave, null when no game is loaded.
    /// </summary>
    private static string _savePath;
    /// <summary>
    /// Missed calls since the calls app was last on screen; shown as the app's badge.
    /// </summary>
    private static int _missedUnseen;

    /// <summary>The game's incoming-call card — the one that also shows on its own calls.</summary>
    private static void ShowCard(Call call, bool visible)
    {
        // `_cardShown` changes only after the game accepted the change, so a failed attempt is
        // tried again on a later Tick.
        if (visible == _cardShown)
            return;
        var notification = CallNotification.InstanceExists ? CallNotification.Instance : null;
        if (notification == null)
        {
            if (visible) Core.Log?.Warning("calls: the game's incoming-call card is missing - the call only rings.");
            return;
        }
        try
        {
            // The card shows the caller's name and picture — both come from the call data.
            notification.SetIsOpen(visible, visible ? DataOf(call).CallerID : null);
            _cardShown = visible;
        }
        catch (Exception ex) { Core.Log?.Error($"calls: the incoming-call card failed for '{call.Id}': {ex.Message}"); }
    }

    /// <summary>Brings it all down: the tone, the card.</summary>
    private static void StopRinging()
    {
        if (Ringtones.IsPlaying)
            Ringtones.Stop();
        if (_cardShown)
            ShowCard(null, false);
        // Keeps the raise-edge check in step while nothing rings, so a ring starting with the
        // phone already out does not open the app.
        _wasRaised = PhoneScreen.IsRaised;
    }

    /// <summary>
    /// The call data the call screen and the incoming-call card run on, built from the
    /// call's own lines — made once and kept until the call is reset.
    /// </summary>
    private static PhoneCallData DataOf(Call call)
    {
        // Cached on the call until ReleaseData drops it.
        if (call.Data != null)
            return call.Data;
        var caller = ScriptableObject.CreateInstance<CallerID>();
        caller.Name = call.Caller;
        caller.ProfilePicture = call.Picture;
        // Kept through the unloading of unused assets.
        caller.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var data = ScriptableObject.CreateInstance<PhoneCallData>();
        data.name = "Sideload.Call." + call.Id;
        data.hideFlags = HideFlags.DontUnloadUnusedAsset;
        data.CallerID = caller;
        // The call screen starts at the call's start line.
        var start = Math.Max(0, Math.Min(call.StartLine, call.Lines.Length - 1));
        var array = new Il2CppReferenceArray<PhoneCallData.Stage>(call.Lines.Length - start);
        for (var i = start; i < call.Lines.Length; i++)
            array[i - start] = new PhoneCallData.Stage { Text = call.Lines[i] };
        data.Stages = array;
        data.onCallCompleted = new UnityEvent();
        // Each data object gets its own event, and the listener marks only this call as completed.
        data.onCallCompleted.AddListener((UnityAction)new Action(() =>
        {
            call.Completed = true;
            Core.Log?.Msg($"calls: the call screen reports '{call.Id}' complete.");
        }));
        call.Data = data;
        return data;
    }

    /// <summary>
    /// Drops the call's data so the next use rebuilds it. The old objects are kept through the
    /// unloading of unused assets, so they are destroyed here, or they would pile up for the
    /// session; the picture is the caller's own and stays.
    /// </summary>
    private static void ReleaseData(Call call)
    {
        if (call.Data == null)
            return;
        Object.Destroy(call.Data.CallerID);
        Object.Destroy(call.Data);
        call.Data = null;
    }

    // ---- resetting with the save ------------------------------------------

    private static void TrackSave()
    {
        // Stays null when no game is loaded or reading the save throws.
        string folder = null;
        try
        {
            if (LoadManager.InstanceExists && LoadManager.Instance.IsGameLoaded)
                folder = LoadManager.Instance.LoadedGameFolderPath;
        }
        catch (Exception ex) { Core.Log?.Warning($"calls: reading the loaded save failed: {ex.Message}"); }

        // Null and empty compare equal and case is ignored, so on most Ticks this returns here.
        if (string.Equals(folder ?? "", _savePath ?? "", StringComparison.OrdinalIgnoreCase))
            return;
        _savePath = folder;

        if (_calls.Count > 0)
        {
            Core.Log?.Msg($"calls: the save changed - {_calls.Count} waiting call(s) are dropped.");
            // Iterates a copy because the "withdrawn" callbacks run during the loop. These calls
            // leave no history entry.
            foreach (var call in _calls.ToArray())
            {
                call.State = State.Done;
                Fire(call, "withdrawn");
            }
            _calls.Clear();
        }
        StopRinging();
        // Forced false so the next ringing call really asks the game to show the card.
        _cardShown = false;
        DrivePanel.Hide();
        SeenMissed();
        _suppliedPictures.Clear();
        // CallStore is pointed at the new save folder, null when no save is loaded.
        CallStore.UseSave(folder);
        Changed();
    }

    // ---- the state, for the calls app ------------------------------------

    /// <summary>
    /// The state sent after every call change: the call ringing (or null), the call
    /// running (or null), the game day, the missed-call count, the call history with
    /// pictures and the lines of answered calls, the ring settings and the ringtones.
    /// </summary>
    internal static string StateJson()
    {
        // Hand-built JSON; strings from calls, history and ringtones go through Json.Str.
        var sb = new StringBuilder("{");
        var call = Current;
        // A call waiting to ring again is not ringing.
        var ringing = call != null && call.State == State.Ringing && call.RetryAt <= Time.time;
        sb.Append("\"ringing\":");
        if (ringing) CallJson(sb, call);
        else sb.Append("null");
        sb.Append(",\"talking\":");
        if (call != null && call.State == State.Talking) CallJson(sb, call);
        else sb.Append("null");
        var day = 0;
        try
        {
            if (NetworkSingleton<TimeManager>.InstanceExists)
                day = NetworkSingleton<TimeManager>.Instance.ElapsedDays;
        }
        catch (Exception ex) { Core.Log?.Warning($"calls: the game day could not be read: {ex.Message}"); }
        // The day stays 0 when the game clock is missing or throws.
        sb.Append(",\"today\":").Append(day);
        sb.Append(",\"missed\":").Append(_missedUnseen);
        sb.Append(",\"history\":[");
        for (var i = 0; i < CallStore.History.Count; i++)
        {
            var entry = CallStore.History[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"caller\":");
            Json.Str(sb, entry.Caller);
            sb.Append(",\"outcome\":");
            Json.Str(sb, entry.Outcome);
            sb.Append(",\"day\":").Append(entry.Day).Append(",\"time\":").Append(entry.Time);
            sb.Append(",\"picture\":");
            // History pictures come only from NPC mugshots; entries without an NPC get "".
            Json.Str(sb, NpcPicture(entry.NpcId));
            sb.Append(",\"lines\":[");
            var lines = entry.Lines ?? Array.Empty<string>();
            for (var j = 0; j < lines.Length; j++)
            {
                if (j > 0) sb.Append(',');
                Json.Str(sb, lines[j]);
            }
            sb.Append("]}");
        }
        sb.Append(']');
        sb.Append(",\"settings\":{\"ringtone\":");
        Json.Str(sb, CallStore.Ringtone);
        // The invariant culture keeps '.' as the decimal point in the JSON.
        sb.Append(",\"volume\":").Append(CallStore.Volume.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(",\"muted\":").Append(CallStore.Muted ? "true" : "false");
        sb.Append(",\"mode\":\"").Append(CallStore.Mode).Append("\"}");
        sb.Append(",\"ringtones\":[");
        for (var i = 0; i < Ringtones.All.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("{\"id\":");
            Json.Str(sb, Ringtones.All[i].Id);
            sb.Append(",\"name\":");
            Json.Str(sb, Ringtones.All[i].Name);
            // A ringtone counts as built in when its Source is "Sideload".
            sb.Append(",\"builtIn\":").Append(Ringtones.All[i].Source == "Sideload" ? "true" : "false");
            sb.Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static void CallJson(StringBuilder sb, Call call)
    {
        sb.Append("{\"id\":");
        Json.Str(sb, call.Id);
        sb.Append(",\"caller\":");
        Json.Str(sb, call.Caller);
        sb.Append(",\"picture\":");
        Json.Str(sb, CallPicture(call));
        // In the small dialog the line shown and how long it stays are sent along;
        // in the call screen the game holds them.
        sb.Append(",\"drive\":").Append(call.Drive ? "true" : "false");
        // DriveLine is clamped because it may be stale when the call is not in the dialog; text
        // and seconds are blank then anyway.
        var shown = Math.Min(call.DriveLine, call.Lines.Length - 1);
        sb.Append(",\"line\":").Append(shown);
        sb.Append(",\"lines\":").Append(call.Lines.Length);
        sb.Append(",\"text\":");
        Json.Str(sb, call.Drive ? Plain(call.Lines[shown]) : "");
        // Seconds left on the dialog's current line, never below 0.
        sb.Append(",\"seconds\":").Append((call.Drive ? Math.Max(0f, call.DriveNext - Time.time) : 0f)
                                                       .ToString("0.##", CultureInfo.InvariantCulture));
        sb.Append('}');
    }

    /// <summary>The caller's picture resource name, or "" when there is none.</summary>
    private static string CallPicture(Call call)
    {
        // Keyed by the NPC id when there is one, otherwise by the call id, so calls from the same
        // NPC share one supplied image.
        if (call.Picture == null)
            return "";
        return Supply("caller/" + (call.NpcId ?? call.Id), call.Picture);
    }

    /// <summary>
    /// The NPC's mugshot for a call from the history, or "" — supplied once and then
    /// only named.
    /// </summary>
    private static string NpcPicture(string npcId)
    {
        if (string.IsNullOrWhiteSpace(npcId))
            return "";
        var name = "caller/" + npcId;
        // Already supplied: only the name is returned, without another NPC lookup.
        if (_suppliedPictures.Contains(name))
            return "s1://" + name;
        Sprite sprite = null;
        try { sprite = NPCManager.GetNPC(npcId)?.MugshotSprite; }
        catch (Exception ex) { Core.Log?.Warning($"calls: the mugshot of '{npcId}' for the history could not be read: {ex.Message}"); }
        return sprite != null ? Supply(name, sprite) : "";
    }

    /// <summary>
    /// Each name's PNG is encoded and supplied once. A null PNG returns "" without marking the
    /// name, so it is tried again next time.
    /// </summary>
    private static string Supply(string name, Sprite sprite)
    {
        if (!_suppliedPictures.Contains(name))
        {
            var png = Portraits.Png(sprite);
            if (png == null)
                return "";
            ImageCache.Supply("sideload-calls", name, png);
            _suppliedPictures.Add(name);
        }
        return "s1://" + name;
    }

    /// <summary>Strips the tags from a call line; input tags become the key in brackets.</summary>
    internal static string Plain(string line)
    {
        // "Press <Input_Jump> to <b>jump</b>" becomes "Press [Jump] to jump". Input tags are
        // rewritten first; otherwise the second pattern would strip them.
        if (string.IsNullOrEmpty(line))
            return "";
        return Regex.Replace(Regex.Replace(line, "<Input_([a-zA-Z0-9]+)>", "[$1]"), "<[^>]*>", "");
    }

    /// <summary>
    /// Sends the full state on every change, not a diff, as the event "calls.changed" for the calls
    /// app.
    /// </summary>
    private static void Changed()
    {
        Bridge.Emit("sideload-calls", "calls.changed", StateJson());
    }
}
