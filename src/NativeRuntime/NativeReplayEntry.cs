using System;
using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using PeakPacketReplay.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakPacketReplay.NativeRuntime
{
    /// <summary>
    /// Plays one verified .peaknet recording into PUN: the patched PhotonHandler hands each frame's
    /// dispatch to TryDispatch, which raises every record whose time has come as the Photon event
    /// it holds. From StartFromMenu on, the patched game treats the session as a replay.
    /// </summary>
    public static class NativeReplayEntry
    {
        private static bool requested;
        private static List<ReplayRecord> records = new List<ReplayRecord>();
        private static ReplayTimelineIndex timeline;
        private static ReplayRecord last;
        private static int dispatched;
        private static double startedAt;
        private static string runId = "";

        public static bool HasFailed { get; private set; }
        public static string PlaybackPhase { get; private set; } = "";

        public static bool IsReplayRequested() => requested;

        /// <summary>
        /// A recording that cannot be read fails the replay instead of throwing: the session has
        /// already left Photon, so it stays a replay and shows the failure.
        /// </summary>
        public static void StartFromMenu(string path)
        {
            requested = true;
            HasFailed = false;
            timeline = null;
            last = null;
            dispatched = 0;
            try
            {
                var read = new List<ReplayRecord>();
                using (var reader = new ReplayArchiveReader(File.OpenRead(path)))
                {
                    for (var record = reader.ReadNext(); record != null; record = reader.ReadNext()) read.Add(record);
                    runId = reader.Header.FeatureCode;
                }
                timeline = new ReplayTimelineIndex(read);
                records = read;
                startedAt = Time.realtimeSinceStartupAsDouble;
                PlaybackPhase = "正在回放录像…";
            }
            catch (Exception)
            {
                Fail("录像已损坏或不完整，无法回放。");
            }
        }

        /// <summary>
        /// Each record is counted before it is raised, so a record whose event throws is never
        /// raised again.
        /// </summary>
        public static bool TryDispatch(LoadBalancingClient client)
        {
            if (!requested) return false;
            if (HasFailed || timeline == null) return true;
            try
            {
                int due = timeline.RecordCountThrough(timeline.StartSeconds + Elapsed());
                while (dispatched < due)
                {
                    var record = records[dispatched++];
                    last = record;
                    client.OnEvent(new EventData
                    {
                        Code = record.EventCode,
                        Sender = record.Sender,
                        Parameters = (Dictionary<byte, object>)Protocol.Deserialize(record.Payload)
                    });
                }
                if (dispatched == records.Count) PlaybackPhase = "录像已播放完毕。";
            }
            catch (Exception)
            {
                Fail("回放已停止：录像中的事件无法还原。");
            }
            return true;
        }

        public static double NetworkTime() => (uint)ServerTimestamp() / 1000.0;

        /// <summary>
        /// Before the first record is raised the clock runs from the first record's timestamp.
        /// </summary>
        public static int ServerTimestamp()
        {
            if (timeline == null) return 0;
            var record = last ?? records[0];
            double since = Elapsed() - (record.ElapsedTicks / (double)TimeSpan.TicksPerSecond - timeline.StartSeconds);
            return unchecked(record.ServerTimestamp + (int)(since * 1000));
        }

        public static bool ShouldBlockInstantiate(string prefabName) => requested;

        public static bool ShouldBlockRpc(PhotonView view, string methodName, int target) => requested;

        public static bool TrySetRunIdentity(RunManager manager)
        {
            if (!requested) return false;
            manager.runId = runId;
            return true;
        }

        public static void SetGameTimeScale(float scale) => Time.timeScale = scale;

        public static object NativeSegmentDelay(float seconds)
            => requested ? new WaitForSeconds(seconds) : (object)new WaitForSecondsRealtime(seconds);

        public static string OriginalGameFingerprint() => "";

        public static string PatchedGameFingerprint() => "";

        private static double Elapsed() => Time.realtimeSinceStartupAsDouble - startedAt;

        private static void Fail(string message)
        {
            HasFailed = true;
            PlaybackPhase = message;
        }
    }
}
