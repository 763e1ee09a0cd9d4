using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using ExitGames.Client.Photon;
using PeakPacketReplay.Core;

namespace PeakPacketReplay.Patch.Tests;

/// <summary>
/// The stand-in game patched once by the patch tool, and each test's own load context over the
/// candidates, so every test starts before any replay.
/// </summary>
public sealed class PatchedGame : IDisposable
{
    public PatchedGame()
    {
        Root = Directory.CreateTempSubdirectory("peak-patch-").FullName;
        Managed = Directory.CreateDirectory(Path.Combine(Root, "Managed")).FullName;
        foreach (var name in new[] { "Assembly-CSharp.dll", "PhotonUnityNetworking.dll", "Photon3Unity3D.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Managed, name));
        Output = Path.Combine(Root, "candidates");
        ExitCode = WindowsPatch.Program.Main(new[] { Managed, Bridge, Output });
    }

    public string Root { get; }
    public string Managed { get; }
    public string Output { get; }
    public int ExitCode { get; }
    public static string Bridge => Path.Combine(AppContext.BaseDirectory, "PeakPacketReplay.NativeRuntime.dll");

    public Game Load() => new Game(Output);

    /// <summary>
    /// Records at the given seconds, each an event whose code is 200 plus its index, sent by actor
    /// index + 1, whose one parameter (245) is its index unless another payload is given; kinds
    /// alternate.
    /// </summary>
    public string Recording(double[] seconds, byte[] payload = null)
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".peaknet");
        using var writer = new ReplayArchiveWriter(File.Create(path), new ReplayHeader
        {
            RoomCode = "ABCDEFGH", FeatureCode = "0123456789ABCDEF0123", GameVersion = "1", PhotonAppVersion = "1",
            GameAssemblySha256 = new string('0', 64), StartedUtcTicks = 1, RpcNames = new[] { "RPC_A" }
        });
        for (var i = 0; i < seconds.Length; i++)
            writer.Append(new ReplayRecord
            {
                Sequence = i + 1, ElapsedTicks = (long)(seconds[i] * TimeSpan.TicksPerSecond), ServerTimestamp = 50000 + i * 100,
                Kind = (byte)(1 + i % 2), EventCode = (byte)(200 + i), Sender = i + 1,
                Payload = payload ?? Protocol.Serialize(new Dictionary<byte, object> { [245] = i })
            });
        writer.Complete();
        return path;
    }

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// The candidates with the engine and the Core beside them, in a load context of their own.
/// </summary>
public sealed class Game : AssemblyLoadContext
{
    private readonly string candidates;

    public Game(string candidates) { this.candidates = candidates; }

    protected override Assembly Load(AssemblyName name)
    {
        foreach (var folder in new[] { candidates, AppContext.BaseDirectory })
        {
            var path = Path.Combine(folder, name.Name + ".dll");
            if (File.Exists(path) && name.Name != "netstandard") return LoadFromAssemblyPath(path);
        }
        return null;
    }

    public Type Type(string assembly, string name) => LoadFromAssemblyName(new AssemblyName(assembly)).GetType(name, true);

    public object Call(string assembly, string type, string method, params object[] arguments)
        => Type(assembly, type).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);

    public object Get(string assembly, string type, string property)
        => Type(assembly, type).GetProperty(property, BindingFlags.Public | BindingFlags.Static)!.GetValue(null);

    public object Invoke(object target, string method, params object[] arguments)
        => target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, arguments);

    /// <summary>
    /// A new object carrying a component of the named type.
    /// </summary>
    public object Component(string assembly, string type)
    {
        var root = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"));
        return root!.GetType().GetMethod("AddComponent", new[] { typeof(Type) })!.Invoke(root, new object[] { Type(assembly, type) });
    }

    public object Entry(string property) => Get("PhotonUnityNetworking", "PeakPacketReplay.NativeRuntime.NativeReplayEntry", property);

    public void Start(string recording) => Call("PhotonUnityNetworking", "PeakPacketReplay.NativeRuntime.NativeReplayEntry", "StartFromMenu", recording);

    public (object LockState, object Visible) Cursor()
        => (Get("UnityEngine", "UnityEngine.Cursor", "lockState").ToString(), Get("UnityEngine", "UnityEngine.Cursor", "visible"));
}
