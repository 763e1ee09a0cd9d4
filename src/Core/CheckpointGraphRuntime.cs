/*
 * Turns a checkpoint graph into a ready plan by tying every node id to a live object. Preparation
 * validates the document and context and resolves one adapter per schema. It checks that declared
 * write dependencies are written earlier. It then binds nodes in three ways: through the binder,
 * then by reading readonly fields of bound objects, then by allocating nodes nothing else
 * supplies. CheckReadonly is shared with the plan's revalidation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PeakPacketReplay.Core;

public interface ICheckpointGraphBinder
{
    bool TryBind(CheckpointGraphBinding binding, string schemaKey, out object target, out string reason);
}

public static class CheckpointGraphRuntime
{
    public static CheckpointGraphPlan Prepare(CheckpointGraphDocument graph, CheckpointGraphContext expected, CheckpointGraphRegistry registry, ICheckpointGraphBinder binder, CheckpointGraphLimits? limits = null)
    {
        limits ??= new();
        var shape = CheckpointGraphValidation.Validate(graph, limits);
        CheckpointGraphValidation.Require(CheckpointGraphValidation.SameContext(graph.Context, expected), "context-mismatch");
        var adapters = graph.Schemas.ToDictionary(schema => schema.Key, registry.Resolve, StringComparer.Ordinal);
        // Validation allows at most one operation per owner and field, and requires one for every
        // writable field. So this map never meets a duplicate key, and the lookup below always
        // finds a writable dependency.
        var writePosition = graph.Operations.Select((operation, position) => (operation, position)).ToDictionary(item => (item.operation.OwnerId, item.operation.FieldIndex), item => item.position);
        for (var position = 0; position < graph.Operations.Count; position++)
        {
            var operation = graph.Operations[position];
            var ownerNode = shape.Nodes[operation.OwnerId];
            var dependencies = 0;
            foreach (var dependency in adapters[ownerNode.SchemaKey].WriteDependencies(operation.FieldIndex, ownerNode.Values[operation.FieldIndex], graph))
            {
                // The count caps how much of an adapter-supplied sequence is consumed, so an
                // endless enumeration fails instead of hanging.
                CheckpointGraphValidation.Require(++dependencies <= limits.MaximumOperations, "write-dependency-limit");
                CheckpointGraphValidation.Require(shape.Nodes.TryGetValue(dependency.OwnerId, out var dependencyNode), "dependency-owner-missing");
                var dependencyFields = shape.Schemas[dependencyNode.SchemaKey].Fields;
                CheckpointGraphValidation.Require(dependency.FieldIndex >= 0 && dependency.FieldIndex < dependencyFields.Count, "dependency-field-missing");
                // Readonly dependencies are never written, so they need no ordering. A writable
                // one must come strictly earlier: operation 4 may depend on a write at position 2,
                // but not 4 or 6.
                if (!dependencyFields[dependency.FieldIndex].ReadOnly) CheckpointGraphValidation.Require(writePosition[(dependency.OwnerId, dependency.FieldIndex)] < position, "write-dependency-order");
            }
        }
        var objects = new Dictionary<uint, object>();
        // Reference identity keeps objects that override Equals or GetHashCode from being treated
        // as the same target.
        var reverse = new Dictionary<object, uint>(ReferenceIdentity.Instance);
        void Bind(uint id, object target)
        {
            CheckpointGraphValidation.Require(target != null && adapters[shape.Nodes[id].SchemaKey].IsInstance(target), "binding-type-mismatch");
            // Rebinding an id is allowed only to the same object, which happens when several
            // readonly fields reach one node.
            if (objects.TryGetValue(id, out var existing)) { CheckpointGraphValidation.Require(existing == target, "readonly-alias-conflict"); return; }
            // The reverse map stops two ids from sharing one object, e.g. nodes 3 and 7 both
            // resolving to the same instance.
            CheckpointGraphValidation.Require(!reverse.TryGetValue(target, out var owner) || owner == id, "distinct-identities-merged");
            objects.Add(id, target); reverse[target] = id;
        }
        foreach (var node in graph.Nodes) if (node.Binding != null)
        {
            CheckpointGraphValidation.Require(binder.TryBind(node.Binding, node.SchemaKey, out var target, out _), "native-binding-unresolved");
            Bind(node.Id, target);
        }
        // Ids referenced from any readonly field must come from a live object's field, so they are
        // never allocated.
        var unresolved = new HashSet<uint>(); foreach (var node in graph.Nodes) for (var index = 0; index < shape.Schemas[node.SchemaKey].Fields.Count; index++)
            if (shape.Schemas[node.SchemaKey].Fields[index].ReadOnly) foreach (var id in CheckpointGraphValidation.References(node.Values[index])) unresolved.Add(id);
        var bound = new HashSet<uint>();
        // Loops until every node has an object and every bound object has had its readonly fields
        // walked. Each pass must grow one of the two counts, and the node count caps both.
        while (objects.Count < graph.Nodes.Count || bound.Count < objects.Count)
        {
            var beforeObjects = objects.Count; var beforeBound = bound.Count;
            foreach (var node in graph.Nodes) if (objects.TryGetValue(node.Id, out var target) && bound.Add(node.Id))
            {
                var fields = shape.Schemas[node.SchemaKey].Fields;
                for (var index = 0; index < fields.Count; index++) if (fields[index].ReadOnly)
                    CheckReadonly(node.Values[index], adapters[node.SchemaKey].ReadReadOnlyField(target, index), Bind);
            }
            foreach (var node in graph.Nodes) if (!objects.ContainsKey(node.Id) && !unresolved.Contains(node.Id))
            {
                var adapter = adapters[node.SchemaKey];
                CheckpointGraphValidation.Require(adapter.CanAllocate && node.Binding == null, "explicit-factory-required");
                Bind(node.Id, adapter.Allocate());
            }
            // No progress means the remaining nodes are reachable only through readonly fields of
            // objects that never get bound. An example is two unbound nodes whose readonly fields
            // point at each other.
            CheckpointGraphValidation.Require(objects.Count != beforeObjects || bound.Count != beforeBound, "unanchored-readonly-cycle");
        }
        return new CheckpointGraphPlan(graph, shape, binder, adapters, objects);
    }
    private sealed class ReferenceIdentity : IEqualityComparer<object>
    {
        internal static readonly ReferenceIdentity Instance = new();
        public bool Equals(object? left, object? right) => left == right;
        public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
    }
    /// <summary>
    /// Bytes must match exactly, and sequences match element by element. The bind callback decides
    /// what a reference means: it binds during preparation and compares in the plan.
    /// </summary>
    internal static void CheckReadonly(CheckpointGraphValue expected, CheckpointGraphLiveValue live, Action<uint, object> bind)
    {
        CheckpointGraphValidation.Require(live != null && expected.Kind == live.Kind, "readonly-shape-changed");
        switch (expected.Kind)
        {
            case CheckpointGraphValueKind.Null: return;
            case CheckpointGraphValueKind.Bytes: CheckpointGraphValidation.Require(expected.Bytes.Span.SequenceEqual(live.Bytes.Span), "readonly-value-changed"); return;
            case CheckpointGraphValueKind.Reference: bind(expected.ReferenceId, live.Reference!); return;
            case CheckpointGraphValueKind.Sequence:
                CheckpointGraphValidation.Require(expected.Elements.Count == live.Elements.Count, "readonly-sequence-size-changed");
                for (var index = 0; index < expected.Elements.Count; index++) CheckReadonly(expected.Elements[index], live.Elements[index], bind); return;
            default: throw CheckpointGraphValidation.Error("readonly-value-kind");
        }
    }
}
