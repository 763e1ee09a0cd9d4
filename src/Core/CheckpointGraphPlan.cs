/*
 * Keeps the allowlist of adapters and applies a validated checkpoint graph to live objects. The
 * registry hands out an adapter only when the graph's schema matches the adapter's own schema
 * field for field. A plan takes an already-bound id-to-object map and rechecks the world. It then
 * prepares one write per operation in document order. On Commit it rechecks again and runs those
 * writes once, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PeakPacketReplay.Core;

public sealed class CheckpointGraphRegistry
{
    private readonly Dictionary<string, CheckpointGraphAdapter> adapters = new(StringComparer.Ordinal);
    public CheckpointGraphRegistry(params CheckpointGraphAdapter[] adapters)
    {
        foreach (var adapter in adapters)
        {
            // A null adapter, or a second adapter with the same ordinal key, rejects the whole
            // registry.
            if (adapter == null || this.adapters.ContainsKey(adapter.Schema.Key)) throw new ArgumentException("Duplicate or missing adapter.");
            this.adapters.Add(adapter.Schema.Key, adapter);
        }
    }
    internal CheckpointGraphAdapter Resolve(CheckpointGraphSchema schema)
    {
        CheckpointGraphValidation.Require(adapters.TryGetValue(schema.Key, out var adapter), "schema-not-allowlisted");
        // A matching key whose fields, readonly flags or contracts differ is refused.
        CheckpointGraphValidation.Require(CheckpointGraphValidation.SameSchema(schema, adapter.Schema), "allowlisted-schema-mismatch");
        return adapter;
    }
}

public sealed class CheckpointGraphApplyException : Exception
{
    internal CheckpointGraphApplyException(Exception cause) : base("Checkpoint adapter failed during apply; discard the partial world.", cause) { }
    /// <summary>
    /// Always true, because writes applied before the failure are not undone.
    /// </summary>
    public bool WorldMayHaveChanged => true;
}

public sealed class CheckpointGraphPlan
{
    private readonly CheckpointGraphDocument graph;
    private readonly CheckpointGraphShape shape;
    private readonly ICheckpointGraphBinder binder;
    private readonly Dictionary<string, CheckpointGraphAdapter> adapters;
    private readonly Dictionary<uint, object> objects;
    private readonly ICheckpointGraphPreparedWrite[] writes;
    private bool used;

    internal CheckpointGraphPlan(CheckpointGraphDocument graph, CheckpointGraphShape shape, ICheckpointGraphBinder binder, Dictionary<string, CheckpointGraphAdapter> adapters, Dictionary<uint, object> objects)
    {
        this.graph = graph; this.shape = shape; this.binder = binder; this.adapters = adapters; this.objects = objects;
        ValidateCurrentWorld();
        writes = graph.Operations.Select(operation =>
        {
            var owner = shape.Nodes[operation.OwnerId];
            // Each write receives the owner's field value resolved against the bound object map.
            // An adapter may return its own prepared write, but never null.
            return adapters[owner.SchemaKey].PrepareWrite(objects[owner.Id], operation.FieldIndex, new CheckpointGraphResolvedValue(owner.Values[operation.FieldIndex], objects, shape))
                ?? throw CheckpointGraphValidation.Error("null-prepared-write");
        }).ToArray();
    }
    public object GetObject(uint id) => objects.TryGetValue(id, out var value) ? value : throw new ArgumentOutOfRangeException(nameof(id));
    public void Commit()
    {
        if (used) throw new InvalidOperationException("A prepared checkpoint plan is single use.");
        // Validation runs before the used flag is set. So a Commit that fails validation leaves
        // the plan usable for another attempt, while a failing apply leaves it spent.
        ValidateCurrentWorld(); used = true;
        try { foreach (var write in writes) write.Apply(); }
        catch (Exception exception) { throw new CheckpointGraphApplyException(exception); }
    }
    private void ValidateCurrentWorld()
    {
        foreach (var node in graph.Nodes)
        {
            var target = objects[node.Id];
            var adapter = adapters[node.SchemaKey];
            CheckpointGraphValidation.Require(adapter.IsInstance(target), "bound-object-type-changed");
            // A natively bound node must still resolve through the binder to the very object it
            // was bound to during preparation.
            if (node.Binding != null) CheckpointGraphValidation.Require(binder.TryBind(node.Binding, node.SchemaKey, out var current, out _) && target == current, "native-binding-changed");
            var fields = shape.Schemas[node.SchemaKey].Fields;
            for (var index = 0; index < fields.Count; index++) if (fields[index].ReadOnly)
                CheckpointGraphRuntime.CheckReadonly(node.Values[index], adapter.ReadReadOnlyField(target, index), (id, live) => CheckpointGraphValidation.Require(objects[id] == live, "readonly-reference-changed"));
            var values = node.Values.Select(value => new CheckpointGraphResolvedValue(value, objects, shape)).ToArray();
            CheckpointGraphValidation.Require(adapter.Validate(target, values, out _), "adapter-validation-rejected");
        }
    }
}
