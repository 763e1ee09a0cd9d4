/*
 * Tests ReplayTimelineIndex and ReplayRebuildIndex over five records, with ticks 0, 1 s, 1 s, 2 s
 * and 3 s. It checks how a time in seconds maps to ticks and a record count, how boundaries
 * advance the (context, verified, topology) epoch, and how observed checkpoints are picked for
 * seeking and for the manifest budget.
 */
using System;
using System.Linq;
using PeakPacketReplay.Core;
using Xunit;

namespace PeakPacketReplay.Tests;

public class ReplayIndexTests
{
    /// <summary>
    /// 10,000,000 ticks, so 1.5 s is 15,000,000 ticks.
    /// </summary>
    private const long Second = TimeSpan.TicksPerSecond;

    // Ticks 0, 1 s, 1 s, 2 s, 3 s; record 4 carries event 202, a topology change.
    private static ReplayRecord[] Records() =>
        [TestData.Record(1, 0), TestData.Record(2, Second), TestData.Record(3, Second), TestData.Record(4, 2 * Second, 202), TestData.Record(5, 3 * Second)];

    /// <summary>
    /// A verified context at record count 1 sets the starting epoch.
    /// </summary>
    private static ReplayRebuildIndex Index() =>
        new(Records(), [new ReplayBoundaryMarker(1, ReplayBoundaryKind.VerifiedContext, "loaded", "Level", 0)]);

    /// <summary>
    /// Four checkpoints, each with its prefix, topology and size in bytes. "d" claims topology 2 at
    /// prefix 3, but the topology changes only at record 4, so "d" does not fit its epoch.
    /// </summary>
    private static ReplayRebuildIndex Observed()
    {
        var index = Index();
        foreach (var (id, prefix, topology, bytes) in new[] { ("a", 1, 1, 10L), ("b", 3, 1, 20L), ("c", 5, 2, 30L), ("d", 3, 2, 40L) })
            index.Observe(new ReplayCheckpointObservation(id, prefix, new ReplayEpoch(1, 1, topology), true, null, bytes));
        return index;
    }

    [Theory]
    [InlineData(-5, 0, 1)]
    [InlineData(1, 10000000, 3)]
    [InlineData(1.5, 15000000, 3)]
    [InlineData(99, 30000000, 5)]
    public void TimeMapsToRecordCount(double seconds, long ticks, int count)
    {
        var timeline = new ReplayTimelineIndex(Records());
        Assert.Equal((ticks, count), (timeline.TicksAt(seconds), timeline.RecordCountThrough(seconds)));
        Assert.Equal(count, Index().RecordCountThrough(seconds));
    }

    [Fact]
    public void UnorderedOrNonFiniteInputIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new ReplayTimelineIndex(Records()).TicksAt(double.NaN));
        // Ticks that go backwards and a sequence that skips 2 are refused when the index is built.
        Assert.Throws<ArgumentException>(() => new ReplayTimelineIndex([TestData.Record(1, 5), TestData.Record(2, 4)]));
        Assert.Throws<ArgumentException>(() => new ReplayRebuildIndex([TestData.Record(1, 0), TestData.Record(3, 1)]));
    }

    [Fact]
    public void BoundariesAdvanceTheEpochs()
    {
        var index = Index();
        Assert.False(index.ContextAtPrefix(0).Known);
        Assert.Equal((true, new ReplayEpoch(1, 1, 1)), (index.ContextAtPrefix(3).Known, index.ContextAtPrefix(3).Epoch));
        // Record 4 carries event 202, so by prefix 4 the topology has moved from 1 to 2; the
        // manifest lists it as the second boundary.
        Assert.Equal((true, new ReplayEpoch(1, 1, 2)), (index.ContextAtPrefix(4).Known, index.ContextAtPrefix(4).Epoch));
        Assert.Equal([(4, ReplayBoundaryKind.Topology, (byte?)202)],
            index.ExportManifest(0, 0).Boundaries.Skip(1).Select(b => (b.ThroughRecordCount, b.Kind, b.EventCode)));
        Assert.Throws<ArgumentOutOfRangeException>(() => index.ContextAtPrefix(2));
        // An unknown boundary leaves the context unknown until a verified one.
        index.AddBoundary(new ReplayBoundaryMarker(5, ReplayBoundaryKind.Unknown, "lost"));
        Assert.False(index.ContextAtPrefix(5).Known);
        index.AddBoundary(new ReplayBoundaryMarker(5, ReplayBoundaryKind.VerifiedContext, "found", "Level", 1));
        // The two added boundaries raise the middle number from 1 to 2 and the topology from 2 to
        // 4.
        Assert.Equal((true, new ReplayEpoch(1, 2, 4)), (index.ContextAtPrefix(5).Known, index.ContextAtPrefix(5).Epoch));
    }

    [Theory]
    [InlineData(1.5, 1, "", "b")]
    [InlineData(1.5, 1, "b", "a")]
    [InlineData(3, 2, "", "c")]
    [InlineData(3, 1, "", null)]
    [InlineData(0.5, 1, "a", null)]
    public void NearestPointStaysWithinTheEpoch(double seconds, int topology, string unavailable, string expected)
    {
        Observed().TryFindNearest(seconds, new ReplayEpoch(1, 1, topology), id => id != unavailable, out var point);
        Assert.Equal(expected, point?.Id);
    }

    [Theory]
    [InlineData(2, 40, "a,c", 40)]
    [InlineData(2, 100, "b,c", 50)]
    public void ManifestKeepsNewestPointsWithinItsBudget(int points, long bytes, string included, long planned)
    {
        var manifest = Observed().ExportManifest(points, bytes);
        Assert.Equal(included, string.Join(",", manifest.Points.Where(p => p.IncludedByBudget).Select(p => p.Id).Order()));
        Assert.Equal(planned, manifest.PlannedStateBytes);
        Assert.Equal("epoch-mismatch", manifest.Points.Single(p => p.Id == "d").RejectionReason);
    }

    [Theory]
    [InlineData("a", 3, true, null, null)]
    [InlineData("e", 2, true, null, null)]
    [InlineData("e", 3, true, "why", null)]
    [InlineData("e", 3, false, null, null)]
    [InlineData("e", 3, true, null, 2 * Second)]
    public void InvalidObservationIsRefused(string id, int prefix, bool complete, string reason, long? ticks)
        => Assert.ThrowsAny<ArgumentException>(() => Observed().Observe(
            new ReplayCheckpointObservation(id, prefix, new ReplayEpoch(1, 1, 1), complete, reason, 1, ticks)));
}
