using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Microsoft.AspNetCore.Builder;
using PeakPacketReplay.Core;
using PeakPacketReplay.ReplayService;
using Xunit;

namespace PeakPacketReplay.Host.Tests;

/// <summary>
/// The stand-in game patched once, and the replay service serving one recording of Alice's and one
/// of Bob's.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// Every test folder lives inside this one, so deleting it in DisposeAsync removes all of them.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "ppr-host-" + Guid.NewGuid().ToString("N"));
    private WebApplication service;

    public string Patched => Path.Combine(Folder, "patched");
    /// <summary>
    /// Read after StartAsync, since with port 0 only then does the address hold the port the system
    /// chose.
    /// </summary>
    public string Origin => service.Urls.Single();

    public async Task InitializeAsync()
    {
        // Main returns 0 on success. Built fills in the build configuration, so with Debug the
        // first argument becomes the repository's stubs/Game/bin/Debug/netstandard2.1.
        Assert.Equal(0, WindowsPatch.Program.Main(new[] { HostTests.Built("stubs/Game/bin/{0}/netstandard2.1"),
            HostTests.Built("src/NativeRuntime/bin/{0}/netstandard2.1/PeakPacketReplay.NativeRuntime.dll"), Patched }));
        string served = Path.Combine(Folder, "served");
        HostTests.Recording(served, "ABCDEFGH", "Alice");
        HostTests.Recording(served, "BCDEFGHJ", "Bob");
        service = ReplayServiceApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--recordings", served });
        await service.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await service.StopAsync();
        await service.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}

public sealed class HostTests : IClassFixture<HostFixture>
{
    private static readonly string Repository = FindRepository();
    /// <summary>
    /// This is the folder two levels above the test binary. For .../bin/Debug/net10.0/ the trailing
    /// separator is trimmed, GetDirectoryName gives .../bin/Debug and GetFileName gives Debug.
    /// </summary>
    private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
    private readonly HostFixture fixture;
    private readonly string root, home;

