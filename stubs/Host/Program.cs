// Stand-in for BepInEx's and the Unity engine's part: BepInEx sets its paths under the game root,
// runs the preloader patcher's Finish and adds the plugin as a component with Config and Logger;
// the engine resolves the game's assemblies and runs frames (Update, LateUpdate, OnGUI) while a
// user presses keys, clicks, types and watches. The user's steps come from the command line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using PeakPacketReplay.Loader;
using UnityEngine;

namespace PeakPacketReplay.Host;

public static class HostProgram
{
    private const string Usage = "Usage: PeakPacketReplay.Host [--nickname NAME] <root folder> <game folder> <plugin dll> [step ...]\n" +
        "Steps: key:F8|Escape|Return  click:TEXT  type:CONTROL=TEXT  wait:SECONDS  scene:NAME  show";
    private static readonly string[] GameAssemblies = { "Assembly-CSharp.dll", "PhotonUnityNetworking.dll", "Photon3Unity3D.dll" };
    private const double FrameSeconds = 1.0 / 30, StepTimeout = 20;
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static double nextFrame;

    public static int Main(string[] args)
    {
        var list = args.ToList();
        int option = list.IndexOf("--nickname");
        string nickname = option >= 0 && option + 1 < list.Count ? list[option + 1] : null;
        if (nickname != null) list.RemoveRange(option, 2);
        if (list.Count < 3) { Console.Error.WriteLine(Usage); return 1; }
        string game = Path.GetFullPath(list[1]), plugin = Path.GetFullPath(list[2]);
        Paths.SetRoot(list[0]);
        // Installs the game folder's assemblies into the game's Managed folder, where the loader
        // checks them and the engine loads them from.
        Directory.CreateDirectory(Paths.ManagedPath);
        if (!string.Equals(game.TrimEnd(Path.DirectorySeparatorChar), Paths.ManagedPath, StringComparison.Ordinal))
            foreach (string name in GameAssemblies) File.Copy(Path.Combine(game, name), Path.Combine(Paths.ManagedPath, name), true);
        ReplayLoader.Finish();
        Console.WriteLine("Loader: " + AppDomain.CurrentDomain.GetData(ReplayLoader.StatusKey));
        string[] folders = { Paths.ManagedPath, Path.GetDirectoryName(plugin) };
        AssemblyLoadContext.Default.Resolving += (context, name) => folders.Select(folder => Path.Combine(folder, name.Name + ".dll"))
            .Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();

        // The game's own assemblies are the installed ones, so they are reached by name.
        if (nickname != null) Assembly.Load("Assembly-CSharp").GetType("SteamManager", true).GetProperty("Nickname").SetValue(null, nickname);
        var client = Assembly.Load("PhotonUnityNetworking").GetType("Photon.Pun.PhotonNetwork", true).GetField("NetworkingClient").GetValue(null);
        var received = client.GetType().GetEvent("EventReceived");
        received.AddEventHandler(client, Delegate.CreateDelegate(received.EventHandlerType,
            typeof(HostProgram).GetMethod(nameof(PrintEvent), BindingFlags.NonPublic | BindingFlags.Static)));
        var pluginType = AssemblyLoadContext.Default.LoadFromAssemblyPath(plugin).GetTypes().Single(type => type.IsDefined(typeof(BepInPlugin)));
        // AddComponent sends Awake, as the engine does.
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent(pluginType);
        Frame();
        int code = 0;
        foreach (string step in list.Skip(3))
        {
            if (EngineLoop.QuitRequested) break;
            if (!Step(step)) { Console.Error.WriteLine("Step could not be done: " + step); code = 2; break; }
        }
        UnityEngine.Object.Destroy(manager);
        return code;
    }

    /// <summary>
    /// A click or typing waits, frame by frame, up to StepTimeout seconds for its enabled control to
    /// show, as a user would.
    /// </summary>
    private static bool Step(string step)
    {
        int colon = step.IndexOf(':');
        string verb = colon < 0 ? step : step.Substring(0, colon), value = colon < 0 ? "" : step.Substring(colon + 1);
        switch (verb)
        {
            case "key":
                if (!Enum.TryParse(value, true, out KeyCode key)) return false;
                EngineLoop.PressKey(key);
                Frame();
                return true;
            case "click":
                return Until(() => EngineLoop.Click(value));
            case "type":
                int split = value.IndexOf('=');
                return split > 0 && Until(() => EngineLoop.TypeInto(value.Substring(0, split), value.Substring(split + 1)));
            case "wait":
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) return false;
                for (double end = clock.Elapsed.TotalSeconds + seconds; clock.Elapsed.TotalSeconds < end && !EngineLoop.QuitRequested;) Frame();
                return true;
            case "scene":
                EngineLoop.SwitchScene(value);
                Frame();
                return true;
            case "show":
                Console.WriteLine("[screen]");
                foreach (var control in EngineLoop.Shown) Console.WriteLine("  " + control);
                return true;
            default:
                return false;
        }
    }

    private static bool Until(Func<bool> queued)
    {
        for (double end = clock.Elapsed.TotalSeconds + StepTimeout; !queued(); Frame())
            if (clock.Elapsed.TotalSeconds >= end || EngineLoop.QuitRequested) return false;
        Frame();
        return true;
    }

    /// <summary>
    /// Runs one frame and then waits for the next one's turn, so frames come at a steady rate.
    /// </summary>
    private static void Frame()
    {
        EngineLoop.Frame();
        nextFrame = Math.Max(nextFrame + FrameSeconds, clock.Elapsed.TotalSeconds);
        double wait = nextFrame - clock.Elapsed.TotalSeconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
    }

    // Bound to the client's EventReceived; the event data type lives in the game's Photon build.
    private static void PrintEvent(object photonEvent)
    {
        dynamic data = photonEvent;
        IEnumerable<KeyValuePair<byte, object>> parameters = data.Parameters;
        Console.WriteLine("Event " + data.Code + " from " + data.Sender + ": " + string.Join(", ", parameters.Select(pair => pair.Key + "=" + Format(pair.Value))));
    }

    private static string Format(object value) => value switch
    {
        null => "null",
        byte[] bytes => Convert.ToHexString(bytes),
        System.Collections.IEnumerable items and not string => "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };
}
