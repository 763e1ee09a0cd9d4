using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeakPacketReplay.NativeRuntime
{
    /// <summary>
    /// During replay the local Character is a hidden avatar; the game's views follow the observed
    /// recorded Character instead, once one is known.
    /// </summary>
    public static class NativeReplayResourceContext
    {
        public static Character ResourceCharacter(Character local) => NativeCheckpointWorld.FogCharacter(local);
    }

    public static class NativeCheckpointWorld
    {
        public static Character FogCharacter(Character local)
            => NativeReplayEntry.IsReplayRequested() && NativeCheckpointBindings.Observed != null
                ? NativeCheckpointBindings.Observed
                : local;
    }

    public static class NativeReplayAvatar
    {
        public static bool IsEnabled() => NativeReplayEntry.IsReplayRequested();

        public static bool ShouldSuppressBehaviour(MonoBehaviour behaviour) => IsEnabled() && Hidden(behaviour);

        public static List<Character> FilterCharacters(List<Character> characters)
            => IsEnabled() && characters != null ? characters.Where(c => !Hidden(c)).ToList() : characters;

        public static List<Player> FilterPlayers(List<Player> players)
            => IsEnabled() && players != null ? players.Where(p => !Hidden(p)).ToList() : players;

        /// <summary>
        /// The hidden avatar is the local Player and every behaviour on the local Character's
        /// object.
        /// </summary>
        private static bool Hidden(MonoBehaviour behaviour)
            => behaviour != null && (behaviour == Player.localPlayer ||
                Character.localCharacter != null && behaviour.gameObject == Character.localCharacter.gameObject);
    }

    /// <summary>
    /// The game's cursor writes pass through until the timeline takes the pointer; from then on
    /// the pointer stays free.
    /// </summary>
    public static class NativeReplayObserver
    {
        private static bool released;

        public static void SetGameCursorLock(CursorLockMode mode)
        {
            if (!released) Cursor.lockState = mode;
        }

        public static void SetGameCursorVisible(bool visible)
        {
            if (!released) Cursor.visible = visible;
        }

        public static void ReleaseForTimeline()
        {
            released = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static bool ShouldHoldObservedEnvironment()
            => NativeReplayEntry.IsReplayRequested() && NativeCheckpointBindings.Observed == null;
    }
}
