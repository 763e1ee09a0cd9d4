/*
 * Tests a patch tool and the game it produces, using the shared PatchedGame fixture. The fixture
 * runs the tool once, keeps its exit code and the Root, Managed, Output and Bridge paths, and uses
 * Load to give a game whose types and components are reached by name through reflection and
 * dynamic. The first two tests check what the tool writes and when it refuses to run. The other
 * two load a game, start a recording with Start, and then pump engine frames to watch which bodies
 * run and which events arrive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using PeakPacketReplay.WindowsPatch;
using Xunit;

namespace PeakPacketReplay.Patch.Tests;

public class PatchJobTests : IClassFixture<PatchedGame>
{
    /// <summary>
    /// Assembly and type names given to the Game helpers Type, Call and Get; Entry names the
    /// injected replay entry, whose TryDispatch the tests call directly.
    /// </summary>
    private const string Pun = "PhotonUnityNetworking", Network = "Photon.Pun.PhotonNetwork", Game = "Assembly-CSharp",
        Entry = "PeakPacketReplay.NativeRuntime.NativeReplayEntry";
    private readonly PatchedGame patched;

    public PatchJobTests(PatchedGame patched) { this.patched = patched; }

    [Fact]
    public void PatchToolWritesTheCandidatesTheManifestLists()
    {
        Assert.Equal(0, patched.ExitCode);
        var manifest = JsonSerializer.Deserialize<PatchManifest>(File.ReadAllText(Path.Combine(patched.Output, "manifest.json")));
        // Select keeps the manifest order, so the three assemblies must be listed exactly in this
        // order.
        Assert.Equal(new[] { "Assembly-CSharp.dll", "PhotonUnityNetworking.dll", "Photon3Unity3D.dll" }, manifest.Files.Select(f => f.Name));
        foreach (var file in manifest.Files)
        {
            // Each candidate hash must match the written file and each original hash must match
            // the untouched Managed copy; requiring them to differ proves that every listed file
            // was actually rewritten.
            Assert.Equal(PatchBuilder.Hash(Path.Combine(patched.Output, file.Name)), file.CandidateSha256);
            Assert.Equal(PatchBuilder.Hash(Path.Combine(patched.Managed, file.Name)), file.OriginalSha256);
            Assert.NotEqual(file.OriginalSha256, file.CandidateSha256);
        }
        Assert.Equal(PatchBuilder.Hash(PatchedGame.Bridge), manifest.BridgeBuildInputSha256);
        Assert.Contains(manifest.Hooks, hook => hook.StartsWith("Native Unity time getter sites", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("output inside the game")]
    [InlineData("game already patched")]
    [InlineData("no bridge")]
    public void PatchToolRefuses(string fault)
    {
        // Each fault changes exactly one argument: the output folder placed under the game's
        // Managed folder, the game pointed at an already patched output, or the bridge replaced by
        // the Core library.
        var output = Path.Combine(fault == "output inside the game" ? patched.Managed : patched.Root, "refused");
        var game = fault == "game already patched" ? patched.Output : patched.Managed;
        var bridge = fault == "no bridge" ? Path.Combine(AppContext.BaseDirectory, "PeakPacketReplay.Core.dll") : PatchedGame.Bridge;
        Assert.NotEqual(0, Program.Main(new[] { game, bridge, output }));
        // A refused run must leave no output folder behind, not even an empty one.
        Assert.False(Directory.Exists(output));
    }

    [Fact]
    public void PatchedGameRunsItsOwnBodiesUntilAReplayStartsThenReplaysTheRecordingInTime()
    {
        var game = patched.Load();
        dynamic client = game.Type(Pun, Network).GetField("NetworkingClient")!.GetValue(null);
        dynamic menu = game.Component(Game, "MenuWindow");
        var map = game.Component(Game, "MapHandler");
        dynamic run = game.Component(Game, "RunManager");
        // Sets the static localPlayer to a Player component before any call to
        // PlayerHandler.GetAllPlayers.
        game.Type(Game, "Player").GetField("localPlayer")!.SetValue(null, game.Component(Game, "Player"));
        game.Component(Game, "Player");
        // Steps GoToSegmentRoutine(1) twice and returns the type name of the value it yields,
        // which shows whether the segment wait uses real time or scaled time.
        string SegmentDelay()
        {
            var reveal = (IEnumerator)game.Invoke(map, "GoToSegmentRoutine", 1);
            reveal.MoveNext();
            reveal.MoveNext();
            return reveal.Current.GetType().Name;
        }

        // Before a replay the game's own bodies run: the room makes this client master, live
        // events are sent, the menu frees the cursor, two players are listed and runId stays
        // empty.
        Assert.True((bool)game.Call(Pun, Network, "CreateRoom", "ROOM"));
        Assert.True((bool)game.Get(Pun, Network, "IsMasterClient"));
        Assert.True((bool)game.Call(Pun, Network, "RaiseEvent", (byte)1, "live"));
        menu.Open();
        Assert.Equal(("None", true), game.Cursor());
        Assert.Equal("WaitForSecondsRealtime", SegmentDelay());
        Assert.Equal(2, ((dynamic)game.Call(Game, "PlayerHandler", "GetAllPlayers")).Count);
        run.GetRunId();
        Assert.Equal("", run.runId);
        // Nothing has been started yet, so TryDispatch reports false.
        Assert.False((bool)game.Call(Pun, Entry, "TryDispatch", (object)client));

        // Starts a recording of three records at 1.0, 1.0 and 1.5; the two records that share a
        // time should arrive in the same frame.
        game.Start(patched.Recording(new[] { 1.0, 1.0, 1.5 }));
        // Once replaying, master status and live sending are refused, Disconnect keeps the client
        // in the room, the wait switches to scaled WaitForSeconds, one player is listed, and runId
        // takes a recorded value.
        Assert.False((bool)game.Get(Pun, Network, "IsMasterClient"));
        Assert.False((bool)game.Call(Pun, Network, "RaiseEvent", (byte)1, "live"));
        game.Call(Pun, Network, "Disconnect");
        Assert.True(client.InRoom);
        Assert.Equal("WaitForSeconds", SegmentDelay());
        Assert.Equal(1, ((dynamic)game.Call(Game, "PlayerHandler", "GetAllPlayers")).Count);
        run.GetRunId();
        Assert.Equal("0123456789ABCDEF0123", run.runId);
        // During a replay, closing the menu locks and hides the cursor; after ReleaseForTimeline
        // the cursor goes back to its free state.
        menu.Close();
        Assert.Equal(("Locked", false), game.Cursor());
        game.Call(Pun, "PeakPacketReplay.NativeRuntime.NativeReplayObserver", "ReleaseForTimeline");
        menu.Open();
        menu.Close();
        Assert.Equal(("None", true), game.Cursor());

        // Subscribes before the first frame so that no dispatched event is missed.
        var events = Received(game, (object)client);
        // Creates the PhotonHandler component, which the frames drive.
        game.Component(Pun, "Photon.Pun.PhotonHandler");
        game.Call("UnityEngine", "UnityEngine.EngineLoop", "Frame");
        // The first frame delivers only the two records due together.
        Assert.Equal(new[] { 200, 201 }, events.Select(e => (int)e.Code));
        // Pumps frames every 20 ms until the third record arrives, with a 5 s deadline so that a
        // stalled replay fails instead of hanging.
        for (var deadline = DateTime.UtcNow.AddSeconds(5); events.Count < 3 && DateTime.UtcNow < deadline; Thread.Sleep(20))
            game.Call("UnityEngine", "UnityEngine.EngineLoop", "Frame");
        // Codes 200 to 202, senders 1 to 3 and the value under parameter 245 (0 to 2) follow the
        // order of the records.
        Assert.Equal(new[] { (200, 1, 0), (201, 2, 1), (202, 3, 2) }, events.Select(e => ((int)e.Code, (int)e.Sender, (int)e.Parameters[(byte)245])));
        // A finished replay reports no failure and shows its completion phase message.
        Assert.Equal((false, "录像已播放完毕。"), ((bool)game.Entry("HasFailed"), (string)game.Entry("PlaybackPhase")));
        Assert.InRange((int)game.Get(Pun, Network, "ServerTimestamp"), 50200, 55200);
    }

    [Theory]
    [InlineData("archive", "录像已损坏或不完整，无法回放。")]
    [InlineData("payload", "回放已停止：录像中的事件无法还原。")]
    public void BrokenRecordingFailsTheReplayWithItsMessage(string broken, string message)
    {
        var game = patched.Load();
        // "payload" stores one 0xFF byte as the event payload; "archive" instead flips the middle
        // byte of a valid recording file.
        var recording = patched.Recording(new[] { 0.0 }, broken == "payload" ? new byte[] { 0xFF } : null);
        if (broken == "archive")
        {
            var bytes = File.ReadAllBytes(recording);
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(recording, bytes);
        }
        game.Start(recording);
        var client = game.Type(Pun, Network).GetField("NetworkingClient")!.GetValue(null);
        var events = Received(game, client);
        // TryDispatch still returns true when it handles the failure, but no event reaches the
        // client and the failure message becomes the phase.
        Assert.True((bool)game.Call(Pun, Entry, "TryDispatch", client));
        Assert.Equal((true, message), ((bool)game.Entry("HasFailed"), (string)game.Entry("PlaybackPhase")));
        Assert.Empty(events);
    }

    /// <summary>
    /// Binds List.Add as the handler of the client's EventReceived event, so every raised event is
    /// appended. The list is returned live, so events raised after this call still appear in it.
    /// </summary>
    private static List<dynamic> Received(Game game, object client)
    {
        var events = new List<dynamic>();
        var received = client.GetType().GetEvent("EventReceived")!;
        received.AddEventHandler(client, Delegate.CreateDelegate(received.EventHandlerType!, events, typeof(List<dynamic>).GetMethod("Add")!));
        return events;
    }
}
