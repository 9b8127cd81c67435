/*
 * Xunit tests that drive the mod through the Game helpers the way a player or script would. Each
 * test rings calls with Game.Ring, moves the clock with Game.Run, presses answer, decline, hang-up
 * or view toggles on CallCenter, and then checks the call's state, the events the callback got,
 * the saved history, the app badge and what the overlays or the game's call screen show. Game.Run
 * always runs at least one frame of 1/30 s, so a bare Run() is enough to let the mod react to a
 * change.
 */
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Sideload.Calls;
using Sideload.Paint;
using Sideload.Phone;
using UnityEngine;
using Xunit;

namespace Sideload.Tests;

/// <summary>One test for each thing a player or a script does with calls.</summary>
public class JobTests
{
    /// <summary>
    /// Xunit builds a new instance for every test, so each test starts with fresh game parts, a new
    /// empty save folder, and cleared Events and States.
    /// </summary>
    public JobTests() => Game.Start();

    /// <summary>
    /// Fully qualified because the Sideload.Phone namespace is also in scope. Raising the phone is
    /// what lets the calls app open and its badge clear.
    /// </summary>
    private static void RaisePhone(bool raised) => Il2CppScheduleOne.UI.Phone.Phone.Instance.SetIsOpen(raised);

    [Fact]
    public void TheLoaderStartsTheModAndEveryFrameTicksIt()
    {
        // Ring only queues the call. It turns ringing only after a frame has run the mod's update.
        Assert.NotNull(Core.Log);
        Game.Ring("a", new[] { "Hi" });
        Assert.Equal("queued", CallCenter.StateOf("a"));
        Game.Run();
        Assert.Equal("ringing", CallCenter.StateOf("a"));
    }

    [Fact]
    public void RingQueuesACallAndASecondRingUpdatesIt()
    {
        // "A" names the same call as "a", so the second ring replaces the first call's caller and
        // lines rather than adding a call.
        Assert.True(Game.Ring("a", new[] { "Hi" }, caller: "Ann"));
        Assert.True(Game.Ring("A", new[] { "Hello", "again" }, caller: "Bea"));
        Game.Run();
        Assert.Equal("ringing", CallCenter.StateOf("a"));
        Assert.Equal("Bea", CallCenter.Current.Caller);
        Assert.Equal(new[] { "Hello", "again" }, CallCenter.Current.Lines);
        // A blank id or an empty line list is refused, and nothing is queued.
        Assert.False(Game.Ring(" ", new[] { "Hi" }));
        Assert.False(Game.Ring("b", new string[0]));
        Assert.Equal("none", CallCenter.StateOf("b"));
    }

    [Fact]
    public void ARingingCallRingsShowsItsCardOpensTheAppAndIsMissedAfterItsTime()
    {
        // ringFor=5 sets how long the call rings. After Run(5f) plus the earlier frames, it has
        // ended as missed.
        Game.Ring("a", new[] { "Hi" }, caller: "Ann", options: "ringFor=5");
        Game.Run(0.5f);
        Assert.True(Game.Tone().isPlaying);
        Assert.Equal("Sideload.Ringtone.classic", Game.Tone().clip.name);
        Assert.Equal("Ann", CallNotification.Instance.Caller.Name);
        RaisePhone(true);
        Game.Run();
        Assert.Equal(Game.CallsApp, Registry.OpenApp);
        RaisePhone(false);

        Game.Run(5f);
        Assert.Equal("none", CallCenter.StateOf("a"));
        Assert.Equal("missed", CallStore.History.Single().Outcome);
        Assert.Equal(1, Registry.Badge(Game.CallsApp));
        Assert.Equal("sideload-calls: Missed call - Ann", Registry.Notifications.Last());
        Assert.False(Game.Tone().isPlaying);
        Assert.False(CallNotification.Instance.IsOpen);
    }

    [Fact]
    public void AnAnswerOnFootOpensTheCallScreenAndItsLinesEndTheCallAsHeard()
    {
        // Answer returns null when it succeeds. The call screen opens only after a short delay,
        // between about 0.3 and 0.4 s.
        Game.Ringing("a", "Hi <b>there</b>", "Bye");
        Assert.Null(CallCenter.Answer());
        Game.Run(0.3f);
        Assert.Null(Game.Screen());
        Game.Run(0.1f);
        // The screen shows the line with its markup, while the history entry stores it stripped,
        // as "Hi there".
        Assert.Equal("Hi <b>there</b>", Game.Screen());
        CallInterface.Instance.Continue();
        Assert.Equal("Bye", Game.Screen());
        CallInterface.Instance.Continue();
        Game.Run();
        Assert.Equal(new[] { "a ringing", "a answered", "a heard" }, Game.Events);
        var entry = CallStore.History.Single();
        Assert.Equal("answered", entry.Outcome);
        Assert.Equal(new[] { "Hi there", "Bye" }, entry.Lines);
    }

