using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using PeakPacketReplay.Core;

namespace PeakPacketReplay.InGame
{
    internal enum ReplayLibraryStatus
    {
        OnlineOnly,
        LocalOnly,
        Downloaded
    }

    internal static class ReplayLibrary
    {
        /// <summary>
        /// The recordings folder when none is configured, beside the other BepInEx folders.
        /// </summary>
        public static string DefaultDirectory => Path.Combine(Paths.BepInExRootPath, "PeakPacketReplay", "Recordings");

        /// <summary>
        /// Reads the replay files directly in each folder; a missing or empty folder, and any file
        /// that cannot be read, is skipped. The recordings folder is read first, so its copy of a
        /// recording is the one kept and counts as downloaded.
        /// </summary>
        public static IReadOnlyList<LocalReplayItem> Scan(string cache, string[] directories,
            CancellationToken cancellation, string recordings)
        {
            var result = new List<LocalReplayItem>();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folderList = new[] { recordings }.Concat(directories).Concat(new[] { cache }).ToArray();
            for (int index = 0; index < folderList.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var directory = folderList[index];
                string[] files;
                try
                {
                    if (string.IsNullOrWhiteSpace(directory)) { continue; }
                    var folder = Path.GetFullPath(directory);
                    if (!folders.Add(folder) || !Directory.Exists(folder)) { continue; }
                    files = Directory.EnumerateFiles(folder).Where(file =>
                        Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                        || Path.GetExtension(file).Equals(".peaknet", StringComparison.OrdinalIgnoreCase)).ToArray();
                }
                catch (Exception error) when (IsLocalFileError(error))
                {
                    continue;
                }
                bool downloaded = index == 0;
                foreach (var file in files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ReplayHeader header;
                    try { header = ReplayInput.InspectFile(file, false, cancellation); }
                    catch (Exception error) when (IsLocalFileError(error)) { continue; }
                    if (identities.Add(header.RoomCode + "." + header.FeatureCode))
                    {
                        result.Add(new LocalReplayItem(file, header, downloaded));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Online rows exist only for a search; each takes its local copy when one has the same
        /// room and feature code. Local recordings with no online row follow as local rows, and all
        /// rows are ordered newest first.
        /// </summary>
        public static IReadOnlyList<ReplayLibraryItem> Merge(IReadOnlyList<OnlineReplayItem> history,
            IReadOnlyList<LocalReplayItem> local, bool searched)
        {
            var copies = new Dictionary<string, LocalReplayItem>(StringComparer.Ordinal);
            foreach (var item in local)
            {
                var key = item.RoomCode + "." + item.FeatureCode;
                if (!copies.ContainsKey(key)) { copies.Add(key, item); }
            }
            var rows = new List<ReplayLibraryItem>();
            foreach (var item in searched ? history : Array.Empty<OnlineReplayItem>())
            {
                var key = item.RoomCode + "." + item.FeatureCode;
                copies.TryGetValue(key, out var copy);
                copies.Remove(key);
                rows.Add(new ReplayLibraryItem(item, copy));
            }
            rows.AddRange(copies.Values.Select(item => new ReplayLibraryItem(null, item)));
            return rows.OrderByDescending(row => row.StartedUtc).ToList().AsReadOnly();
        }

        /// <summary>
        /// The errors reading a local replay file raises: I/O, invalid data, access and path.
        /// Anything else is a fault and is not caught.
        /// </summary>
        public static bool IsLocalFileError(Exception error)
            => error is IOException || error is InvalidDataException || error is UnauthorizedAccessException
                || error is ArgumentException || error is NotSupportedException;
    }
}
