// Stand-in for the Unity engine's runtime services: Time, Input, Screen, Cursor, Application and
// Debug.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Return, Escape, KeypadEnter, F8 }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        /// <summary>
        /// True during the one frame in which the host pressed the key.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && EngineLoop.FrameKey == key;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        /// <summary>
        /// Asks the host to stop running frames; see EngineLoop.QuitRequested.
        /// </summary>
        public static void Quit() { EngineLoop.QuitRequested = true; }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); }
    }
}