    [Fact]
    public void AnAnswerInAVehiclePlaysInTheDialogUntilThePlayerGetsOut()
    {
        Player.Local.IsInVehicle = true;
        Game.Ring("a", new[] { "<i>One</i>", "Two", "Three" }, caller: "Ann");
        Game.Run();
        // In a vehicle the answer goes to the small dialog instead. It shows markup-free lines and
        // moves to the next one after about three seconds.
        Assert.Null(CallCenter.Answer());
        Assert.Equal("Ann: One", Game.Dialog());
        Game.Run(3.1f);
        Assert.Equal("Ann: Two", Game.Dialog());

        // Getting out moves the call to the game's screen at the line it had reached, here "Two".
        Player.Local.IsInVehicle = false;
        Game.Run(0.5f);
        Assert.Null(Game.Dialog());
        Assert.Equal("Two", Game.Screen());
    }

    [Fact]
    public void ThePhoneKeyMovesACallBetweenScreenAndDialogAndInACarBetweenLeftAndMiddle()
    {
        Game.Ringing("a", "One", "Two", "Three");
        CallCenter.Answer();
        Game.Run(0.5f);
        CallInterface.Instance.Continue();
        // Toggling closes the screen and shows the same line in the dialog. Toggling back needs a
        // frame before the screen reopens.
        CallCenter.ToggleView();
        Assert.Null(Game.Screen());
        Assert.EndsWith(": Two", Game.Dialog());
        CallCenter.ToggleView();
        Game.Run();
        Assert.Null(Game.Dialog());
        Assert.Equal("Two", Game.Screen());

        // Starting a fresh game partway through, so the vehicle case begins from a clean state.
        Game.Start();
        Player.Local.IsInVehicle = true;
        Game.Ringing("b", "One");
        CallCenter.Answer();
        // In a car, toggling centers the drive panel and then moves it back. The call stays
        // talking throughout.
        CallCenter.ToggleView();
        Assert.True(DrivePanel.IsCentered);
        CallCenter.ToggleView();
        Assert.False(DrivePanel.IsCentered);
        Assert.Equal("talking", CallCenter.StateOf("b"));
    }

    [Fact]
    public void ADeclinedCallEndsForGood()
    {
        Game.Ringing("a", "Hi");
        Assert.Null(CallCenter.Decline());
        Game.Run(5f);
        Assert.Equal("none", CallCenter.StateOf("a"));
        Assert.Equal(new[] { "a ringing", "a declined" }, Game.Events);
        Assert.Equal("declined", CallStore.History.Single().Outcome);
    }

    [Fact]
    public void AHungUpCallRingsAgainFourSecondsLaterUnlessToldNotTo()
    {
        Game.Ringing("a", "Hi", "Bye");
        CallCenter.Answer();
        Game.Run(0.8f);
        // A hang-up sends the call back to the queue without a history entry. It rings again
        // between about 4.1 and 4.4 s later.
        Assert.Null(CallCenter.HangUp());
        Game.Run();
        Assert.Equal("queued", CallCenter.StateOf("a"));
        Game.Run(3.8f);
        Assert.Equal("queued", CallCenter.StateOf("a"));
        Game.Run(0.3f);
        Assert.Equal("ringing", CallCenter.StateOf("a"));
        Assert.Equal(new[] { "a ringing", "a answered", "a hungup", "a ringing" }, Game.Events);
        Assert.Empty(CallStore.History);

        Game.Ring("b", new[] { "Hi", "Bye" }, options: "ringAgainIfHungUp=false");
        // The requeued call "a" is withdrawn, so "b" is the call that rings next.
        CallCenter.Withdraw("a", null);
        Game.Run();
        CallCenter.Answer();
        Game.Run(0.8f);
        CallCenter.HangUp();
        // With ringAgainIfHungUp=false, the hung-up call ends and is stored as answered.
        Game.Run(5f);
        Assert.Equal("none", CallCenter.StateOf("b"));
        Assert.Equal("answered", CallStore.History.Single().Outcome);
    }

