/*
 * Indexes a recorded packet list by time and by context boundaries, so that a replay can seek to a
 * target time and rebuild from a saved checkpoint. ReplayTimelineIndex turns seconds into tick
 * values and record-prefix lengths. ReplayRebuildIndex hashes the records and turns listed event
 * codes and caller markers into ordered boundaries, whose epoch counters come from replaying those
 * markers. Checkpoint observations are checked against complete timestamp prefixes and are judged
 * again against the current boundaries on every query, so a later boundary can change which points
 * are eligible. Seeking picks the latest eligible checkpoint in the current epoch, and export
 * greedily fits points into a count and byte budget.
 */
using System;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace PeakPacketReplay.Core
{
    /// <summary>
    /// Holds the record times in order and maps a playback time in seconds to a tick value and to
    /// the number of records at or before it.
    /// </summary>
    public sealed class ReplayTimelineIndex
    {
        private readonly long[] ticks;
        public ReplayTimelineIndex(IReadOnlyList<ReplayRecord> records)
        {
            if (records == null) throw new ArgumentNullException(nameof(records));
            if (records.Count == 0) throw new ArgumentException("A recording time index cannot be empty.", nameof(records));
            ticks = new long[records.Count];
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                // Equal times are allowed, so several records may share one timestamp; only a null
                // record, a negative value or a decrease is rejected.
                if (record == null || record.ElapsedTicks < 0 || (i > 0 && record.ElapsedTicks < ticks[i - 1]))
                    throw new ArgumentException("Recording times must be nonnegative and ordered.", nameof(records));
                ticks[i] = record.ElapsedTicks;
            }
        }
        public int Count => ticks.Length;
        public long StartTicks => ticks[0];
        public long EndTicks => ticks[ticks.Length - 1];
        public double StartSeconds => StartTicks / (double)TimeSpan.TicksPerSecond;
        public double EndSeconds => EndTicks / (double)TimeSpan.TicksPerSecond;
        /// <summary>
        /// Returns false only for NaN or infinity; any finite request is pinned into the recorded
        /// range, so 0 seconds on a recording starting at 2 s gives 2.
        /// </summary>
        public bool TryClampSeconds(double requested, out double clamped)
        {
            clamped = 0;
            if (double.IsNaN(requested) || double.IsInfinity(requested)) return false;
            clamped = Math.Max(StartSeconds, Math.Min(EndSeconds, requested));
            return true;
        }
        /// <summary>
        /// Binary-searches for the largest tick value whose seconds do not exceed the clamped
        /// request, so the result always lies within [StartTicks, EndTicks]; for example 1.5 s
        /// inside the range gives 15,000,000 ticks.
        /// </summary>
        public long TicksAt(double seconds)
        {
            if (!TryClampSeconds(seconds, out var value)) throw new ArgumentOutOfRangeException(nameof(seconds), "Playback time must be finite.");
            if (value >= EndSeconds) return EndTicks;
            if (value <= StartSeconds) return StartTicks;
            long low = StartTicks, high = EndTicks;
            while (low < high)
            {
                // The midpoint rounds up so that setting low = middle always moves; with low 10
                // and high 11 the middle is 11, whereas rounding down would repeat 10 forever.
                long span = high - low, middle = low + span / 2 + span % 2;
                if (middle / (double)TimeSpan.TicksPerSecond <= value) low = middle; else high = middle - 1;
            }
            return low;
        }
        /// <summary>
        /// Upper-bound search returning how many records have ticks at or before the target. For
        /// ticks [0, 0, 5, 9] and a target of 5 the answer is 3, so every record sharing the target
        /// timestamp is counted and the result is always a complete prefix.
        /// </summary>
        public int RecordCountThrough(double seconds)
        {
            long target = TicksAt(seconds);
            int low = 0, high = ticks.Length;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (ticks[mid] <= target) low = mid + 1; else high = mid;
            }
            return low;
        }
    }

    public enum ReplayBoundaryKind { Scene, Segment, Topology, Ownership, ActorLifecycle, Unknown, VerifiedContext }
    /// <summary>
    /// Counts of scene, segment and topology changes seen up to a point; two prefixes with equal
    /// epochs have no boundary between them, because RebuildBoundaries raises topology for every
    /// marker.
    /// </summary>
    public readonly struct ReplayEpoch : IEquatable<ReplayEpoch>
    {
        public int Scene { get; }
        public int Segment { get; }
        public int Topology { get; }
        public ReplayEpoch(int scene, int segment, int topology)
        {
            // All three must be nonnegative; the exception names scene whichever one failed.
            if (scene < 0 || segment < 0 || topology < 0) throw new ArgumentOutOfRangeException(nameof(scene));
            Scene = scene; Segment = segment; Topology = topology;
        }
        public bool Equals(ReplayEpoch other) => Scene == other.Scene && Segment == other.Segment && Topology == other.Topology;
        public override bool Equals(object obj) => obj is ReplayEpoch other && Equals(other);
        public override int GetHashCode() => ((Scene * 397) ^ Segment) * 397 ^ Topology;
    }
    public sealed class ReplayBoundaryMarker
    {
        /// <summary>
        /// Length of the record prefix the boundary follows, 0 meaning before the first record;
        /// ReplayRebuildIndex requires it not to split records sharing a timestamp.
        /// </summary>
        public int ThroughRecordCount { get; }
        public ReplayBoundaryKind Kind { get; }
        public string Reason { get; }
        public string SceneName { get; }
        public int? Segment { get; }
        public ReplayBoundaryMarker(int throughRecordCount, ReplayBoundaryKind kind, string reason, string sceneName = null, int? segment = null)
        {
            ThroughRecordCount = throughRecordCount; Kind = kind; Reason = reason; SceneName = sceneName; Segment = segment;
        }
    }
    public sealed class ReplayRebuildContext
    {
        public ReplayEpoch Epoch { get; }
        public string SceneName { get; }
        public int? Segment { get; }
        /// <summary>
        /// Set by RebuildBoundaries only when no Unknown marker has occurred since the last
        /// VerifiedContext and both a scene name and a segment are known.
        /// </summary>
        public bool Known { get; }
        internal ReplayRebuildContext(ReplayEpoch epoch, string scene, int? segment, bool known) { Epoch = epoch; SceneName = scene; Segment = segment; Known = known; }
    }
    public sealed class ReplayRebuildBoundary
    {
        public int ThroughRecordCount { get; }
        /// <summary>
        /// Sequence of the last record in the prefix, or 0 for an empty prefix; ElapsedTicks uses
        /// the last record's time, or the first record's time when the prefix is empty.
        /// </summary>
        public long ThroughSequence { get; }
        public long SourceSequence => ThroughSequence;
        public long ElapsedTicks { get; }
        public ReplayBoundaryKind Kind { get; }
        public string Reason { get; }
        public byte? EventCode { get; }
        public ReplayRebuildContext Context { get; }
        internal ReplayRebuildBoundary(int prefix, long sequence, long ticks, ReplayBoundaryKind kind, string reason, byte? code, ReplayRebuildContext context)
        {
            ThroughRecordCount = prefix; ThroughSequence = sequence; ElapsedTicks = ticks; Kind = kind; Reason = reason; EventCode = code; Context = context;
        }
    }
    /// <summary>
    /// Caller's report that state was captured after ThroughRecordCount records; Observe requires
    /// CoverageComplete to be true exactly when RejectionReason is empty.
    /// </summary>
    public sealed class ReplayCheckpointObservation
    {
        public string Id { get; }
        public int ThroughRecordCount { get; }
        public ReplayEpoch ExpectedEpoch { get; }
        public bool CoverageComplete { get; }
        public string RejectionReason { get; }
        public long EstimatedStateBytes { get; }
        /// <summary>
        /// When set, must lie at or after the prefix's last record time and before the next
        /// record's time.
        /// </summary>
        public long? ElapsedTicks { get; }
        public ReplayCheckpointObservation(string id, int throughRecordCount, ReplayEpoch expectedEpoch,
            bool coverageComplete, string rejectionReason, long estimatedStateBytes, long? elapsedTicks = null)
        {
            Id = id; ThroughRecordCount = throughRecordCount; ExpectedEpoch = expectedEpoch; CoverageComplete = coverageComplete;
            RejectionReason = rejectionReason; EstimatedStateBytes = estimatedStateBytes; ElapsedTicks = elapsedTicks;
        }
    }
    public sealed class ReplayRebuildPoint
    {
        public string Id { get; }
        public int ThroughRecordCount { get; }
        public long ThroughSequence { get; }
        public long SourceSequence => ThroughSequence;
        public long ElapsedTicks { get; }
        public ReplayEpoch Epoch { get; }
        public bool CoverageComplete { get; }
        /// <summary>
        /// True exactly when the reason computed by ReplayRebuildIndex.Point is empty.
        /// </summary>
        public bool EligibleWithinEpoch { get; }
        public string RejectionReason { get; }
        public long EstimatedStateBytes { get; }
        public bool IncludedByBudget { get; }
        internal ReplayRebuildPoint(ReplayCheckpointObservation observation, long sequence, long ticks, string reason, bool included = false)
        {
            Id = observation.Id; ThroughRecordCount = observation.ThroughRecordCount; ThroughSequence = sequence;
            ElapsedTicks = ticks; Epoch = observation.ExpectedEpoch; CoverageComplete = observation.CoverageComplete;
            EligibleWithinEpoch = reason.Length == 0; RejectionReason = reason;
            EstimatedStateBytes = observation.EstimatedStateBytes; IncludedByBudget = included;
        }
    }
    /// <summary>
    /// Describes checkpoint positions and budget choices only; the constant flags report no state
    /// snapshots and no restore across epochs.
    /// </summary>
    public sealed class ReplayRebuildManifest
    {
        public int SchemaVersion => 1;
        public bool MetadataOnly => true;
        public bool ContainsStateSnapshots => false;
        public bool CrossEpochRestoreSupported => false;
        /// <summary>
        /// Lowercase hex SHA-256 computed by ReplayRebuildIndex over every record's fixed fields
        /// and payload.
        /// </summary>
        public string InputRecordsSha256 { get; }
        public int RecordCount { get; }
        public long StartTicks { get; }
        public long EndTicks { get; }
        public int MaximumPoints { get; }
        public long MaximumEstimatedStateBytes { get; }
        public long PlannedStateBytes { get; }
        public IReadOnlyList<ReplayRebuildBoundary> Boundaries { get; }
        public IReadOnlyList<ReplayRebuildPoint> Points { get; }
        internal ReplayRebuildManifest(string inputHash, int count, long start, long end, int maximumPoints, long maximumBytes, long plannedBytes, ReplayRebuildBoundary[] boundaries, ReplayRebuildPoint[] points)
        {
            InputRecordsSha256 = inputHash; RecordCount = count; StartTicks = start; EndTicks = end;
            MaximumPoints = maximumPoints; MaximumEstimatedStateBytes = maximumBytes; PlannedStateBytes = plannedBytes;
            Boundaries = Array.AsReadOnly(boundaries); Points = Array.AsReadOnly(points);
        }
    }
    /// <summary>
    /// Builds boundaries and checkpoint metadata over one record list. Markers accumulate in
    /// insertion order and the boundaries array is recomputed from all of them after each addition,
    /// while observations are stored as given and turned into points on demand.
    /// </summary>
    public sealed class ReplayRebuildIndex
    {
        private readonly ReplayTimelineIndex timeline;
        private readonly long[] sequences;
        private readonly long[] ticks;
        private readonly List<Marker> markers = new List<Marker>();
        private readonly List<ReplayCheckpointObservation> observations = new List<ReplayCheckpointObservation>();
        private readonly HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        private readonly int maximumObservations;
        private readonly int maximumBoundaries;
        private readonly string inputRecordsSha256;
        private ReplayRebuildBoundary[] boundaries = Array.Empty<ReplayRebuildBoundary>();
        public ReplayRebuildIndex(IReadOnlyList<ReplayRecord> records, IEnumerable<ReplayBoundaryMarker> runtimeMarkers = null,
            int maximumObservations = 10000, int maximumBoundaries = 100000)
        {
            // The exception names maximumObservations even when maximumBoundaries is the value
            // below 1.
            if (maximumObservations < 1 || maximumBoundaries < 1) throw new ArgumentOutOfRangeException(nameof(maximumObservations));
            if (records == null || records.Count == 0 || records.Count > 1000000) throw new ArgumentException("Invalid record count.", nameof(records));
            this.maximumObservations = maximumObservations;
            this.maximumBoundaries = maximumBoundaries;
            timeline = new ReplayTimelineIndex(records);
            sequences = new long[records.Count];
            ticks = new long[records.Count];
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Each record's sequence, ticks, server timestamp, kind, event code, sender and
                // payload length are written little-endian into this buffer and hashed before the
                // payload, so changing any of those fields changes the hash.
                Span<byte> prefix = stackalloc byte[ArchiveFormat.RecordFixedBytes];
                for (int i = 0; i < records.Count; i++)
                {
                    var record = records[i];
                    // Sequence must equal the 1-based position, so records cannot be missing,
                    // repeated or reordered; only kinds 1 and 2 are accepted.
                    if (record.Sequence != i + 1L || (record.Kind != 1 && record.Kind != 2)) throw new ArgumentException(
                        "Records must preserve their complete contiguous archive order.", nameof(records));
                    if (record.Payload == null || record.Payload.Length == 0 || record.Payload.Length > ArchiveFormat.PayloadLimit) throw new ArgumentException(
                        "Invalid record payload.", nameof(records));
                    BinaryPrimitives.WriteInt64LittleEndian(prefix[..8], record.Sequence);
                    BinaryPrimitives.WriteInt64LittleEndian(prefix[8..16], record.ElapsedTicks);
                    BinaryPrimitives.WriteInt32LittleEndian(prefix[16..20], record.ServerTimestamp);
                    prefix[20] = record.Kind;
                    prefix[21] = record.EventCode;
                    BinaryPrimitives.WriteInt32LittleEndian(prefix[22..26], record.Sender);
                    BinaryPrimitives.WriteInt32LittleEndian(prefix[26..30], record.Payload.Length);
                    hash.AppendData(prefix);
                    hash.AppendData(record.Payload);
                    sequences[i] = record.Sequence;
                    ticks[i] = record.ElapsedTicks;
                    // Only kind-1 records whose code IsBoundaryEvent lists add markers. They are
                    // appended before runtime markers, so they sort first at an equal prefix.
                    if (record.Kind == 1 && IsBoundaryEvent(record.EventCode, out var kind))
                        AppendMarker(new ReplayBoundaryMarker(i + 1, kind, "event-" + record.EventCode), record.EventCode);
                }
                // Hex of the digest with separators removed and lowered, for example 3A-0F becomes
                // 3a0f.
                inputRecordsSha256 = BitConverter.ToString(hash.GetHashAndReset()).Replace("-", "").ToLowerInvariant();
                // Runtime markers are validated one by one and appended after all event markers;
                // boundaries are computed once at the end rather than per marker.
                if (runtimeMarkers != null) foreach (var marker in runtimeMarkers) { ValidateMarker(marker); AppendMarker(marker, null); }
                RebuildBoundaries();
            }
        }
        public int RecordCount => ticks.Length;
        public int RecordCountThrough(double seconds)
        {
            return timeline.RecordCountThrough(seconds);
        }
        /// <summary>
        /// A count is complete when it does not split records sharing a timestamp. For ticks [3, 5,
        /// 5, 8], counts 0, 1, 3 and 4 pass and 2 fails because the second and third records both
        /// have 5; counts from RecordCountThrough always pass.
        /// </summary>
        public bool IsCompletePrefix(int count) => count >= 0 && count <= ticks.Length && (count == 0 ||
            count == ticks.Length || ticks[count - 1] != ticks[count]);
        public void AddBoundary(ReplayBoundaryMarker marker)
        {
            // The full rebuild is needed because the new marker may sit before existing ones and
            // shift the epoch of every later boundary.
            ValidateMarker(marker); AppendMarker(marker, null); RebuildBoundaries();
        }
        public ReplayRebuildContext ContextAtPrefix(int throughRecordCount)
        {
            RequireCompletePrefix(throughRecordCount);
            int low = 0, high = boundaries.Length;
            // Upper bound on prefix length, so the last boundary at or before the prefix supplies
            // the context, including one placed exactly at it; among boundaries at the same prefix
            // the last appended wins.
            while (low < high) { var mid = low + (high - low) / 2; if (boundaries[mid].ThroughRecordCount <= throughRecordCount) low = mid + 1; else high = mid; }
            // Before any boundary the context is Empty, which is not Known, so checkpoints there
            // are rejected.
            return low == 0 ? Empty : boundaries[low - 1].Context;
        }
        public ReplayRebuildPoint Observe(ReplayCheckpointObservation observation)
        {
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            Text(observation.Id, nameof(observation.Id));
            RequireCompletePrefix(observation.ThroughRecordCount);
            // An explicit clock must fall in the time bucket the prefix ends in: not before its
            // last record, not at or after the next record, and never beyond the recording's end.
            if (observation.ElapsedTicks.HasValue && (observation.ElapsedTicks.Value < 0 ||
                (observation.ThroughRecordCount > 0 && observation.ElapsedTicks.Value < ticks[observation.ThroughRecordCount - 1]) ||
                (observation.ThroughRecordCount < ticks.Length && observation.ElapsedTicks.Value >= ticks[observation.ThroughRecordCount]) ||
                observation.ElapsedTicks.Value > ticks[ticks.Length - 1])) throw new ArgumentException("Observed clock does not match its complete input prefix.");
            if (observation.EstimatedStateBytes < 0) throw new ArgumentOutOfRangeException(nameof(observation.EstimatedStateBytes));
            if (!observation.CoverageComplete) Text(observation.RejectionReason, nameof(observation.RejectionReason));
            else if (!string.IsNullOrEmpty(observation.RejectionReason)) throw new ArgumentException("Successful coverage cannot also carry a rejection.");
            // The limit is checked before the ID is registered, so an observation refused for the
            // limit does not reserve its ID.
            if (observations.Count >= maximumObservations) throw new InvalidOperationException("Observation metadata limit reached.");
            if (!ids.Add(observation.Id)) throw new ArgumentException("Duplicate checkpoint observation ID.");
            observations.Add(observation);
            // The returned point reflects the boundaries at this moment; later AddBoundary calls
            // can change its eligibility when it is computed again.
            return Point(observation);
        }
        public bool TryFindNearest(double targetSeconds, ReplayEpoch currentEpoch, Func<string, bool> stateAvailable, out ReplayRebuildPoint point)
        {
            if (stateAvailable == null) throw new ArgumentNullException(nameof(stateAvailable));
            // A non-finite target throws inside the timeline index; a finite one is clamped to the
            // recording.
            point = null; var prefix = timeline.RecordCountThrough(targetSeconds); var target = timeline.TicksAt(targetSeconds);
            // Unless the target's context is verified and equals the caller's epoch, no checkpoint
            // is used. Because every marker raises topology, a point whose own epoch also matches
            // has no boundary between its prefix and the target's.
            var context = ContextAtPrefix(prefix); if (!context.Known || !context.Epoch.Equals(currentEpoch)) return false;
            foreach (var observation in observations)
                if (observation.ThroughRecordCount <= prefix && observation.ExpectedEpoch.Equals(currentEpoch))
                {
                    var candidate = Point(observation);
                    // stateAvailable is only called for candidates that already pass eligibility
                    // and timing; ties on time go to the later observation in insertion order.
                    if (candidate.EligibleWithinEpoch && candidate.ElapsedTicks <= target && stateAvailable(candidate.Id) &&
                        (point == null || candidate.ElapsedTicks >= point.ElapsedTicks)) point = candidate;
                }
            return point != null;
        }
        public ReplayRebuildManifest ExportManifest(int maximumPoints, long maximumEstimatedStateBytes)
        {
            if (maximumPoints < 0 || maximumEstimatedStateBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumPoints));
            var include = new HashSet<string>(StringComparer.Ordinal); long cost = 0;
            // Latest points are considered first, ties broken by ordinal ID; a missing clock uses
            // the same fallback time as Point.
            foreach (var observation in observations.OrderByDescending(o => o.ElapsedTicks ?? (o.ThroughRecordCount == 0 ? ticks[0] : ticks[o.ThroughRecordCount - 1])).ThenBy(o => o.Id, StringComparer.Ordinal))
            {
                var point = Point(observation);
                // Zero-byte points are never included. The budget test subtracts instead of
                // adding, so a huge estimate cannot overflow cost. With a 100-byte limit and
                // estimates 60, 50, 30 in that order, 60 and 30 are taken for a cost of 90.
                if (point.EligibleWithinEpoch && point.EstimatedStateBytes != 0 && include.Count < maximumPoints &&
                    point.EstimatedStateBytes <= maximumEstimatedStateBytes - cost) { include.Add(point.Id); cost += point.EstimatedStateBytes; }
            }
            return new ReplayRebuildManifest(inputRecordsSha256, ticks.Length, ticks[0], ticks[ticks.Length - 1], maximumPoints, maximumEstimatedStateBytes, cost,
                (ReplayRebuildBoundary[])boundaries.Clone(), observations.Select(o => Point(o, include.Contains(o.Id))).ToArray());
        }

        private ReplayRebuildPoint Point(ReplayCheckpointObservation observation, bool included = false)
        {
            int prefix = observation.ThroughRecordCount; var context = ContextAtPrefix(prefix);
            // Incomplete coverage keeps the caller's reason; otherwise an empty prefix, an
            // unverified context or a differing epoch each gives a fixed reason, and only the
            // remaining case is eligible.
            string reason = observation.CoverageComplete ? (prefix == 0 ? "empty-input-prefix" : context.Known ?
                (!context.Epoch.Equals(observation.ExpectedEpoch) ? "epoch-mismatch" : "") : "unverified-context-boundary") : observation.RejectionReason;
            return new ReplayRebuildPoint(observation, prefix == 0 ? 0 : sequences[prefix - 1], observation.ElapsedTicks ??
                (prefix == 0 ? ticks[0] : ticks[prefix - 1]), reason, included);
        }
        private void ValidateMarker(ReplayBoundaryMarker marker)
        {
            if (marker == null) throw new ArgumentNullException(nameof(marker));
            RequireCompletePrefix(marker.ThroughRecordCount);
            if (!Enum.IsDefined(typeof(ReplayBoundaryKind), marker.Kind)) throw new ArgumentException("Unknown boundary kind.");
            Text(marker.Reason, nameof(marker.Reason));
            if (marker.SceneName != null) Text(marker.SceneName, nameof(marker.SceneName));
            // A null Segment makes this comparison false, so only a present negative value is
            // rejected.
            if (marker.Segment < 0) throw new ArgumentOutOfRangeException(nameof(marker.Segment));
            // Scene and VerifiedContext markers need a scene name, and Segment and VerifiedContext
            // markers need a segment; other kinds may omit both.
            if ((marker.Kind == ReplayBoundaryKind.Scene || marker.Kind == ReplayBoundaryKind.VerifiedContext) && marker.SceneName == null)
                throw new ArgumentException("Scene boundary needs the observed scene.");
            if ((marker.Kind == ReplayBoundaryKind.Segment || marker.Kind == ReplayBoundaryKind.VerifiedContext) && !marker.Segment.HasValue)
                throw new ArgumentException("Segment boundary needs the observed segment.");
        }
        private void RequireCompletePrefix(int count) { if (!IsCompletePrefix(count)) throw new ArgumentOutOfRangeException(nameof(count), "A boundary must include the entire timestamp bucket."); }
        private static void Text(string value, string name)
        { if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) throw new ArgumentException("Invalid metadata text.", name); }
        private sealed class Marker
        {
            /// <summary>
            /// Code holds the event code for markers derived from records and null for runtime
            /// ones; Order is the insertion index, used as a stable tiebreak between markers at the
            /// same prefix.
            /// </summary>
            internal readonly ReplayBoundaryMarker Value; internal readonly byte? Code; internal readonly int Order;
            internal Marker(ReplayBoundaryMarker value, byte? code, int order) { Value = value; Code = code; Order = order; }
        }
        private void AppendMarker(ReplayBoundaryMarker marker, byte? code)
        {
            // The cap counts event-derived and runtime markers together, so a recording with many
            // listed events can make the constructor throw.
            if (markers.Count >= maximumBoundaries) throw new InvalidOperationException("Boundary metadata limit reached.");
            markers.Add(new Marker(marker, code, markers.Count));
        }
        /// <summary>
        /// Replays all markers in prefix order, then insertion order, advancing running counters
        /// and emitting one boundary per marker with its resulting context. Example: Scene("A", 0)
        /// gives epoch (1,1,1), known; Ownership gives (1,1,2); Unknown gives (1,1,3), not known;
        /// VerifiedContext("A", 0) gives (1,1,4), known again; VerifiedContext("B", 0) gives
        /// (2,2,5).
        /// </summary>
        private void RebuildBoundaries()
        {
            int scene = 0, segment = 0, topology = 0;
            string sceneName = null; int? sceneSegment = null; bool unknown = false;
            var computed = new List<ReplayRebuildBoundary>(markers.Count);
            foreach (var ordered in markers.OrderBy(m => m.Value.ThroughRecordCount).ThenBy(m => m.Order))
            {
                var marker = ordered.Value;
                switch (marker.Kind)
                {
                    case ReplayBoundaryKind.Scene:
                        scene++; segment++; topology++; sceneName = marker.SceneName; sceneSegment = marker.Segment; break;
                    case ReplayBoundaryKind.Segment:
                        segment++; topology++; sceneSegment = marker.Segment; break;
                    case ReplayBoundaryKind.VerifiedContext:
                        // A verified context counts a scene change only when the name differs, or
                        // a segment change when just the segment differs, and it clears the
                        // unknown flag.
                        if (!string.Equals(sceneName, marker.SceneName, StringComparison.Ordinal)) { scene++; segment++; }
                        else if (sceneSegment != marker.Segment) segment++;
                        topology++; sceneName = marker.SceneName; sceneSegment = marker.Segment; unknown = false; break;
                    // Topology, Ownership, ActorLifecycle and Unknown only raise topology; the
                    // unknown flag stays set until a VerifiedContext marker.
                    default:
                        topology++;
                        if (marker.Kind == ReplayBoundaryKind.Unknown) unknown = true;
                        break;
                }
                int prefix = marker.ThroughRecordCount;
                var context = new ReplayRebuildContext(new ReplayEpoch(scene, segment, topology), sceneName,
                    sceneSegment, !unknown && sceneName != null && sceneSegment.HasValue);
                computed.Add(new ReplayRebuildBoundary(prefix, prefix == 0 ? 0 : sequences[prefix - 1],
                    prefix == 0 ? ticks[0] : ticks[prefix - 1], marker.Kind, marker.Reason, ordered.Code, context));
            }
            boundaries = computed.ToArray();
        }
        /// <summary>
        /// Shared context for prefixes before the first boundary: zero epoch, no scene, not known.
        /// </summary>
        private static readonly ReplayRebuildContext Empty = new ReplayRebuildContext(new ReplayEpoch(0, 0, 0), null, null, false);
        /// <summary>
        /// Only the listed event codes produce markers; for any other code the out kind is Unknown
        /// but nothing is appended.
        /// </summary>
        private static bool IsBoundaryEvent(byte code, out ReplayBoundaryKind kind)
        {
            switch (code)
            {
                case 209: case 210: case 212: kind = ReplayBoundaryKind.Ownership; return true;
                case 254: case 255: kind = ReplayBoundaryKind.ActorLifecycle; return true;
                case 202: case 204: case 207: kind = ReplayBoundaryKind.Topology; return true;
                default: kind = ReplayBoundaryKind.Unknown; return false;
            }
        }
    }
}
