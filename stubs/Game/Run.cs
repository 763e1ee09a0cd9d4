// Stand-in for the game's run flow (Assembly-CSharp): the run manager and its id, the airport
// kiosk that loads the island, menus, scene loading, run settings, collision ignores, saves,
// achievements and the Steam lobby and rich presence it writes to.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    private const string RunIdKey = "RunId";
    public string runId = "";
    public bool runStarted;

    public void GetRunId() { runId = SteamLobbyHandler.GetLobbyData(RunIdKey); }

    public void SetRunIdForLobby()
    {
        runId = System.Guid.NewGuid().ToString("N");
        SteamLobbyHandler.SetLobbyData(RunIdKey, runId);
    }

    public void StartRun()
    {
        runStarted = true;
        Time.timeScale = 1f;
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] runSettings)
    {
        MenuWindow.CloseAllWindows();
        GameHandler.AddStatus<SceneSwitchingStatus>(new SceneSwitchingStatus());
        Ascents.currentAscent = ascent;
        GameUtils.ApplySerializedRunSettings(runSettings);
        LoadingScreenHandler.Load(sceneName);
    }
}

/// <summary>
/// An open window pauses the game and frees the pointer; closing the last one resumes the game
/// and locks the pointer again.
/// </summary>
public class MenuWindow : MonoBehaviour
{
    private static readonly List<MenuWindow> open = new List<MenuWindow>();

    public void Open()
    {
        open.Add(this);
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void Close()
    {
        if (!open.Remove(this) || open.Count > 0) return;
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    public static void CloseAllWindows()
    {
        while (open.Count > 0) open[open.Count - 1].Close();
    }
}

public class GameStatus
{
}

public class SceneSwitchingStatus : GameStatus
{
}

public static class GameHandler
{
    private static readonly List<GameStatus> statuses = new List<GameStatus>();

    /// <summary>
    /// Replaces any status of the same kind.
    /// </summary>
    public static void AddStatus<T>(GameStatus status) where T : GameStatus
    {
        statuses.RemoveAll(existing => existing is T);
        statuses.Add(status);
    }
}

public static class Ascents
{
    public static int currentAscent { get; set; }
}

/// <summary>
/// The game stands still while the next scene loads.
/// </summary>
public static class LoadingScreenHandler
{
    public static void Load(string sceneName)
    {
        Time.timeScale = 0f;
        Cursor.visible = false;
        SceneManager.LoadScene(sceneName);
        Time.timeScale = 1f;
    }
}

/// <summary>
/// Collisions are ignored for a while; UpdateCollisionIgnores restores the pairs whose time is up.
/// </summary>
public static class GameUtils
{
    private static readonly List<(Collider, Collider, double)> ignored = new List<(Collider, Collider, double)>();
    internal static byte[] runSettings = new byte[0];

    public static void ApplySerializedRunSettings(byte[] settings) { runSettings = (byte[])settings.Clone(); }

    public static void UpdateCollisionIgnores()
    {
        for (int i = ignored.Count - 1; i >= 0; i--)
        {
            if (ignored[i].Item3 > Time.timeAsDouble) continue;
            Physics.IgnoreCollision(ignored[i].Item1, ignored[i].Item2, false);
            ignored.RemoveAt(i);
        }
    }

    public static void IgnoreCollisions(Character character, Item item, float duration)
    {
        Collider body = character.gameObject.GetComponent<Collider>(), held = item.gameObject.GetComponent<Collider>();
        if (body == null || held == null) return;
        Physics.IgnoreCollision(body, held);
        ignored.Add((body, held, Time.timeAsDouble + duration));
    }

    public static void IgnoreCollisions(Collider[] first, Collider[] second, float duration)
    {
        for (int i = 0; i < first.Length; i++)
        {
            for (int j = 0; j < second.Length; j++)
            {
                Physics.IgnoreCollision(first[i], second[j]);
                ignored.Add((first[i], second[j], Time.timeAsDouble + duration));
            }
        }
    }
}

public static class AchievementManager
{
    private static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
    private static readonly HashSet<string> achievements = new HashSet<string>();

    public static void SetSteamStatInternal(string stat, int value) { stats[stat] = value; }

    public static void IncrementSteamStat(string stat, int amount)
    {
        stats.TryGetValue(stat, out int value);
        SetSteamStatInternal(stat, value + amount);
    }

    public static void ThrowAchievement(string achievement) { achievements.Add(achievement); }
}

public static class SteamRichPresence
{
    internal static string state = "";

    public static void SetState(string value) { state = value; }
}

public static class SteamLobbyHandler
{
    private static readonly Dictionary<string, string> lobbyData = new Dictionary<string, string>();

    public static void SetLobbyData(string key, string value) { lobbyData[key] = value; }

    internal static string GetLobbyData(string key) => lobbyData.TryGetValue(key, out var value) ? value : "";
}

namespace Peak
{
    public static class Quicksave
    {
        internal static bool hasSave;

        public static void SaveNow() { hasSave = true; }

        public static void DestroySaveData() { hasSave = false; }

        public static void FinalizeRunSetup() { SaveNow(); }
    }
}

namespace Peak.Network
{
    public static class SteamLobbyAPI
    {
        /// <summary>
        /// Lobby data can be written only once Steam is up.
        /// </summary>
        public static bool TrySetLobbyData(string key, string value)
        {
            if (!SteamManager.Initialized) return false;
            SteamLobbyHandler.SetLobbyData(key, value);
            return true;
        }
    }
}
