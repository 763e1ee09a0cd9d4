// Stand-in for the game's world (Assembly-CSharp): the map and its segments, fog, day and night,
// special-day zones, the HUD, ropes, breakables, the sound pool and detached objects.
using System.Collections;
using System.Collections.Generic;
using Peak;
using UnityEngine;

public class MapHandler : MonoBehaviour
{
    public bool hasSpawnedInitialSpawners;
    public int currentSegment;
    public int playersInRun;

    /// <summary>
    /// Sets the world up once, then counts the players still in the run.
    /// </summary>
    private void Update()
    {
        if (!hasSpawnedInitialSpawners) hasSpawnedInitialSpawners = true;
        int others = 0;
        List<Player> players = PlayerHandler.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i] != Player.localPlayer) others++;
        }
        playersInRun = others + (Character.localCharacter != null ? 1 : 0);
    }

    public void GoToSegment(int segment) { StartCoroutine(GoToSegmentRoutine(segment)); }

    /// <summary>
    /// The next segment is revealed a second after the fog has caught up.
    /// </summary>
    private IEnumerator GoToSegmentRoutine(int segment)
    {
        yield return OrbFogHandler.WaitForFogCatchUp();
        yield return new WaitForSecondsRealtime(1f);
        DayNightManager.BlendProfiles(segment);
        currentSegment = segment;
    }
}

public static class OrbFogHandler
{
    public static IEnumerator WaitForFogCatchUp()
    {
        yield return null;
    }
}

public static class DayNightManager
{
    internal static int profile;
    internal static double blendStarted;

    public static void BlendProfiles(int segment)
    {
        profile = segment;
        blendStarted = Time.timeAsDouble;
    }
}

/// <summary>
/// Feeds the local character's position to the fog shader and afflicts a character outside it.
/// </summary>
public class FogSphere : MonoBehaviour
{
    public float size = 100f;
    public Vector3 shaderPosition;

    public void SetSharderVars()
    {
        if (Character.localCharacter == null) return;
        shaderPosition = Character.localCharacter.transform.position;
        if (shaderPosition.y > size) Character.localCharacter.refs.afflictions.AddStatus("Cold", 0.01f);
    }
}

public class SpecialDayManager : MonoBehaviour
{
    internal float checkedAt;

    private void Update() { checkedAt = Time.time; }
}

public class SpecialDayZone : MonoBehaviour
{
    internal float enteredAt;

    private void Update() { enteredAt = Time.time; }
}

public class GUIManager : MonoBehaviour
{
    internal Item shownItem;

    public void UpdateItems()
    {
        shownItem = Character.localCharacter != null ? Character.localCharacter.refs.items.currentItem : null;
    }
}

public class AudioLevels : MonoBehaviour
{
    internal int sliders;

    public void UpdateSliders() { sliders = PlayerHandler.GetAllPlayers().Count; }
}

public struct RopeSyncData
{
    public Vector3[] segmentPositions;
}

/// <summary>
/// A remote rope grows a segment for each synced position and moves each segment to it.
/// </summary>
public class Rope : MonoBehaviour
{
    public GameObject remoteSegmentPrefab;
    private readonly List<GameObject> remoteSegments = new List<GameObject>();

    public void SetSyncData(RopeSyncData data)
    {
        while (remoteSegments.Count < data.segmentPositions.Length)
            remoteSegments.Add(Object.Instantiate<GameObject>(remoteSegmentPrefab, data.segmentPositions[remoteSegments.Count], Quaternion.identity, transform));
        for (int i = 0; i < data.segmentPositions.Length; i++) remoteSegments[i].transform.position = data.segmentPositions[i];
    }
}

public class Breakable : MonoBehaviour
{
    private void Start() { gameObject.AddComponent<BreakableHelper>().breakable = this; }
}

namespace Peak
{
    public class BreakableHelper : MonoBehaviour
    {
        public Breakable breakable;
    }
}

public class SFX_Player : MonoBehaviour
{
    public GameObject sourcePrefab;
    private readonly List<SFX_Source> sources = new List<SFX_Source>();

    public SFX_Source CreateNewSource()
    {
        var source = new SFX_Source { gameObject = Object.Instantiate<GameObject>(sourcePrefab) };
        sources.Add(source);
        return source;
    }

    public class SFX_Source
    {
        public GameObject gameObject;
    }
}

public class NoParent : MonoBehaviour
{
    private void Start() { transform.parent = null; }
}
