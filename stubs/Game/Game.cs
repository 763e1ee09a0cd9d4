// Stand-in for the game's own assembly (Assembly-CSharp): its Steam manager, networking utilities
// and modal dialogs, as far as the plugin reads them.
using System.Linq;
using UnityEngine;

/// <summary>
/// Steam counts as initialized once the host has set the player's Steam nickname.
/// </summary>
public class SteamManager : MonoBehaviour
{
    public static string Nickname { get; set; }

    public static bool Initialized => Nickname != null;
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        // Set by the game while it joins a room.
        public static bool EnteringRoom;

        public static string GetUsername() => SteamManager.Nickname ?? "";
    }
}

namespace Zorro.UI.Modal
{
    /// <summary>
    /// A modal is open while a live, enabled Modal component exists.
    /// </summary>
    public class Modal : MonoBehaviour
    {
        public static bool IsOpen => FindObjectsByType<Modal>(FindObjectsSortMode.None).Any(modal => modal.enabled);
    }
}
