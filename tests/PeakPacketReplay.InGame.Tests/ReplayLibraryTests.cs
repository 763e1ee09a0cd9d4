/*
 * Tests two ReplayLibrary operations: Scan finds recordings across folders, and Merge joins online
 * and local entries into rows. Recording writes a header-only .peaknet into memory. Zip wraps
 * those bytes as the capture.peaknet entry of a ZIP. These are the two forms Scan must recognise.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using PeakPacketReplay.Core;
using PeakPacketReplay.InGame;
using Xunit;

namespace PeakPacketReplay.InGame.Tests;

public class ReplayLibraryTests
{
    /// <summary>
    /// Fresh feature codes per run keep the three recordings distinct. A also marks the one
    /// recording that is found in two places.
    /// </summary>
    private static readonly string A = ReplayIdentity.NewFeatureCode(), B = ReplayIdentity.NewFeatureCode(), C = ReplayIdentity.NewFeatureCode();

    private static ReplayHeader Header(string room, string feature, int day) => new ReplayHeader
    {
        RoomCode = room, FeatureCode = feature, GameVersion = "3.1.0", PhotonAppVersion = "1",
        GameAssemblySha256 = new string('a', 64), StartedUtcTicks = new DateTime(2025, 1, day, 0, 0, 0, DateTimeKind.Utc).Ticks,
        RpcNames = new[] { "RPC_A" }
    };

    private static byte[] Recording(string room, string feature)
    {
        using var stream = new MemoryStream();
        using (var writer = new ReplayArchiveWriter(stream, Header(room, feature, 1), true)) writer.Complete();
        return stream.ToArray();
    }

    private static void Zip(string path, byte[] recording)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var entry = zip.CreateEntry("capture.peaknet").Open();
        entry.Write(recording);
    }

    [Fact]
    public void ScanFindsReplayFilesInEveryFolderAndKeepsTheDownloadedCopy()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string downloads = Directory.CreateDirectory(Path.Combine(root, "downloads")).FullName;
            string recordings = Directory.CreateDirectory(Path.Combine(root, "recordings")).FullName;
            string cache = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
            // Recording A sits both loose in downloads and zipped under its PEAK- name in
            // recordings. Scan should still give one ABC123 item, the recordings copy, marked
            // downloaded.
            File.WriteAllBytes(Path.Combine(downloads, "a.peaknet"), Recording("ABC123", A));
            Zip(Path.Combine(recordings, "PEAK-ABC123-" + A + ".zip"), Recording("ABC123", A));
            // An upper-case .ZIP is still scanned. broken.zip is expected to be left out, and so
            // is notes.txt, a valid recording with the wrong extension.
            Zip(Path.Combine(downloads, "b.ZIP"), Recording("BCD234", B));
            File.WriteAllBytes(Path.Combine(cache, "c.peaknet"), Recording("CDE345", C));
            File.WriteAllBytes(Path.Combine(downloads, "broken.zip"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(downloads, "notes.txt"), Recording("CDE345", B));

            // A missing folder and an empty path among the roots must not stop the scan.
            var found = ReplayLibrary.Scan(cache, new[] { downloads, Path.Combine(root, "missing"), "" }, CancellationToken.None, recordings);

            // Sorted by room code, so the check holds whatever order Scan returns.
            Assert.Equal(new[] { ("ABC123", recordings, true), ("BCD234", downloads, false), ("CDE345", cache, false) },
                found.Select(item => (item.RoomCode, Path.GetDirectoryName(item.Path), item.IsDownloaded)).OrderBy(item => item.RoomCode));
            Assert.Throws<OperationCanceledException>(() => ReplayLibrary.Scan(cache, new[] { downloads }, new CancellationToken(true), recordings));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void MergeJoinsOnlineAndLocalByIdentityNewestFirst()
    {
        var local = new[] { new LocalReplayItem("a.zip", Header("ABC123", A, 1), true), new LocalReplayItem("c.zip", Header("CDE345", C, 3), false) };
        var history = new[]
        {
            new OnlineReplayItem("BCD234", B, "Ann", new DateTimeOffset(2025, 1, 2, 0, 0, 0, TimeSpan.Zero), null, 10),
            new OnlineReplayItem("ABC123", A, "Ann", new DateTimeOffset(2025, 1, 4, 0, 0, 0, TimeSpan.Zero), null, 10)
        };

        // Expected order, newest first: ABC123 at 4 January, which is the online entry's date and
        // not its local header's 1 January. Then CDE345, local only, at 3 January, and BCD234,
        // online only, at 2 January.
        var rows = ReplayLibrary.Merge(history, local, true);

        Assert.Equal(new[] { ("ABC123", ReplayLibraryStatus.Downloaded), ("CDE345", ReplayLibraryStatus.LocalOnly), ("BCD234", ReplayLibraryStatus.OnlineOnly) },
            rows.Select(row => (row.RoomCode, row.Status)));
        // The joined row holds the very local item passed in, not a copy.
        Assert.Same(local[0], rows[0].Local);
    }
}