    public HostTests(HostFixture fixture)
    {
        this.fixture = fixture;
        // xUnit builds a new instance per test, so each test gets fresh game and home folders and
        // sees no other test's downloads or config.
        string folder = Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N"));
        root = Path.Combine(folder, "game");
        home = Path.Combine(folder, "home");
        Directory.CreateDirectory(home);
        // As the README says: the plugin's config points ServiceOrigin at the service.
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "cn.elterix.peak.packetreplay.native.cfg"), "[Replay]\nServiceOrigin = " + fixture.Origin + "\n");
    }

    private string Downloads => Path.Combine(home, "Downloads");

    private static string FindRepository()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "PeakPacketReplay.sln"))) folder = folder.Parent;
        return folder.FullName;
    }

    public static string Built(string path) => Path.Combine(Repository, string.Format(path, Configuration));

    /// <summary>
    /// A replay ZIP of two events; a broken one carries payloads that are no Photon value.
    /// </summary>
    public static string Recording(string folder, string room, string host, bool broken = false)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, room + ".zip");
        var header = new ReplayHeader
        {
            StartedUtcTicks = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc).Ticks, RoomCode = room,
            FeatureCode = ReplayIdentity.NewFeatureCode(), GameVersion = "3.1.0", GameAssemblySha256 = new string('a', 64),
            PhotonAppVersion = "1", RpcNames = new[] { "RPC" }
        };
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var writer = new ReplayArchiveWriter(zip.CreateEntry("capture.peaknet").Open(), header))
            {
                // Traced through the loop: event 1 has sequence 1, timestamp 1000 and sender 2,
                // with key 245 set to the array. Event 2 comes 200 ms later with timestamp 1200,
                // sender 3 and the string. The Play test expects these printed as 245=[hello, 7]
                // and 245=bye.
                object[] contents = { new object[] { "hello", 7 }, "bye" };
                for (int i = 0; i < contents.Length; i++)
                    writer.Append(new ReplayRecord
                    {
                        Sequence = i + 1, ElapsedTicks = i * TimeSpan.TicksPerMillisecond * 200, ServerTimestamp = 1000 + i * 200,
                        Kind = (byte)(i + 1), EventCode = (byte)(i + 1), Sender = i + 2,
                        Payload = broken ? new byte[] { 1, 2, 3 } : Protocol.Serialize(new Dictionary<byte, object> { [245] = contents[i] })
                    });
                // The capture entry is completed and closed before metadata.json is created,
                // because a ZipArchive in Create mode lets only one entry be open for writing at a
                // time.
                writer.Complete();
            }
            // The JSON is built by concatenation, so the host names passed in must carry no quotes
            // or backslashes.
            using (var metadata = new StreamWriter(zip.CreateEntry("metadata.json").Open())) metadata.Write("{\"hostName\":\"" + host + "\"}");
        }
        return path;
    }

    /// <summary>
    /// Runs the host (on the patched game unless another is given) with HOME in the test's folder
    /// and returns what it printed: element 0 is what came before the first "show", then one
    /// element per screen shown.
    /// </summary>
    private string[] Run(string game, string nickname, params string[] steps)
    {
        // Uses the dotnet executable named by DOTNET_HOST_PATH when it is set, and otherwise
        // dotnet from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        var arguments = new List<string> { Built("stubs/Host/bin/{0}/net10.0/PeakPacketReplay.Host.dll") };
        if (nickname != null) arguments.AddRange(new[] { "--nickname", nickname });
        // The host takes the optional nickname first, then the game root, the game folder and the
        // built plugin, followed by the steps in order.
        arguments.AddRange(new[] { root, game ?? fixture.Patched, Built("src/InGame/bin/{0}/netstandard2.1/PeakPacketReplay.dll") });
        arguments.AddRange(steps);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        // HOME points at the test's own folder and XDG_CONFIG_HOME is removed, so folders the host
        // resolves from the user's home, such as Downloads, fall under it.
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(start);
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe can fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + error.Result);
        // For the output "a[screen]\nb[screen]\nc" this gives "a", "b" and "c", so index 1 is the
        // first screen shown.
        return output.Split("[screen]\n");
    }

    /// <summary>
    /// Also when the patched PUN is installed beside a game file it was not stamped for.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UnpatchedGameOpensToTheNotReadyNotice(bool patchedPun)
    {
        string game = Built("stubs/Game/bin/{0}/netstandard2.1");
        if (patchedPun)
        {
            // The mixed folder pairs the patched Photon libraries with the unpatched game
            // assembly.
            string mixed = Path.Combine(root, "mixed");
            Directory.CreateDirectory(mixed);
            foreach (string name in new[] { "PhotonUnityNetworking.dll", "Photon3Unity3D.dll" }) File.Copy(Path.Combine(fixture.Patched, name), Path.Combine(mixed, name));
            File.Copy(Path.Combine(game, "Assembly-CSharp.dll"), Path.Combine(mixed, "Assembly-CSharp.dll"));
            game = mixed;
        }
        var shown = Run(game, "Alice", "key:F8", "show");
        Assert.Contains("Label: 回放组件未就绪", shown[1]);
        Assert.DoesNotContain("Button: 查找", shown[1]);
    }

    [Fact]
    public void F8SearchesTheNicknameAtTheServiceAndEscCloses()
    {
        // shown[1] is the panel after F8 and wait:5, and shown[2] is the panel after typing into
        // it. shown[3] comes after Escape, when only the library button with its F8 hint is left.
        var shown = Run(null, "Alice", "key:F8", "wait:5", "show", "type:PeakReplayHostName=", "show", "key:Escape", "show");
        Assert.Contains("当前玩家  ·  Alice", shown[1]);
        Assert.Contains("ABCDEFGH", shown[1]);
        Assert.Contains("Label: 仅在线", shown[1]);
        Assert.DoesNotContain("BCDEFGHJ", shown[1]);
        Assert.Contains("Button (disabled): 查找", shown[2]);
        Assert.Equal("Button: 录像库  [F8]", shown[3].Trim());
    }

    [Fact]
    public void DownloadStoresTheZipAndTheRowShowsDownloaded()
    {
        var shown = Run(null, "Alice", "key:F8", "click:下载", "wait:5", "show");
        // The download lands in the plugin's Recordings folder under the game root, named
        // PEAK-room-feature.zip.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "BepInEx", "PeakPacketReplay", "Recordings"), "PEAK-ABCDEFGH-*.zip"));
        Assert.Contains("Label: 已下载", shown[1]);
        Assert.Contains("Label: 录像已下载，可离线播放。", shown[1]);
    }

    [Fact]
    public void DownloadsFolderIsListedAndBrowsingShowsOnlyReplaysAndFolders()
    {
        Recording(Downloads, "CDEFGHJK", "Carol");
        Recording(Path.Combine(Downloads, "inner"), "FGHJKLMN", "Carol");
        File.WriteAllText(Path.Combine(Downloads, "notes.txt"), "not a replay");
        // No nickname is passed here. Browsing then lists folders and replay ZIPs but not
        // notes.txt, and opening inner shows only FGHJKLMN.
        var shown = Run(null, null, "key:F8", "wait:3", "show", "click:浏览文件", "show", "click:目录    inner", "show");
        Assert.Contains("CDEFGHJK", shown[1]);
        Assert.Contains("Label: 本地文件", shown[1]);
        Assert.Contains("Button: 目录    inner", shown[2]);
        Assert.Contains("Button: 录像    CDEFGHJK.zip", shown[2]);
        Assert.DoesNotContain("notes.txt", shown[2]);
        Assert.Contains("Button: 录像    FGHJKLMN.zip", shown[3]);
        Assert.DoesNotContain("CDEFGHJK", shown[3]);
    }

    /// <summary>
    /// After Play the panel closes and the recorded events arrive in order; a recording whose
    /// events cannot be read stops with the runtime's message.
    /// </summary>
    [Theory]
    [InlineData(false, "Event 1 from 2: 245=[hello, 7]\nEvent 2 from 3: 245=bye\n")]
    [InlineData(true, "  Label: 回放已停止：录像中的事件无法还原。\n  Button: 退出游戏\n")]
    public void PlayLeavesPhotonAndRaisesTheRecordedEvents(bool broken, string expected)
    {
        Recording(Downloads, "DEFGHJKL", "Dave", broken);
        var shown = Run(null, null, "key:F8", "click:播放", "wait:3", "show");
        // The host prints events before any screen is shown, so they end shown[0], and with the
        // panel closed the screen shown after them is empty. A broken recording instead leaves the
        // stop notice on that screen.
        Assert.EndsWith(expected, broken ? shown[1] : shown[0]);
        if (!broken) Assert.Equal("", shown[1]);
    }
}