    [Fact]
    public void AWithdrawnCallEndsUnheardOrIfHeardPlaysOnWithoutRingingAgain()
    {
        Game.Ringing("a", "Hi");
        // The id matches regardless of case. A withdrawn call that was never heard leaves no
        // history entry.
        CallCenter.Withdraw("A", "plans changed");
        Assert.Equal("none", CallCenter.StateOf("a"));
        Assert.Equal("a withdrawn", Game.Events.Last());
        Assert.Empty(CallStore.History);

        Game.Ringing("b", "Hi", "Bye");
        CallCenter.Answer();
        Game.Run(0.5f);
        // A call already being talked through is not cut off by Withdraw. It ends at hang-up and
        // does not ring again.
        CallCenter.Withdraw("b", null);
        Assert.Equal("talking", CallCenter.StateOf("b"));
        CallCenter.HangUp();
        Game.Run(5f);
        Assert.Equal("none", CallCenter.StateOf("b"));
        Assert.Equal("b hungup", Game.Events.Last());
    }

    [Fact]
    public void EveryChangeSendsTheWholeStateToTheCallsApp()
    {
        var npc = Game.AddNpc("mom", "Maria Lopez");
        TimeManager.Instance.ElapsedDays = 7;
        Game.Ring("a", new[] { "Hi" }, npc: "mom");
        Game.Run();
        // The prefix is the event name plus space that Game's Bridge listener puts in front of
        // each JSON state.
        var ringing = JsonDocument.Parse(Game.States.Last().Substring("calls.changed ".Length)).RootElement;
        Assert.Equal(2, Game.States.Count);
        Assert.Equal("Maria Lopez", ringing.GetProperty("ringing").GetProperty("caller").GetString());
        Assert.Equal(7, ringing.GetProperty("today").GetInt32());
        Assert.Equal("ring", ringing.GetProperty("settings").GetProperty("mode").GetString());
        Assert.Contains(ringing.GetProperty("ringtones").EnumerateArray(), t => t.GetProperty("id").GetString() == "vibrate");

        CallCenter.Decline();
        var state = Game.State();
        Assert.Equal(JsonValueKind.Null, state.GetProperty("ringing").ValueKind);
        var picture = state.GetProperty("history")[0].GetProperty("picture").GetString();
        Assert.Equal("s1://caller/mom", picture);
        var texture = new Texture2D(1, 1);
        Assert.True(texture.LoadImage(ImageCache.Resolve(Game.CallsApp, picture)));
        Assert.Equal((4, 2), (texture.width, texture.height));
        Assert.Equal(npc.FullName, state.GetProperty("history")[0].GetProperty("caller").GetString());
    }

    [Fact]
    public void EachSaveKeepsItsOwnHistoryAndASaveChangeDropsWaitingCalls()
    {
        var first = Game.NewFolder();
        Game.Load(first);
        Game.Ringing("a", "Hi");
        CallCenter.Decline();
        // ringFor=1 with 1.5 s of frames makes "b" missed in the first save.
        Game.Ring("b", new[] { "Hi" }, options: "ringFor=1");
        Game.Run(1.5f);
        Game.Ring("c", new[] { "Hi" });

        // Loading another save withdraws the still-queued "c". The new save starts with empty
        // history and no badge.
        Game.Load(Game.NewFolder());
        Assert.Equal("c withdrawn", Game.Events.Last());
        Assert.Equal("none", CallCenter.StateOf("c"));
        Assert.Empty(CallStore.History);
        Assert.Equal(0, Registry.Badge(Game.CallsApp));

        // Reloading the first folder brings back its own history, in the order the calls ended.
        Game.Load(first);
        Assert.Equal(new[] { "declined", "missed" }, CallStore.History.Select(e => e.Outcome));
    }

    [Fact]
    public void TheMissedBadgeClearsWhileTheCallsAppIsOnScreen()
    {
        Game.Ring("a", new[] { "Hi" }, options: "ringFor=1");
        Game.Run(1.5f);
        Assert.Equal(1, Registry.Badge(Game.CallsApp));
        // An open app alone does not clear the badge. The phone must also be raised, and the
        // missed count in the state drops with it.
        Registry.SetAppOpen(Game.CallsApp, true);
        Game.Run();
        Assert.Equal(1, Registry.Badge(Game.CallsApp));
        RaisePhone(true);
        Game.Run();
        Assert.Equal(0, Registry.Badge(Game.CallsApp));
        Assert.Equal(0, Game.State().GetProperty("missed").GetInt32());
    }
}
