/*
 * xUnit tests that drive the call system through the Game harness and check the rules beneath its
 * public calls. These cover option parsing, line filtering, id matching, caller and picture
 * choice, state after hang-up, ring and line timing, text cleanup, throwing callbacks, card
 * visibility, JSON escaping, saved ring settings and key hints. Most tests ring a call, advance
 * time with Game.Run, then read CallCenter state, the log or Game.Events.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ScriptableObjects;
using Il2CppScheduleOne.UI.Phone;
using Sideload.Calls;
using Sideload.Phone;
using Sideload.Script;
using UnityEngine;
using Xunit;

namespace Sideload.Tests;

/// <summary>The rules and error paths that the calls rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from a fresh Game.Start.
    /// </summary>
    public RuleTests() => Game.Start();

    /// <summary>
    /// Splitting on part gives one more piece than there are matches: "x unknown option y unknown
    /// option" splits into 3 pieces and yields 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void OptionsAreReadByKeyInAnyCaseAndBadPartsChangeNothing()
    {
        // Keys match in any case and "FALSE" parses as a boolean.
        Game.Ring("a", new[] { "Hi" }, options: "RINGFOR=2.5; RingAgainIfHungUp=FALSE");
        Assert.Equal(2.5f, CallCenter.Current.RingFor);
        Assert.False(CallCenter.Current.RingAgainIfHungUp);

        // Ringing "a" again with bad parts must leave the earlier values in place: "soon" does not
        // parse, so RingFor stays 2.5. The log must then hold exactly two "unknown option"
        // messages among the four bad parts.
        Game.Ring("a", new[] { "Hi" }, options: "ringFor=soon; volume=3; no equals;=4");
        Assert.Equal(2.5f, CallCenter.Current.RingFor);
        Assert.False(CallCenter.Current.RingAgainIfHungUp);
        Assert.Equal(2, Count(Game.Log.ToString(), "unknown option"));
    }

    [Fact]
    public void BlankAndNullLinesAreDroppedAndACallLeftWithoutLinesIsRefused()
    {
        // Whitespace-only and null lines are removed, and the remaining lines keep their order.
        Assert.True(Game.Ring("a", new[] { "Hi", " ", null, "Bye" }));
        Assert.Equal(new[] { "Hi", "Bye" }, CallCenter.Current.Lines);
        // With no lines left, Ring returns false and logs a message naming the id and the source
        // "test".
        Assert.False(Game.Ring("b", new[] { " ", null }));
        Assert.Contains("'b' from test has no lines", Game.Log.ToString());
    }

    [Fact]
    public void IdsAreTrimmedAndMatchedInAnyCase()
    {
        // The stored id is trimmed, and a second ring as "MOM" reaches the same entry, which keeps
        // the first spelling.
        Game.Ring(" Mom ", new[] { "Hi" });
        Game.Ring("MOM", new[] { "Hello" });
        Assert.Equal("Mom", CallCenter.Current.Id);
        Assert.Equal("queued", CallCenter.StateOf("mom"));
        CallCenter.Withdraw("mOm", null);
        Assert.Null(CallCenter.Current);
    }

    [Fact]
    public void TheCallerIsTheGivenNameThenTheNpcsThenUnknownAndAScriptsPictureWins()
    {
        var npc = Game.AddNpc("mom", "Maria Lopez");
        // Rings "a", captures the call, then withdraws it so the next ring starts from no current
        // call.
        CallCenter.Call Rung(string caller, string npcId, object picture)
        {
            Game.Ring("a", new[] { "Hi" }, caller, npcId, picture);
            var call = CallCenter.Current;
            CallCenter.Withdraw("a", null);
            return call;
        }

        // A given name, trimmed, wins even when an NPC id is also passed.
        Assert.Equal("Ann", Rung(" Ann ", "mom", null).Caller);
        // With no name, the trimmed NPC id supplies the NPC's name, id and mugshot.
        var fromNpc = Rung(null, " mom ", null);
        Assert.Equal(("Maria Lopez", "mom"), (fromNpc.Caller, fromNpc.NpcId));
        Assert.Same(npc.MugshotSprite, fromNpc.Picture);
        // An empty name and an unknown NPC fall back to "Unknown caller" with no NpcId.
        var unknown = Rung("", "ghost", null);
        Assert.Equal(("Unknown caller", null), (unknown.Caller, unknown.NpcId));

        // Bytes that decode as PNG become the picture, bytes that fail to decode fall back to the
        // mugshot, and an int with no NPC gives no picture.
        var png = npc.MugshotSprite.texture.EncodeToPNG();
        Assert.Equal(4, Rung(null, "mom", png).Picture.texture.width);
        Assert.Same(npc.MugshotSprite, Rung(null, "mom", new byte[] { 1, 2, 3 }).Picture);
        Assert.Null(Rung(null, null, 42).Picture);
    }

    [Fact]
    public void ACallWaitingToRingAgainIsQueuedAndCannotBeAnsweredOrDeclined()
    {
        // After answering and hanging up, the call waits to ring again and counts as queued, not
        // ringing.
        Game.Ringing("a", "Hi", "Bye");
        CallCenter.Answer();
        Game.Run(0.8f);
        CallCenter.HangUp();
        Game.Run(0.1f);
        Assert.Equal("queued", CallCenter.StateOf("a"));
        Assert.Equal("no call is ringing", CallCenter.Answer());
        Assert.Equal("no call is ringing", CallCenter.Decline());
        Assert.Equal(JsonValueKind.Null, Game.State().GetProperty("ringing").ValueKind);
        Assert.Null(Game.Hint());
    }

    [Fact]
    public void ACallRungAgainWhileOnTheCallScreenKeepsItsData()
    {
        // Ringing the same id while its call screen is open keeps the existing PhoneCallData. Two
        // Continue calls step through "One" and "Two", and the call ends with "a heard".
        Game.Ringing("a", "One", "Two");
        CallCenter.Answer();
        Game.Run(0.5f);
        var data = CallInterface.Instance.ActiveCall;
        Game.Ring("a", new[] { "Other" });
        Assert.Same(data, CallCenter.Current.Data);
        CallInterface.Instance.Continue();
        CallInterface.Instance.Continue();
        Game.Run();
        Assert.Equal("a heard", Game.Events.Last());
    }

    [Fact]
    public void TheMissedClockStartsWithTheRingAndWaitsWhileTheCallScreenIsOpen()
    {
        // "second" queues behind "first". After 3 s and a decline, 1 s later it is still ringing,
        // so its 2 s clock began at its own ring.
        Game.Ringing("first", "Hi");
        Game.Ring("second", new[] { "Hi" }, options: "ringFor=2");
        Game.Run(3f);
        CallCenter.Decline();
        Game.Run(1f);
        Assert.Equal("ringing", CallCenter.StateOf("second"));

        // While a foreign call holds the call screen, 2 more seconds pass without a miss and the
        // tone is silent. Closing the screen lets the clock run out.
        var other = ScriptableObject.CreateInstance<PhoneCallData>();
        other.Stages = new Il2CppReferenceArray<PhoneCallData.Stage>(1);
        CallInterface.Instance.StartCall(other, null, 0);
        Game.Run(2f);
        Assert.Equal("ringing", CallCenter.StateOf("second"));
        Assert.False(Game.Tone().isPlaying);
        CallInterface.Instance.Close();
        Game.Run();
        Assert.Equal("second missed", Game.Events.Last());
    }

    [Fact]
    public void ADialogLineStaysAtLeastThreeAndAtMostElevenSeconds()
    {
        Player.Local.IsInVehicle = true;
        // "Hi" is short enough to get the 3 s floor. The 300-character line gets the cap, so just
        // after it starts its seconds lie between 10.8 and 11.0.
        Game.Ringing("a", "Hi", new string('x', 300), "Bye");
        CallCenter.Answer();
        Assert.Equal(3.0, Game.State().GetProperty("talking").GetProperty("seconds").GetDouble());
        Game.Run(2.9f);
        Assert.EndsWith(": Hi", Game.Dialog());
        Game.Run(0.2f);
        Assert.InRange(Game.State().GetProperty("talking").GetProperty("seconds").GetDouble(), 10.8, 11.0);
    }

    [Fact]
    public void PlainTurnsInputTagsIntoKeysAndDropsOtherTags()
    {
        // Input tags become bracketed key names, other tags are dropped, and null gives an empty
        // string.
        Assert.Equal("Press [Jump] to jump", CallCenter.Plain("Press <Input_Jump> to <b>jump</b>"));
        Assert.Equal("red", CallCenter.Plain("<color=#f00>red</color>"));
        Assert.Equal("", CallCenter.Plain(null));
    }

    [Fact]
    public void ACallbackThatThrowsDoesNotStopTheCall()
    {
        // The throw is caught and logged, and the call still rings, so Answer returns null and the
        // state becomes talking.
        Game.Ring("a", new[] { "Hi" }, onEvent: e => throw new InvalidOperationException("boom"));
        Game.Run();
        Assert.Contains("the ringing callback of 'a' (test) threw", Game.Log.ToString());
        Assert.Null(CallCenter.Answer());
        Assert.Equal("talking", CallCenter.StateOf("a"));
    }

    [Fact]
    public void ACallbackThatRingsTheSameIdAgainQueuesANewCall()
    {
        // Re-ringing "a" from the declined callback leaves a new queued call holding the new
        // lines.
        Game.Ring("a", new[] { "Hi" }, onEvent: e =>
        {
            if (e == "declined")
                Game.Ring("a", new[] { "Again" });
        });
        Game.Run();
        CallCenter.Decline();
        Assert.Equal("queued", CallCenter.StateOf("a"));
        Assert.Equal(new[] { "Again" }, CallCenter.Current.Lines);
    }

    [Fact]
    public void TheCardShowsOnlyWhileTheCallsAppIsNotOnScreen()
    {
        // The card hides while the phone is open on the calls app and returns once the phone
        // closes.
        Game.Ringing("a", "Hi");
        Game.Run();
        Assert.True(CallNotification.Instance.IsOpen);
        Registry.SetAppOpen(Game.CallsApp, true);
        Il2CppScheduleOne.UI.Phone.Phone.Instance.SetIsOpen(true);
        Game.Run();
        Assert.False(CallNotification.Instance.IsOpen);
        Il2CppScheduleOne.UI.Phone.Phone.Instance.SetIsOpen(false);
        Game.Run();
        Assert.True(CallNotification.Instance.IsOpen);
    }

    [Fact]
    public void JsonStrEscapesQuotesBackslashesAndControlCharacters()
    {
        var text = "say \"hi\"\\\n\t\u0001";
        var sb = new StringBuilder();
        Json.Str(sb, text);
        Assert.Equal("\"say \\\"hi\\\"\\\\\\n\\t\\u0001\"", sb.ToString());
        Assert.Equal(text, JsonDocument.Parse(sb.ToString()).RootElement.GetString());
        // Null is written as the bare literal null.
        Json.Str(sb.Clear(), null);
        Assert.Equal("null", sb.ToString());
    }

    [Fact]
    public void TheRingFollowsTheSavesRingModeAndVolume()
    {
        var folder = Game.NewFolder();
        // The save folder's SideloadCalls.json sets the ring mode and volume; vibrate picks a clip
        // named after the mode.
        File.WriteAllText(Path.Combine(folder, "SideloadCalls.json"), "{\"mode\":\"vibrate\",\"volume\":0.5}");
        Game.Start(folder);
        Game.Ringing("a", "Hi");
        Game.Run();
        Assert.Equal(("Sideload.Ringtone.vibrate", 0.5f), (Game.Tone().clip.name, Game.Tone().volume));

        folder = Game.NewFolder();
        // Silent mode plays no tone, but the card still shows.
        File.WriteAllText(Path.Combine(folder, "SideloadCalls.json"), "{\"mode\":\"silent\"}");
        Game.Start(folder);
        Game.Ringing("a", "Hi");
        Game.Run();
        Assert.False(Game.Tone().isPlaying);
        Assert.True(CallNotification.Instance.IsOpen);
    }

    [Fact]
    public void AnUnreadableSaveFileStartsAnEmptyHistoryThatIsWrittenAnew()
    {
        var folder = Game.NewFolder();
        // The unreadable file is logged and replaced by an empty history. After a decline, loading
        // another folder and then this one shows exactly one declined entry.
        File.WriteAllText(Path.Combine(folder, "SideloadCalls.json"), "not json");
        Game.Start(folder);
        Assert.Contains("could not be read", Game.Log.ToString());
        Game.Ringing("a", "Hi");
        CallCenter.Decline();

        Game.Load(Game.NewFolder());
        Game.Load(folder);
        Assert.Equal("declined", CallStore.History.Single().Outcome);
    }

    [Fact]
    public void TheKeyHintNamesTheKeysThatAnswerDeclineHangUpAndMoveTheCall()
    {
        // Y and N work while ringing; H and C work while talking. C moves the lines into dialog,
        // and H hangs up back to queued. After 4.1 s the call is ringing again, so N declines it.
        Game.Ringing("a", "Hi", "Bye");
        Game.Run();
        Assert.Equal("[Y] Answer   [N] Decline", Game.Hint());
        Input.Press(KeyCode.Y);
        Game.Run(0.5f);
        Assert.Equal("[H] Hang up   [C] Phone", Game.Hint());
        Assert.Equal("Hi", Game.Screen());
        Input.Press(KeyCode.C);
        Game.Run();
        Assert.EndsWith(": Hi", Game.Dialog());
        Input.Press(KeyCode.H);
        Game.Run();
        Assert.Equal("queued", CallCenter.StateOf("a"));
        Game.Run(4.1f);
        Input.Press(KeyCode.N);
        Game.Run();
        Assert.Equal("a declined", Game.Events.Last());
    }
}
