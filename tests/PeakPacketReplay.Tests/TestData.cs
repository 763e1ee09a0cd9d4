/*
 * Builds shared test inputs. The replay tests get a fixed header, records whose payload starts
 * with their sequence number, whole archives with or without completion, and an in-place byte flip
 * for damage. The graph tests get two schemas and a three-node document, where a fault name
 * changes exactly one part to break the validation rule that has the same name.
 */
using System.Collections.Generic;
using System.IO;
using PeakPacketReplay.Core;

namespace PeakPacketReplay.Tests;

internal static class TestData
{
    /// <summary>
    /// The room code and first RPC name are what the archive and input tests read back.
    /// </summary>
    internal static ReplayHeader Header() => new()
    {
        RoomCode = "ABCDEFGH", FeatureCode = "0123456789ABCDEF0123", GameVersion = "1.0",
        GameAssemblySha256 = new string('a', 64), PhotonAppVersion = "1.0", StartedUtcTicks = 1, RpcNames = ["RPC_A"]
    };

    /// <summary>
    /// The first payload byte is the sequence number, so no two records have equal payloads;
    /// ReplayIndexTests passes 202 as the code to mark a topology change.
    /// </summary>
    internal static ReplayRecord Record(long sequence, long ticks, byte code = 1) => new()
    {
        Sequence = sequence, ElapsedTicks = ticks, ServerTimestamp = 7, Kind = 1, EventCode = code, Sender = 2,
        Payload = [(byte)sequence, 2, 3]
    };

    /// <summary>
    /// Record i is written at tick i * 10. When complete is false Complete is skipped, which gives
    /// the archives the tests treat as having no footer or being unfinished.
    /// </summary>
    internal static byte[] Archive(int records, bool complete = true)
    {
        var stream = new MemoryStream();
        using (var writer = new ReplayArchiveWriter(stream, Header(), true))
        {
            for (var i = 1; i <= records; i++) writer.Append(Record(i, i * 10));
            if (complete) writer.Complete();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Changes the caller's array in place and returns that same array, so it can be used inside a
    /// switch expression.
    /// </summary>
    internal static byte[] Flip(byte[] bytes, int index)
    {
        bytes[index] ^= 0xff;
        return bytes;
    }
}

/// <summary>
/// A bound Holder (read-only id, a nullable Item reference, a list of Items) and allocated Items
/// (bytes and a pair whose second half may be null). A fault names the validation code it breaks.
/// </summary>
internal static class Graph
{
    /// <summary>
    /// ReplayRuntime tests build a mismatch by swapping only "world-1".
    /// </summary>
    internal static readonly CheckpointGraphContext Context = new(new string('a', 64), new string('b', 64), "world-1");

    /// <summary>
    /// Field indices 0, 1 and 2 are the ones used by the adapters and by the operations in
    /// Document. Only id is read-only, which is why no operation writes field 0.
    /// </summary>
    internal static CheckpointGraphSchema HolderSchema() => new("Holder",
        new CheckpointGraphField("id", CheckpointGraphContract.Bytes("u32", 4), true),
        new CheckpointGraphField("child", CheckpointGraphContract.Reference("ref", true, "Item")),
        new CheckpointGraphField("items", CheckpointGraphContract.Sequence("list", CheckpointGraphContract.Reference("ref", false, "Item"), 0, 4)));

    /// <summary>
    /// value takes 0 to 8 bytes; in pair, only the second single byte may be null.
    /// </summary>
    internal static CheckpointGraphSchema ItemSchema() => new("Item",
        new CheckpointGraphField("value", CheckpointGraphContract.ByteRange("bytes", 0, 8)),
        new CheckpointGraphField("pair", CheckpointGraphContract.Tuple("pair",
            CheckpointGraphContract.Bytes("u8", 1), CheckpointGraphContract.Bytes("u8", 1, true))));

    internal static CheckpointGraphDocument Document(string fault = "")
    {
        // Item node n has the value [n] and the pair ([1], null).
        static CheckpointGraphNode Item(uint id) => new(id, "Item", null, CheckpointGraphValue.Data([(byte)id]),
            CheckpointGraphValue.Sequence(CheckpointGraphValue.Data([1]), CheckpointGraphValue.Null));
        var nodes = new List<CheckpointGraphNode>
        {
            new(1, "Holder", new CheckpointGraphBinding("scene", "main", "holder"),
                CheckpointGraphValue.Data(fault == "byte-value-shape" ? [1, 0, 0] : [1, 0, 0, 0]),
                CheckpointGraphValue.Reference(fault == "reference-type-mismatch" ? 1u : 2u),
                fault == "unexpected-null" ? CheckpointGraphValue.Null
                    : CheckpointGraphValue.Sequence(CheckpointGraphValue.Reference(2), CheckpointGraphValue.Reference(3))),
            Item(2), Item(3)
        };
        // Each operation is a (node, field) pair; together they write every writable field exactly
        // once.
        var operations = new List<CheckpointGraphOperation> { new(1, 1), new(1, 2), new(2, 0), new(2, 1), new(3, 0), new(3, 1) };
        switch (fault)
        {
            case "missing-field-write": operations.RemoveAt(0); break;
            case "duplicate-write": operations.Add(new(2, 0)); break;
            case "operation-writes-readonly": operations.Add(new(1, 0)); break;
            // Node 4 is written but no reference from root 1 reaches it.
            case "unreachable-node": nodes.Add(Item(4)); operations.AddRange([new(4, 0), new(4, 1)]); break;
            case "invalid-or-duplicate-node-id": nodes.Add(Item(3)); break;
        }
        var context = fault == "context-fingerprint"
            ? new CheckpointGraphContext(new string('A', 64), Context.RuntimeFingerprint, Context.WorldEpoch) : Context;
        return new CheckpointGraphDocument(context, 5, 50, [HolderSchema(), ItemSchema()], nodes, [1], operations);
    }
}
