/*
 * Checks how CheckpointGraphRuntime.Prepare turns the shared document into a plan. Node 1 is bound
 * to a live Holder through the binder, and Items are allocated by their adapter. Prepare checks
 * the context, the allowlisted schemas, the bindings and the read-only values against the live
 * world. Commit then checks again and applies every field write, and it may run only once. Each
 * test gets a fresh Holder and live map, so changes to them do not leak between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakPacketReplay.Core;
using Xunit;

namespace PeakPacketReplay.Tests;

public class CheckpointGraphRuntimeTests
{
    /// <summary>
    /// Id starts as [1, 0, 0, 0] to match the read-only bytes recorded for node 1; changing it
    /// triggers readonly-value-changed.
    /// </summary>
    private sealed class Holder { public byte[] Id = [1, 0, 0, 0]; public object Child; public object[] Items; }
    private sealed class Item { public byte[] Value; public byte[][] Pair; }

    /// <summary>
    /// Holder is never allocated; it is only reached through binding. Field 0 is read back for
    /// comparison, field 1 takes the child reference and field 2 takes the list of item references.
    /// </summary>
    private sealed class HolderAdapter() : CheckpointGraphAdapter(Graph.HolderSchema())
    {
        public override bool IsInstance(object target) => target is Holder;
        public override CheckpointGraphLiveValue ReadReadOnlyField(object target, int fieldIndex) => CheckpointGraphLiveValue.Data(((Holder)target).Id);
        public override void WriteField(object target, int fieldIndex, CheckpointGraphResolvedValue value)
        {
            if (fieldIndex == 1) ((Holder)target).Child = value.Reference;
            else ((Holder)target).Items = Enumerable.Range(0, value.Count).Select(i => value[i].Reference).ToArray();
        }
    }

    /// <summary>
    /// An optional schema argument lets a test register Item with a schema that differs from the
    /// document's.
    /// </summary>
    private sealed class ItemAdapter(CheckpointGraphSchema schema = null) : CheckpointGraphAdapter(schema ?? Graph.ItemSchema())
    {
        public override bool CanAllocate => true;
        public override object Allocate() => new Item();
        public override bool IsInstance(object target) => target is Item;
        public override CheckpointGraphLiveValue ReadReadOnlyField(object target, int fieldIndex) => throw new InvalidOperationException();
        public override void WriteField(object target, int fieldIndex, CheckpointGraphResolvedValue value)
        {
            // Copies the bytes out with ToArray; the second half of the pair stays null when its
            // value kind is Null.
            if (fieldIndex == 0) ((Item)target).Value = value.Bytes.ToArray();
            else ((Item)target).Pair = [value[0].Bytes.ToArray(), value[1].Kind == CheckpointGraphValueKind.Null ? null : value[1].Bytes.ToArray()];
        }
    }

    /// <summary>
    /// Resolves a binding by its Key in the live map; reason is filled in on every call but matters
    /// only when the lookup fails.
    /// </summary>
    private sealed class Binder(Dictionary<string, object> live) : ICheckpointGraphBinder
    {
        public bool TryBind(CheckpointGraphBinding binding, string schemaKey, out object target, out string reason)
        {
            reason = "unbound";
            return live.TryGetValue(binding.Key, out target);
        }
    }

    private readonly Holder holder = new();
    private readonly Dictionary<string, object> live = new();

    /// <summary>
    /// "holder" is the key used by node 1's binding in Graph.Document.
    /// </summary>
    public CheckpointGraphRuntimeTests() => live["holder"] = holder;

    /// <summary>
    /// An empty adapters array falls back to registering both the Holder and the Item adapter.
    /// </summary>
    private CheckpointGraphPlan Prepare(CheckpointGraphContext context = null, params CheckpointGraphAdapter[] adapters)
        => CheckpointGraphRuntime.Prepare(Graph.Document(), context ?? Graph.Context,
            new CheckpointGraphRegistry(adapters.Length > 0 ? adapters : [new HolderAdapter(), new ItemAdapter()]), new Binder(live));

    [Fact]
    public void WritesLandOnlyAtCommit()
    {
        var plan = Prepare();
        // GetObject takes a node id: 1 is the bound holder, while 2 and 3 are the allocated Items.
        var item = (Item)plan.GetObject(2);
        Assert.Same(holder, plan.GetObject(1));
        // Prepare has allocated the Items but written nothing yet.
        Assert.Equal((null, null), (holder.Child, item.Value));
        plan.Commit();
        Assert.Same(item, holder.Child);
        Assert.Equal([item, plan.GetObject(3)], holder.Items);
        // The values come from the document: node 2's value is its own id, [2], and its pair is
        // ([1], null).
        Assert.Equal([2], item.Value);
        Assert.Equal([[1], null], item.Pair);
        // Commit is single-use.
        Assert.Throws<InvalidOperationException>(plan.Commit);
    }

    [Theory]
    [InlineData("context", "context-mismatch")]
    [InlineData("allowlist", "schema-not-allowlisted")]
    [InlineData("schema", "allowlisted-schema-mismatch")]
    [InlineData("unbound", "native-binding-unresolved")]
    [InlineData("readonly", "readonly-value-changed")]
    public void PrepareRefusesAMismatchedWorld(string fault, string code)
    {
        if (fault == "unbound") live.Clear();
        if (fault == "readonly") holder.Id = [9, 0, 0, 0];
        // Each fault breaks one input: a different world epoch, Item left out of the registry, an
        // Item schema without fields, an empty binding map, or a changed read-only id.
        var context = fault == "context" ? new CheckpointGraphContext(Graph.Context.RecordingSha256, Graph.Context.RuntimeFingerprint, "world-2") : null;
        CheckpointGraphAdapter[] adapters = fault switch
        {
            "allowlist" => [new HolderAdapter()],
            "schema" => [new HolderAdapter(), new ItemAdapter(new CheckpointGraphSchema("Item"))],
            _ => []
        };
        Assert.Equal("checkpoint-graph:" + code, Assert.Throws<InvalidDataException>(() => Prepare(context, adapters)).Message);
    }

    [Theory]
    [InlineData("readonly", "readonly-value-changed")]
    [InlineData("binding", "native-binding-changed")]
    public void CommitRefusesAWorldChangedSincePrepare(string change, string code)
    {
        var plan = Prepare();
        if (change == "readonly") holder.Id = [9, 0, 0, 0];
        else live["holder"] = new Holder();
        Assert.Equal("checkpoint-graph:" + code, Assert.Throws<InvalidDataException>(plan.Commit).Message);
        // A refused Commit leaves the holder as it was, because no write lands before the checks
        // pass.
        Assert.Null(holder.Child);
    }
}
