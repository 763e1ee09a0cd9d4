/*
 * Static sinks for calls routed out of game code. The observers fill shared dictionaries keyed by
 * the object just made. The physics wrapper applies Physics.IgnoreCollision and logs each call.
 * The clock and coroutine classes forward straight to Unity's Time and MonoBehaviour. No method
 * here removes entries, so the maps and the log grow for the life of the process.
 */
using System.Collections;
using System.Collections.Generic;
using Peak;
using UnityEngine;

namespace PeakPacketReplay.NativeRuntime
{
    /// <summary>
    /// Observers the patcher inserts at the game's object factories. Each records which owner made
    /// the object; a network-instantiated root carrying a Character other than the local one
    /// becomes the observed Character.
    /// </summary>
    public static class NativeCheckpointBindings
    {
        /// <summary>
        /// Maps a made object (rope segment, hand joint, breakable helper, SFX source) to its
        /// maker. A second call for the same key replaces the owner, and destroyed Unity objects
        /// stay as keys.
        /// </summary>
        internal static readonly Dictionary<object, object> Owners = new Dictionary<object, object>();
        /// <summary>
        /// A root reported again keeps only its latest prefab name.
        /// </summary>
        internal static readonly Dictionary<GameObject, string> NetworkRoots = new Dictionary<GameObject, string>();
        /// <summary>
        /// Only the newest remote Character is kept; each later one replaces it.
        /// </summary>
        internal static Character Observed;

        public static void ObservePunInstantiation(GameObject root, string prefabName, int objLevelPrefix, int[] viewIDs, bool instantiateEvent)
        {
            if (root == null) return;
            NetworkRoots[root] = prefabName;
            var character = root.GetComponent<Character>();
            // While Character.localCharacter is null, every root carrying a Character passes this
            // test.
            if (character != null && character != Character.localCharacter) Observed = character;
        }

        public static void ObserveRemoteRopeSegment(GameObject segment, Rope owner) => Owners[segment] = owner;

        public static void ObserveItemAttachBegin(CharacterItems items, Item item)
        {
        }

        public static void ObserveItemAttachEnd(CharacterItems items, Item item)
        {
        }

        public static void ObserveItemAttachJoint(FixedJoint joint, CharacterItems items, Item item, int hand) => Owners[joint] = items;

        public static void ObserveBreakableHelper(BreakableHelper helper, Breakable owner) => Owners[helper] = owner;

        public static void ObserveSfxSource(SFX_Player.SFX_Source source, SFX_Player owner) => Owners[source] = owner;

        public static void ObserveGuiAudioDetach(NoParent detached)
        {
        }
    }

    public static class NativeCheckpointPhysics
    {
        internal static readonly List<(Collider, Collider, bool)> Ignored = new List<(Collider, Collider, bool)>();

        public static void IgnoreCollision(Collider first, Collider second, bool ignore)
        {
            Physics.IgnoreCollision(first, second, ignore);
            // The call is logged after Unity applies it, so a call that throws is not recorded.
            // Later calls that re-enable a pair are appended, not merged with the earlier entry.
            Ignored.Add((first, second, ignore));
        }

        public static void IgnoreCollision(Collider first, Collider second)
        {
            Physics.IgnoreCollision(first, second);
            // Recorded as true because this overload of Physics.IgnoreCollision ignores the pair.
            Ignored.Add((first, second, true));
        }

        public static bool IgnoreCollisionHooksVerified() => false;
    }

    public static class NativeCheckpointClock
    {
        /// <summary>
        /// Each returns a UnityEngine.Time property unchanged at call time, the AsDouble forms in
        /// double precision.
        /// </summary>
        public static float GameTime() => Time.time;
        public static double GameTimeAsDouble() => Time.timeAsDouble;
        public static float FixedTime() => Time.fixedTime;
        public static double FixedTimeAsDouble() => Time.fixedTimeAsDouble;
        public static float UnscaledTime() => Time.unscaledTime;
        public static double UnscaledTimeAsDouble() => Time.unscaledTimeAsDouble;
        public static float FixedUnscaledTime() => Time.fixedUnscaledTime;
        public static double FixedUnscaledTimeAsDouble() => Time.fixedUnscaledTimeAsDouble;
        public static float Realtime() => Time.realtimeSinceStartup;
        public static double RealtimeAsDouble() => Time.realtimeSinceStartupAsDouble;
        public static float SceneTime() => Time.timeSinceLevelLoad;
        public static double SceneTimeAsDouble() => Time.timeSinceLevelLoadAsDouble;
    }

    public static class NativeCheckpointCoroutines
    {
        /// <summary>
        /// Each calls the owner's own MonoBehaviour method, so a null owner throws before Unity is
        /// reached.
        /// </summary>
        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine) => owner.StartCoroutine(routine);

        public static void Stop(MonoBehaviour owner, Coroutine routine) => owner.StopCoroutine(routine);

        public static void StopIterator(MonoBehaviour owner, IEnumerator routine) => owner.StopCoroutine(routine);

        public static void StopAll(MonoBehaviour owner) => owner.StopAllCoroutines();
    }
}
