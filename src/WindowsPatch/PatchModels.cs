/*
 * Plain data records for a patch run: a manifest holds the game root, creation time, merge counts,
 * hook names and a before-and-after hash pair for each patched file, with defaults set on
 * construction.
 */
using System;
using System.Collections.Generic;

namespace PeakPacketReplay.WindowsPatch;

public sealed class PatchManifest
{
    public int Schema { get; set; } = 1;
    public string Kind { get; set; } = "native-pun-sequential-replay-candidate";
    public string OriginalGameRoot { get; set; } = "";
    /// <summary>
    /// Captured when the object is constructed, as a round-trip ("O") UTC timestamp string.
    /// </summary>
    public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public string BridgeBuildInputSha256 { get; set; } = "";
    public int MergedTypes { get; set; }
    public int MergedMethods { get; set; }
    public List<PatchedFile> Files { get; set; } = new();
    public List<string> Hooks { get; set; } = new();
    public bool SeparateRuntimeReplayDllRequired { get; set; }
    public string RuntimeStatus { get; set; } = "NOT_STARTED_OR_VALIDATED_IN_GAME";
}

/// <summary>
/// Pairs a file's hash before patching with the hash of the candidate produced from it.
/// </summary>
public sealed class PatchedFile
{
    public string Name { get; set; } = "";
    public string OriginalSha256 { get; set; } = "";
    public string CandidateSha256 { get; set; } = "";
}
