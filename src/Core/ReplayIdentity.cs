/*
 * Validates and normalizes room codes and feature codes, creates new random feature codes, and
 * maps a room code's first letter to a server region.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PeakPacketReplay.Core;

public static class ReplayIdentity
{
    /// <summary>
    /// Indexed by the room code's first letter minus 'A', so the 16 entries cover the allowed
    /// letters A through P; for example, 'C' gives index 2, "ussc".
    /// </summary>
    private static readonly string[] Regions = { "us", "usw", "ussc", "eu", "au", "za", "asia", "cae", "in", "jp", "sa", "kr", "tr", "ru", "rue", "hk" };

    public static string NormalizeRoomCode(string value)
    {
        string candidate = (value ?? "").Trim().ToUpperInvariant();
        if (!IsRetainedRoomCode(candidate)) throw new ArgumentException("房间号必须为有效的八位联机码或旧六位录像房间号。", nameof(value));
        return candidate;
    }

    /// <summary>
    /// Accepts either a current eight-character join code or a six-character code whose first
    /// letter is A to P and whose other characters are A to Z or 0 to 9.
    /// </summary>
    public static bool IsRetainedRoomCode(string value)
        => IsCurrentJoinRoomCode(value)
        || value != null && value.Length == 6 && value[0] >= 'A' && value[0] <= 'P'
            && value.All(ch => ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9');

    public static bool IsCurrentJoinRoomCode(string value)
    {
        if (value is not { Length: 8 }
            || value[0] < 'A' || value[0] > 'P')
            return false;

        for (int i = 1; i < value.Length; i++)
        {
            char ch = value[i];
            // The second character must be a letter; later ones may be letters or digits 2 through
            // 9, so 0 and 1 are excluded.
            bool valid = i == 1
                ? ch >= 'A' && ch <= 'Z'
                : ch >= 'A' && ch <= 'Z' || ch >= '2' && ch <= '9';
            if (!valid) return false;
        }
        return true;
    }

    public static string NormalizeJoinRoomCode(string value)
    {
        string candidate = (value ?? "").Trim().ToUpperInvariant();
        if (!IsCurrentJoinRoomCode(candidate))
            throw new ArgumentException("加入游戏需要 PEAK 3.1 的八位联机码。", nameof(value));
        return candidate;
    }

    /// <summary>
    /// Normalizing first makes lower-case or padded input map to the same region, and an invalid
    /// code throws instead of indexing out of range.
    /// </summary>
    public static string RegionForRoom(string roomCode) => Regions[NormalizeRoomCode(roomCode)[0] - 'A'];

    public static string NewFeatureCode()
    {
        // Ten random bytes, each written as two upper-case hex digits, give the 20 characters
        // IsFeatureCode requires.
        byte[] bytes = new byte[10];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        var text = new StringBuilder(20);
        foreach (byte value in bytes) text.Append(value.ToString("X2"));
        return text.ToString();
    }

    public static bool IsFeatureCode(string value)
        => value is { Length: 20 } && value.All(ch => ch is >= '0' and <= '9' or >= 'A' and <= 'F');

    public static string NormalizeFeatureCode(string value)
    {
        string candidate = (value ?? "").Trim().ToUpperInvariant();
        if (!IsFeatureCode(candidate)) throw new ArgumentException("特征码必须为 20 位十六进制字符。", nameof(value));
        return candidate;
    }
}
