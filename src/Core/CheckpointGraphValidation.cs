/*
 * Checks a checkpoint graph document against size limits and its own consistency before any live
 * object is touched. It builds a lookup of schemas by key and nodes by id. Passes run in dependent
 * order: contracts, then reference-schema names, then nodes, then values against field contracts,
 * then operations, roots and reachability. Each failure throws InvalidDataException with a short
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace PeakPacketReplay.Core;

internal sealed class CheckpointGraphShape
{
    internal readonly Dictionary<string, CheckpointGraphSchema> Schemas = new(StringComparer.Ordinal);
    internal readonly Dictionary<uint, CheckpointGraphNode> Nodes = [];
}

internal static class CheckpointGraphValidation
{
    /// <summary>
    /// No byte-order mark, and invalid text throws. GetByteCount on a string with a lone surrogate
    /// raises an exception instead of counting a replacement.
    /// </summary>
    internal static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    internal static InvalidDataException Error(string code) => new("checkpoint-graph:" + code);
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition holds after the call, so
    /// later lines may dereference checked values.
    /// </summary>
    internal static void Require([DoesNotReturnIf(false)] bool condition, string code) { if (!condition) throw Error(code); }
    /// <summary>
    /// Every limit must be positive, and depth is also capped at 256.
    /// </summary>
    internal static void Limits(CheckpointGraphLimits limits) => Require(limits.MaximumSchemas > 0 && limits.MaximumFieldsPerSchema > 0 && limits.MaximumNodes > 0 && limits.MaximumOperations > 0 && limits.MaximumValues > 0 && limits.MaximumDepth > 0 && limits.MaximumDepth <= 256 && limits.MaximumSequenceLength > 0 && limits.MaximumStringBytes > 0 && limits.MaximumScalarBytes > 0 && limits.MaximumPayloadBytes > 0, "invalid-limits");
    /// <summary>
    /// Measures UTF-8 bytes, not characters: a 10-character string of two-byte letters costs 20
    /// against MaximumStringBytes. Empty text is allowed only when requested.
    /// </summary>
    internal static void Text(string value, CheckpointGraphLimits limits, string code, bool empty = false) => Require(value != null && (empty || value.Length > 0) && Utf8.GetByteCount(value) <= limits.MaximumStringBytes, code);
    internal static bool SameContext(CheckpointGraphContext left, CheckpointGraphContext right) => left.RecordingSha256 == right.RecordingSha256 && left.RuntimeFingerprint == right.RuntimeFingerprint && left.WorldEpoch == right.WorldEpoch;

    internal static CheckpointGraphShape Validate(CheckpointGraphDocument graph, CheckpointGraphLimits limits)
    {
        Limits(limits);
        Require(graph.Context.RecordingSha256 != null && IsHash(graph.Context.RecordingSha256) && graph.Context.RuntimeFingerprint != null && IsHash(graph.Context.RuntimeFingerprint), "context-fingerprint");
        Text(graph.Context.WorldEpoch, limits, "world-epoch");
        Require(graph.RecordCursor >= 0 && graph.TimeTicks >= 0, "negative-cursor-or-time");
        Require(graph.Schemas.Count > 0 && graph.Schemas.Count <= limits.MaximumSchemas, "schema-count");
        Require(graph.Nodes.Count > 0 && graph.Nodes.Count <= limits.MaximumNodes, "node-count");
        Require(graph.Operations.Count <= limits.MaximumOperations, "operation-count");
        var shape = new CheckpointGraphShape();
        // One contract budget is shared by every field of every schema. So MaximumValues bounds
        // the total number of contract nodes, not each field's count.
        var contractCount = 0;
        foreach (var schema in graph.Schemas)
        {
            Require(schema != null, "null-schema"); Text(schema.Key, limits, "schema-key"); Require(!shape.Schemas.ContainsKey(schema.Key), "duplicate-schema"); shape.Schemas.Add(schema.Key, schema);
            Require(schema.Fields.Count <= limits.MaximumFieldsPerSchema, "field-count");
            var fieldKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in schema.Fields) { Require(field != null, "null-field"); Text(field.Key, limits, "field-key"); Require(fieldKeys.Add(field.Key), "duplicate-field"); ValidateContract(field.Contract, limits, 0, ref contractCount); }
        }
        // This second pass runs after all schemas are registered. That lets a contract name a
        // schema declared later, or its own schema.
        foreach (var schema in graph.Schemas) foreach (var field in schema.Fields) ValidateReferenceSchemas(field.Contract, shape);
        foreach (var node in graph.Nodes)
        {
            Require(node != null && node.Id > 0 && !shape.Nodes.ContainsKey(node.Id), "invalid-or-duplicate-node-id");
            Require(shape.Schemas.ContainsKey(node.SchemaKey), "node-schema-missing");
            if (node.Binding != null) { Text(node.Binding.Kind, limits, "binding-kind"); Text(node.Binding.Scope, limits, "binding-scope"); Text(node.Binding.Key, limits, "binding-key"); }
            shape.Nodes.Add(node.Id, node);
        }
        // Value count and scalar byte total are graph-wide budgets shared across all nodes.
        var valueCount = 0; long scalarBytes = 0;
        // Values are checked only after every node is registered, so a reference to a node listed
        // later still resolves.
        foreach (var node in graph.Nodes)
        {
            var schema = shape.Schemas[node.SchemaKey]; Require(node.Values.Count == schema.Fields.Count, "node-field-count");
            for (var index = 0; index < node.Values.Count; index++) ValidateValue(node.Values[index], schema.Fields[index].Contract, shape, limits, 0, ref valueCount, ref scalarBytes);
        }
        var writes = new HashSet<(uint, int)>();
        foreach (var operation in graph.Operations)
        {
            Require(shape.Nodes.TryGetValue(operation.OwnerId, out var node), "operation-owner-missing");
            var fields = shape.Schemas[node.SchemaKey].Fields; Require(operation.FieldIndex >= 0 && operation.FieldIndex < fields.Count, "operation-field-missing");
            Require(!fields[operation.FieldIndex].ReadOnly, "operation-writes-readonly"); Require(writes.Add((operation.OwnerId, operation.FieldIndex)), "duplicate-write");
        }
        // Together with the checks above, this makes the operations cover exactly the writable
        // fields of every node, each once.
        foreach (var node in graph.Nodes) { var fields = shape.Schemas[node.SchemaKey].Fields; for (var index = 0; index < fields.Count; index++) Require(fields[index].ReadOnly || writes.Contains((node.Id, index)), "missing-field-write"); }
        Require(graph.Roots.Count > 0 && graph.Roots.Count <= graph.Nodes.Count, "root-count");
        var rootSet = new HashSet<uint>(); foreach (var root in graph.Roots) Require(shape.Nodes.ContainsKey(root) && rootSet.Add(root), "invalid-or-duplicate-root");
        var reachable = new HashSet<uint>(); var pending = new Stack<uint>(graph.Roots);
        // Depth-first walk over every reference, readonly or writable. The reachable set stops
        // cycles from looping, and any node not reached from a root fails the document.
        while (pending.Count > 0) { var id = pending.Pop(); if (!reachable.Add(id)) continue; foreach (var value in shape.Nodes[id].Values) foreach (var referenced in References(value)) pending.Push(referenced); }
        Require(reachable.Count == graph.Nodes.Count, "unreachable-node");
        return shape;
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters, the length of a SHA-256 digest in hex.
    /// Uppercase digits fail.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    private static void ValidateContract(CheckpointGraphContract contract, CheckpointGraphLimits limits, int depth, ref int count)
    {
        // Depth starts at 0 for a field's top contract. So MaximumDepth 1 allows a sequence of
        // bytes but not a sequence of sequences of bytes.
        Require(contract != null && depth <= limits.MaximumDepth && ++count <= limits.MaximumValues, "contract-limit");
        Text(contract.Key, limits, "contract-key"); Require(contract.Minimum >= 0 && contract.Maximum >= contract.Minimum, "contract-range");
        switch (contract.Kind)
        {
            case CheckpointGraphContractKind.Bytes: Require(contract.Maximum <= limits.MaximumScalarBytes && contract.ReferenceSchemas.Count == 0 && contract.Children.Count == 0, "byte-contract"); break;
            case CheckpointGraphContractKind.Reference:
                // References carry no length range, so both bounds must be zero.
                Require(contract.Minimum == 0 && contract.Maximum == 0 && contract.ReferenceSchemas.Count > 0 && contract.ReferenceSchemas.Count <= limits.MaximumSchemas && contract.Children.Count == 0, "reference-contract");
                var schemaKeys = new HashSet<string>(StringComparer.Ordinal); foreach (var key in contract.ReferenceSchemas) { Text(key, limits, "reference-schema-key"); Require(schemaKeys.Add(key), "duplicate-reference-schema"); }
                break;
            // A sequence's single child is the contract for every element.
            case CheckpointGraphContractKind.Sequence: Require(contract.Maximum <= limits.MaximumSequenceLength && contract.ReferenceSchemas.Count == 0 && contract.Children.Count == 1, "sequence-contract"); break;
            // A tuple is fixed-length with one child contract per position: three children require
            // Minimum and Maximum both 3.
            case CheckpointGraphContractKind.Tuple: Require(contract.Maximum <= limits.MaximumSequenceLength && contract.Minimum == contract.Maximum && contract.Maximum == contract.Children.Count && contract.ReferenceSchemas.Count == 0, "tuple-contract"); break;
            default: throw Error("unknown-contract");
        }
        // Children are checked after the parent's kind rules, one level deeper and against the
        // same shared count.
        foreach (var child in contract.Children) ValidateContract(child, limits, depth + 1, ref count);
    }
    private static void ValidateReferenceSchemas(CheckpointGraphContract contract, CheckpointGraphShape shape)
    { foreach (var key in contract.ReferenceSchemas) Require(shape.Schemas.ContainsKey(key), "reference-schema-missing"); foreach (var child in contract.Children) ValidateReferenceSchemas(child, shape); }
    private static void ValidateValue(CheckpointGraphValue value, CheckpointGraphContract contract, CheckpointGraphShape shape, CheckpointGraphLimits limits, int depth, ref int count, ref long scalarBytes)
    {
        Require(value != null && depth <= limits.MaximumDepth && ++count <= limits.MaximumValues, "value-limit");
        // A null value passes for any contract kind as long as the contract is nullable, and
        // nothing nested is checked.
        if (value.Kind == CheckpointGraphValueKind.Null) { Require(contract.Nullable, "unexpected-null"); return; }
        switch (contract.Kind)
        {
            // Besides each value's own length range, the running total across the graph must stay
            // within MaximumScalarBytes. Values of 600 and 500 bytes fail a limit of 1000.
            case CheckpointGraphContractKind.Bytes: Require(value.Kind == CheckpointGraphValueKind.Bytes && value.Bytes.Length >= contract.Minimum && value.Bytes.Length <= contract.Maximum, "byte-value-shape"); scalarBytes += value.Bytes.Length; Require(scalarBytes <= limits.MaximumScalarBytes, "scalar-byte-budget"); break;
            case CheckpointGraphContractKind.Reference:
                // The target must exist, and its node's schema must be one the contract allows.
                Require(value.Kind == CheckpointGraphValueKind.Reference && shape.Nodes.TryGetValue(value.ReferenceId, out _), "reference-missing");
                Require(contract.ReferenceSchemas.Contains(shape.Nodes[value.ReferenceId].SchemaKey), "reference-type-mismatch");
                break;
            case CheckpointGraphContractKind.Sequence:
            case CheckpointGraphContractKind.Tuple:
                Require(value.Kind == CheckpointGraphValueKind.Sequence && value.Elements.Count >= contract.Minimum && value.Elements.Count <= contract.Maximum, "sequence-value-shape");
                // Sequence elements all use the single child contract, while tuple element i uses
                // child i. That index is in range because a tuple's length equals its child count.
                for (var index = 0; index < value.Elements.Count; index++) ValidateValue(value.Elements[index], contract.Children[contract.Kind == CheckpointGraphContractKind.Sequence ? 0 : index], shape, limits, depth + 1, ref count, ref scalarBytes);
                break;
            default: throw Error("unknown-value-contract");
        }
    }
    /// <summary>
    /// Yields a value's own reference id, then ids from nested elements depth-first. Repeated ids
    /// are yielded as often as they occur.
    /// </summary>
    internal static IEnumerable<uint> References(CheckpointGraphValue value)
    {
        if (value.Kind == CheckpointGraphValueKind.Reference) yield return value.ReferenceId;
        foreach (var child in value.Elements) foreach (var id in References(child)) yield return id;
    }
    /// <summary>
    /// Field order counts, so the same fields in a different order make a different schema.
    /// </summary>
    internal static bool SameSchema(CheckpointGraphSchema left, CheckpointGraphSchema right)
    {
        if (left.Key != right.Key || left.Fields.Count != right.Fields.Count) return false;
        for (var index = 0; index < left.Fields.Count; index++)
            if (left.Fields[index].Key != right.Fields[index].Key || left.Fields[index].ReadOnly != right.Fields[index].ReadOnly || !SameContract(left.Fields[index].Contract, right.Fields[index].Contract)) return false;
        return true;
    }
    /// <summary>
    /// Reference schema lists compare as sorted sequences, so their order does not matter. Children
    /// compare position by position.
    /// </summary>
    private static bool SameContract(CheckpointGraphContract left, CheckpointGraphContract right) =>
        left.Key == right.Key && left.Kind == right.Kind && left.Nullable == right.Nullable && left.Minimum == right.Minimum && left.Maximum == right.Maximum
        && left.ReferenceSchemas.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(right.ReferenceSchemas.OrderBy(x => x, StringComparer.Ordinal))
        && left.Children.Count == right.Children.Count && left.Children.Zip(right.Children, SameContract).All(x => x);
}
