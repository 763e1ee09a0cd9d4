/*
 * Defines an in-memory checkpoint graph (schemas with typed field contracts, nodes holding values,
 * root ids and operations) and a binary codec that writes and reads it. Write validates the
 * document and writes an ASCII magic and a version number. It then streams the body through a
 * counting SHA-256 stream and ends with the body length and digest. Read mirrors that layout: it
 * charges each declared count, string, nested contract and value against CheckpointGraphLimits and
 * a per-read budget before allocating, checks the trailer, rejects trailing bytes and validates
 * the rebuilt document. Resolved and live value types wrap values for consumers that map reference
 * ids to objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PeakPacketReplay.Core
{
    /// <summary>
    /// Tags the shape a contract describes; WriteContract stores the member as a single byte, so
    /// its numeric order is part of the file layout.
    /// </summary>
    public enum CheckpointGraphContractKind { Bytes, Reference, Sequence, Tuple }

    /// <summary>
    /// Tags each stored value; WriteValue and ReadValue use the numeric value as the one-byte tag
    /// in front of every value, so reordering members changes the format.
    /// </summary>
    public enum CheckpointGraphValueKind { Null, Bytes, Reference, Sequence }

    // Describes the value shape of one field.
    public sealed class CheckpointGraphContract
    {
        public string Key { get; }
        public CheckpointGraphContractKind Kind { get; }
        public bool Nullable { get; }
        /// <summary>
        /// Minimum and Maximum are length bounds for byte and sequence contracts; Reference
        /// contracts store 0 for both, and Tuple stores its element count in both.
        /// </summary>
        public int Minimum { get; }
        public int Maximum { get; }
        public IReadOnlyList<string> ReferenceSchemas { get; }
        public IReadOnlyList<CheckpointGraphContract> Children { get; }

        /// <summary>
        /// Copies both enumerables into fresh read-only arrays so later changes to the caller's
        /// collections do not reach the contract; a null key is rejected.
        /// </summary>
        internal CheckpointGraphContract(
            string key, CheckpointGraphContractKind kind, bool nullable, int minimum, int maximum,
            IEnumerable<string> referenceSchemas, IEnumerable<CheckpointGraphContract> children)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Kind = kind;
            Nullable = nullable;
            Minimum = minimum;
            Maximum = maximum;
            ReferenceSchemas = Array.AsReadOnly(referenceSchemas.ToArray());
            Children = Array.AsReadOnly(children.ToArray());
        }

        /// <summary>
        /// Fixed-length byte contract: delegates to ByteRange with the same value as both bounds,
        /// so Bytes("k", 16) yields Minimum 16 and Maximum 16.
        /// </summary>
        public static CheckpointGraphContract Bytes(
            string encoding, int length, bool nullable = false) => ByteRange(encoding, length, length, nullable);

        public static CheckpointGraphContract ByteRange(
            string encoding, int minimum, int maximum, bool nullable = false) =>
            new CheckpointGraphContract(
                encoding, CheckpointGraphContractKind.Bytes, nullable, minimum, maximum,
                Array.Empty<string>(), Array.Empty<CheckpointGraphContract>());

        /// <summary>
        /// Reference contract listing the schema keys a referenced node may use; bounds are fixed
        /// at zero and the schemas array is copied by the constructor.
        /// </summary>
        public static CheckpointGraphContract Reference(
            string encoding, bool nullable, params string[] schemas) =>
            new CheckpointGraphContract(
                encoding, CheckpointGraphContractKind.Reference, nullable, 0, 0, schemas,
                Array.Empty<CheckpointGraphContract>());

        /// <summary>
        /// Sequence contract with a single child describing every element; minimum and maximum
        /// bound the element count.
        /// </summary>
        public static CheckpointGraphContract Sequence(
            string encoding, CheckpointGraphContract element, int minimum, int maximum, bool nullable = false) =>
            new CheckpointGraphContract(
                encoding, CheckpointGraphContractKind.Sequence, nullable, minimum, maximum,
                Array.Empty<string>(), new[] { element });

        /// <summary>
        /// Tuple contract whose children give positional element contracts; it is never nullable
        /// and both bounds equal the element count, so three elements give Minimum 3 and Maximum 3.
        /// </summary>
        public static CheckpointGraphContract Tuple(
            string encoding, params CheckpointGraphContract[] elements) =>
            new CheckpointGraphContract(
                encoding, CheckpointGraphContractKind.Tuple, false, elements.Length, elements.Length,
                Array.Empty<string>(), elements);
    }

    /// <summary>
    /// Named slot in a schema pairing a key with its value contract; ReadOnly is carried through
    /// the codec as one boolean byte.
    /// </summary>
    public sealed class CheckpointGraphField
    {
        public string Key { get; }
        public bool ReadOnly { get; }
        public CheckpointGraphContract Contract { get; }

        public CheckpointGraphField(string key, CheckpointGraphContract contract, bool readOnly = false)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Contract = contract ?? throw new ArgumentNullException(nameof(contract));
            ReadOnly = readOnly;
        }
    }

    /// <summary>
    /// Ordered list of fields under a key; the params array is cloned so the caller can reuse it.
    /// Field order is preserved on write, unlike schema order, which is sorted by key.
    /// </summary>
    public sealed class CheckpointGraphSchema
    {
        public string Key { get; }
        public IReadOnlyList<CheckpointGraphField> Fields { get; }

        public CheckpointGraphSchema(string key, params CheckpointGraphField[] fields)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Fields = Array.AsReadOnly((CheckpointGraphField[])fields.Clone());
        }
    }

    /// <summary>
    /// Immutable stored value: null, a byte payload, a reference to a node id, or a sequence of
    /// nested values. Only the members matching Kind carry data; the others hold empty arrays or
    /// zero.
    /// </summary>
    public sealed class CheckpointGraphValue
    {
        /// <summary>
        /// Shared instance that ReadValue returns for every decoded null value.
        /// </summary>
        public static readonly CheckpointGraphValue Null =
            new CheckpointGraphValue(
                CheckpointGraphValueKind.Null, Array.Empty<byte>(), 0, Array.Empty<CheckpointGraphValue>());

        /// <summary>
        /// Private buffer exposed only as ReadOnlyMemory through Bytes, so callers cannot write to
        /// it through this type.
        /// </summary>
        private readonly byte[] bytes;

        public CheckpointGraphValueKind Kind { get; }
        public uint ReferenceId { get; }
        public ReadOnlyMemory<byte> Bytes => bytes;
        public IReadOnlyList<CheckpointGraphValue> Elements { get; }

        private CheckpointGraphValue(
            CheckpointGraphValueKind kind, byte[] bytes, uint reference, CheckpointGraphValue[] elements)
        {
            Kind = kind;
            this.bytes = bytes;
            ReferenceId = reference;
            Elements = Array.AsReadOnly(elements);
        }

        /// <summary>
        /// Public factories clone the supplied array, so later edits by the caller do not change
        /// the value.
        /// </summary>
        public static CheckpointGraphValue Data(byte[] bytes) =>
            new CheckpointGraphValue(
                CheckpointGraphValueKind.Bytes, (byte[])bytes.Clone(), 0, Array.Empty<CheckpointGraphValue>());

        public static CheckpointGraphValue Reference(uint id) =>
            new CheckpointGraphValue(
                CheckpointGraphValueKind.Reference, Array.Empty<byte>(), id,
                Array.Empty<CheckpointGraphValue>());

        public static CheckpointGraphValue Sequence(params CheckpointGraphValue[] elements) =>
            new CheckpointGraphValue(
                CheckpointGraphValueKind.Sequence, Array.Empty<byte>(), 0,
                (CheckpointGraphValue[])elements.Clone());

        // Internal factories own an already-copied/detached canonical buffer.
        internal static CheckpointGraphValue OwnedData(byte[] bytes) =>
            new CheckpointGraphValue(
                CheckpointGraphValueKind.Bytes, bytes, 0, Array.Empty<CheckpointGraphValue>());

        /// <summary>
        /// Takes ownership of the elements array without cloning; ReadValue passes it an array
        /// built only for this value.
        /// </summary>
        internal static CheckpointGraphValue OwnedSequence(CheckpointGraphValue[] elements) =>
            new CheckpointGraphValue(
                CheckpointGraphValueKind.Sequence, Array.Empty<byte>(), 0, elements);
    }

    /// <summary>
    /// Optional descriptor attached to a node, made of three required strings; the codec writes it
    /// only when present, behind a boolean flag.
    /// </summary>
    public sealed class CheckpointGraphBinding
    {
        public string Kind { get; }
        public string Scope { get; }
        public string Key { get; }

        public CheckpointGraphBinding(string kind, string scope, string key)
        {
            Kind = kind ?? throw new ArgumentNullException(nameof(kind));
            Scope = scope ?? throw new ArgumentNullException(nameof(scope));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
    }

    /// <summary>
    /// Graph node: an id, the key of its schema, an optional binding and one value per stored slot.
    /// Values are cloned from the params array.
    /// </summary>
    public sealed class CheckpointGraphNode
    {
        public uint Id { get; }
        public string SchemaKey { get; }
        public CheckpointGraphBinding Binding { get; }
        public IReadOnlyList<CheckpointGraphValue> Values { get; }

        public CheckpointGraphNode(
            uint id, string schemaKey, CheckpointGraphBinding binding, params CheckpointGraphValue[] values)
        {
            Id = id;
            SchemaKey = schemaKey ?? throw new ArgumentNullException(nameof(schemaKey));
            // Binding is not null-checked: null means the node has no binding, and Write then
            // emits a false flag.
            Binding = binding;
            Values = Array.AsReadOnly((CheckpointGraphValue[])values.Clone());
        }
    }

    /// <summary>
    /// Pairs an owner node id with a field index; operations keep their list order through Write
    /// and Read, unlike nodes and roots, which are written sorted.
    /// </summary>
    public readonly struct CheckpointGraphOperation
    {
        public uint OwnerId { get; }
        public int FieldIndex { get; }

        public CheckpointGraphOperation(uint ownerId, int fieldIndex)
        {
            OwnerId = ownerId;
            FieldIndex = fieldIndex;
        }
    }

    /// <summary>
    /// Identifying strings written first in the body; the constructor stores them as given, without
    /// null checks.
    /// </summary>
    public sealed class CheckpointGraphContext
    {
        public string RecordingSha256 { get; }
        public string RuntimeFingerprint { get; }
        public string WorldEpoch { get; }

        public CheckpointGraphContext(
            string recordingSha256, string runtimeFingerprint, string worldEpoch)
        {
            RecordingSha256 = recordingSha256;
            RuntimeFingerprint = runtimeFingerprint;
            WorldEpoch = worldEpoch;
        }
    }

    /// <summary>
    /// Whole checkpoint: context, a record cursor and a time in ticks, plus schemas, nodes, roots
    /// and operations, each snapshotted into a read-only array at construction.
    /// </summary>
    public sealed class CheckpointGraphDocument
    {
        public CheckpointGraphContext Context { get; }
        public long RecordCursor { get; }
        public long TimeTicks { get; }
        public IReadOnlyList<CheckpointGraphSchema> Schemas { get; }
        public IReadOnlyList<CheckpointGraphNode> Nodes { get; }
        public IReadOnlyList<uint> Roots { get; }
        public IReadOnlyList<CheckpointGraphOperation> Operations { get; }

        public CheckpointGraphDocument(
            CheckpointGraphContext context, long recordCursor, long timeTicks,
            IEnumerable<CheckpointGraphSchema> schemas, IEnumerable<CheckpointGraphNode> nodes,
            IEnumerable<uint> roots, IEnumerable<CheckpointGraphOperation> operations)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            RecordCursor = recordCursor;
            TimeTicks = timeTicks;
            Schemas = Array.AsReadOnly(schemas.ToArray());
            Nodes = Array.AsReadOnly(nodes.ToArray());
            Roots = Array.AsReadOnly(roots.ToArray());
            Operations = Array.AsReadOnly(operations.ToArray());
        }
    }

    /// <summary>
    /// Mutable caps applied by Write and Read; Read checks the limits object itself before using
    /// it. While reading, MaximumValues also bounds contract slots, and MaximumPayloadBytes caps
    /// the hashed body but not the header or trailer.
    /// </summary>
    public sealed class CheckpointGraphLimits
    {
        public int MaximumSchemas { get; set; } = 4096;
        public int MaximumFieldsPerSchema { get; set; } = 4096;
        public int MaximumNodes { get; set; } = 250000;
        public int MaximumOperations { get; set; } = 2000000;
        public int MaximumValues { get; set; } = 4000000;
        public int MaximumDepth { get; set; } = 64;
        public int MaximumSequenceLength { get; set; } = 1000000;
        public int MaximumStringBytes { get; set; } = 16384;
        public int MaximumScalarBytes { get; set; } = 128 * 1024 * 1024;
        public long MaximumPayloadBytes { get; set; } = 256L * 1024 * 1024;
    }

    /// <summary>
    /// View of a stored value that resolves references through a map from node id to object and
    /// through the shape's nodes; indexing and ReferencedField return new views sharing the same
    /// map and shape.
    /// </summary>
    public readonly struct CheckpointGraphResolvedValue
    {
        private readonly CheckpointGraphValue value;
        private readonly IReadOnlyDictionary<uint, object> objects;
        private readonly CheckpointGraphShape shape;

        internal CheckpointGraphResolvedValue(
            CheckpointGraphValue value, IReadOnlyDictionary<uint, object> objects,
            CheckpointGraphShape shape)
        { this.value = value; this.objects = objects; this.shape = shape; }

        public CheckpointGraphValueKind Kind => value.Kind;
        public ReadOnlyMemory<byte> Bytes => value.Bytes;

        /// <summary>
        /// Null kind yields null; Reference looks the id up in the objects map; any other kind
        /// throws.
        /// </summary>
        public object Reference => Kind == CheckpointGraphValueKind.Null ? null :
            Kind == CheckpointGraphValueKind.Reference ? objects[value.ReferenceId] :
            throw new InvalidOperationException("Value is not an object reference.");

        /// <summary>
        /// Element count of a sequence; zero for other kinds, whose element arrays are empty.
        /// </summary>
        public int Count => value.Elements.Count;

        /// <summary>
        /// Wraps the element at index; an index outside the element list throws from the underlying
        /// read-only list.
        /// </summary>
        public CheckpointGraphResolvedValue this[int index] =>
            new CheckpointGraphResolvedValue(value.Elements[index], objects, shape);

        // Schema of the object referenced by this value; throws if not a reference.
        public string ReferenceSchemaKey =>
            Kind == CheckpointGraphValueKind.Reference
                ? shape.Nodes[value.ReferenceId].SchemaKey
                : throw new InvalidOperationException("Value is not an object reference.");

        // Field by index from the node referenced by this value.
        public CheckpointGraphResolvedValue ReferencedField(int index) =>
            Kind == CheckpointGraphValueKind.Reference
                ? new CheckpointGraphResolvedValue(
                    shape.Nodes[value.ReferenceId].Values[index], objects, shape)
                : throw new InvalidOperationException("Value is not an object reference.");
    }
    // Argument value whose reference variants are live objects.
    public sealed class CheckpointGraphLiveValue
    {
        /// <summary>
        /// Backing array for Bytes; Data stores a clone, so the caller's array stays independent of
        /// this value.
        /// </summary>
        private readonly byte[] bytes;
        public static readonly CheckpointGraphLiveValue Null =
            new CheckpointGraphLiveValue(
                CheckpointGraphValueKind.Null, Array.Empty<byte>(), null,
                Array.Empty<CheckpointGraphLiveValue>());

        public CheckpointGraphValueKind Kind { get; }
        public ReadOnlyMemory<byte> Bytes => bytes;
        public object Reference { get; }
        public IReadOnlyList<CheckpointGraphLiveValue> Elements { get; }

        private CheckpointGraphLiveValue(
            CheckpointGraphValueKind kind, byte[] bytes, object reference,
            CheckpointGraphLiveValue[] elements)
        { Kind = kind; this.bytes = bytes; Reference = reference;
            Elements = Array.AsReadOnly(elements); }

        public static CheckpointGraphLiveValue Data(byte[] bytes) =>
            new CheckpointGraphLiveValue(
                CheckpointGraphValueKind.Bytes, (byte[])bytes.Clone(), null,
                Array.Empty<CheckpointGraphLiveValue>());

        /// <summary>
        /// Maps a null object to the shared Null instance, so a Reference-kind live value always
        /// carries a non-null object.
        /// </summary>
        public static CheckpointGraphLiveValue Object(object value) =>
            value == null ? Null : new CheckpointGraphLiveValue(
                CheckpointGraphValueKind.Reference, Array.Empty<byte>(), value,
                Array.Empty<CheckpointGraphLiveValue>());

        /// <summary>
        /// Clones the params array; the element values themselves are shared, not copied.
        /// </summary>
        public static CheckpointGraphLiveValue Sequence(
            params CheckpointGraphLiveValue[] elements) =>
            new CheckpointGraphLiveValue(
                CheckpointGraphValueKind.Sequence, Array.Empty<byte>(), null,
                (CheckpointGraphLiveValue[])elements.Clone());
    }

    /// <summary>
    /// Binary layout: an 8-byte magic, uint32 version 1, the hashed body, then an int64 body length
    /// and a 32-byte SHA-256 digest of the body. Integers use BinaryWriter's little-endian
    /// encoding, and strings are an int32 length followed by UTF-8 bytes.
    /// </summary>
    public static class CheckpointGraphCodec
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("PKCPG001");

        /// <summary>
        /// Reads exactly count bytes. When the reader sits on the hashed body, the request is first
        /// checked against the remaining payload budget, so an oversized declared length fails
        /// before ReadBytes allocates a buffer for it.
        /// </summary>
        private static byte[] ReadBytes(BinaryReader reader, int count)
        {
            if (reader.BaseStream is HashedStream hashed)
            {
                CheckpointGraphValidation.Require(count <= hashed.Remaining, "declared-bytes-exceed-payload-budget");
            }
            // BinaryReader.ReadBytes may return short for a truncated stream: exact or EOF.
            var bytes = reader.ReadBytes(count);
            if (bytes.Length != count) { throw new EndOfStreamException(); }
            return bytes;
        }

        /// <summary>
        /// Reads an int32 count and rejects negatives and values above maximum. On the hashed body
        /// it also rejects counts greater than the bytes left in the budget; with 100 bytes
        /// remaining, a declared count of 101 fails.
        /// </summary>
        private static int Count(BinaryReader reader, int maximum)
        {
            var count = reader.ReadInt32();
            CheckpointGraphValidation.Require(count >= 0 && count <= maximum, "declared-count-limit");
            // No declared count may exceed the remaining payload budget.
            if (reader.BaseStream is HashedStream hashed)
            {
                CheckpointGraphValidation.Require(count <= hashed.Remaining, "declared-count-exceeds-payload-budget");
            }
            return count;
        }

        /// <summary>
        /// Validates the document first, so nothing is written for an invalid graph. Header bytes
        /// go straight to output, the body goes through a HashedStream capped at
        /// MaximumPayloadBytes, and the trailer is written to output after the hash is finished.
        /// </summary>
        public static void Write(Stream output, CheckpointGraphDocument graph,
            CheckpointGraphLimits limits = null)
        {
            limits ??= new CheckpointGraphLimits();
            CheckpointGraphValidation.Validate(graph, limits);
            using var writer = new BinaryWriter(
                output, CheckpointGraphValidation.Utf8, leaveOpen: true);
            writer.Write(Magic);
            writer.Write((uint)1);
            // Flushes the header before body bytes are written to the same output through the
            // hashed stream, keeping the header ahead of them.
            writer.Flush();
            using var hashed = new HashedStream(output, limits.MaximumPayloadBytes, false);
            using var body = new BinaryWriter(
                hashed, CheckpointGraphValidation.Utf8, leaveOpen: true);
            WriteString(body, graph.Context.RecordingSha256);
            WriteString(body, graph.Context.RuntimeFingerprint);
            WriteString(body, graph.Context.WorldEpoch);
            body.Write(graph.RecordCursor); body.Write(graph.TimeTicks);
            body.Write(graph.Schemas.Count);
            // Schemas are written in ordinal key order, and nodes and roots in ascending order, so
            // the same graph encodes to the same bytes whatever its list order; fields, values and
            // operations keep their given order.
            foreach (var schema in graph.Schemas.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                WriteString(body, schema.Key); body.Write(schema.Fields.Count);
                foreach (var field in schema.Fields)
                {
                    WriteString(body, field.Key); body.Write(field.ReadOnly);
                    WriteContract(body, field.Contract);
                }
            }
            body.Write(graph.Nodes.Count);
            foreach (var node in graph.Nodes.OrderBy(x => x.Id))
            {
                body.Write(node.Id);
                WriteString(body, node.SchemaKey);
                // Presence flag for the optional binding; Read reads it with ReadBoolean and reads
                // the three strings only when it is true.
                body.Write(node.Binding != null);
                if (node.Binding != null)
                {
                    WriteString(body, node.Binding.Kind); WriteString(body, node.Binding.Scope);
                    WriteString(body, node.Binding.Key);
                }
                body.Write(node.Values.Count);
                foreach (var value in node.Values) { WriteValue(body, value); }
            }
            body.Write(graph.Roots.Count);
            foreach (var id in graph.Roots.OrderBy(x => x)) { body.Write(id); }
            body.Write(graph.Operations.Count);
            foreach (var operation in graph.Operations)
            {
                body.Write(operation.OwnerId); body.Write(operation.FieldIndex);
            }
            // Pushes body writes into the hashed stream before the digest is taken; once
            // FinishHash runs, any further write through it throws.
            body.Flush();
            var digest = hashed.FinishHash();
            // Trailer outside the hash: the body byte count as int64, then the 32-byte digest.
            writer.Write(hashed.Count); writer.Write(digest);
            writer.Flush();
        }

        /// <summary>
        /// Reads the header, then the body through a HashedStream that counts and hashes every byte
        /// and caps them at MaximumPayloadBytes. Each count, string and nested structure is checked
        /// against the limits and the ReadBudget when it is reached, so malformed input fails
        /// before large allocations.
        /// </summary>
        public static CheckpointGraphDocument Read(
            Stream input, CheckpointGraphLimits limits = null)
        {
            limits ??= new CheckpointGraphLimits();
            // Checks the limits object itself before any value from it is used to bound reads.
            CheckpointGraphValidation.Limits(limits);
            try
            {
                using var reader = new BinaryReader(
                    input, CheckpointGraphValidation.Utf8, leaveOpen: true);
                CheckpointGraphValidation.Require(Magic.SequenceEqual(ReadBytes(reader, Magic.Length)) &&
                    reader.ReadUInt32() == 1, "unsupported-format");
                // Body reads go through this stream, so the trailer read later with the outer
                // reader is neither hashed nor counted.
                using var hashed = new HashedStream(input, limits.MaximumPayloadBytes, true);
                using var body = new BinaryReader(
                    hashed, CheckpointGraphValidation.Utf8, leaveOpen: true);
                // Keeps totals across all schemas and nodes of this one read, so many individually
                // small parts cannot add up past the limits.
                var budget = new ReadBudget(limits);
                var context = new CheckpointGraphContext(
                    ReadString(body, limits), ReadString(body, limits), ReadString(body, limits));
                var recordCursor = body.ReadInt64(); var timeTicks = body.ReadInt64();
                var schemas = new CheckpointGraphSchema[Count(body, limits.MaximumSchemas)];
                for (var s = 0; s < schemas.Length; s++)
                {
                    var key = ReadString(body, limits);
                    var fieldCount = Count(body, limits.MaximumFieldsPerSchema);
                    // Reserves one contract slot per declared field before the array is allocated;
                    // ReadContract then also counts each contract it actually reads.
                    budget.ReserveContracts(fieldCount);
                    var fields = new CheckpointGraphField[fieldCount];
                    for (var field = 0; field < fields.Length; field++)
                    {
                        var fieldKey = ReadString(body, limits); var readOnly = ReadBoolean(body);
                        fields[field] = new CheckpointGraphField(
                            fieldKey, ReadContract(body, budget, 0), readOnly);
                    }
                    schemas[s] = new CheckpointGraphSchema(key, fields);
                }
                var nodes = new CheckpointGraphNode[Count(body, limits.MaximumNodes)];
                for (var n = 0; n < nodes.Length; n++)
                {
                    var id = body.ReadUInt32(); var schemaKey = ReadString(body, limits);
                    CheckpointGraphBinding binding = null;
                    if (ReadBoolean(body)) {
                        binding = new CheckpointGraphBinding(
                            ReadString(body, limits), ReadString(body, limits),
                            ReadString(body, limits)); }
                    // A node's value count is bounded by MaximumFieldsPerSchema, the same cap used
                    // for a schema's field count.
                    var valueCount = Count(body, limits.MaximumFieldsPerSchema);
                    budget.ReserveValues(valueCount);
                    var values = new CheckpointGraphValue[valueCount];
                    for (var v = 0; v < values.Length; v++) {
                        values[v] = ReadValue(body, budget, 0); }
                    nodes[n] = new CheckpointGraphNode(id, schemaKey, binding, values);
                }
                // Roots share the node count limit.
                var roots = new uint[Count(body, limits.MaximumNodes)];
                for (var r = 0; r < roots.Length; r++) { roots[r] = body.ReadUInt32(); }
                var operations = new CheckpointGraphOperation[
                    Count(body, limits.MaximumOperations)];
                for (var o = 0; o < operations.Length; o++)
                {
                    operations[o] = new CheckpointGraphOperation(
                        body.ReadUInt32(), body.ReadInt32());
                }
                // The digest covers exactly the bytes read through the hashed body, ending after
                // the last operation.
                var digest = hashed.FinishHash();
                var length = reader.ReadInt64(); var expected = ReadBytes(reader, 32);
                // The stored length must equal the bytes hashed and the digests must match; for a
                // 1,000-byte body, the trailer must hold 1000 and the SHA-256 of those bytes.
                CheckpointGraphValidation.Require(length == hashed.Count && EqualDigest(expected, digest),
                    "checksum-mismatch");
                // Any byte after the trailer counts as extra data and fails the read.
                CheckpointGraphValidation.Require(input.ReadByte() == -1, "trailing-data");
                var document = new CheckpointGraphDocument(
                    context, recordCursor, timeTicks, schemas, nodes, roots, operations);
                // Validation runs on the rebuilt document after the checksum passes, using the
                // same Validate call and limits that Write applies.
                CheckpointGraphValidation.Validate(document, limits); return document;
            }
            catch (EndOfStreamException) { throw CheckpointGraphValidation.Error("truncated-data"); }
            catch (DecoderFallbackException)
            {
                // Short reads raise EndOfStreamException, reported as truncated-data; a
                // DecoderFallbackException from the shared Utf8 encoding is reported as
                // invalid-utf8.
                throw CheckpointGraphValidation.Error("invalid-utf8");
            }
        }

        /// <summary>
        /// Compares digests without stopping at the first difference. The lengths are XORed into
        /// the result, then every byte pair over the shorter length is XORed and ORed in. Two equal
        /// 32-byte digests leave 0, and any differing byte or length leaves a nonzero result.
        /// </summary>
        private static bool EqualDigest(byte[] left, byte[] right)
        {
            var difference = left.Length ^ right.Length;
            for (var i = 0; i < Math.Min(left.Length, right.Length); ++i)
            {
                difference |= left[i] ^ right[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Writes the UTF-8 byte length as int32, then the bytes; ReadString reverses this under
        /// the MaximumStringBytes cap.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string text)
        {
            var bytes = CheckpointGraphValidation.Utf8.GetBytes(text);
            writer.Write(bytes.Length); writer.Write(bytes);
        }

        /// <summary>
        /// The length comes from Count, so it is capped by MaximumStringBytes and, on the body, by
        /// the remaining payload; ReadBytes then returns exactly that many bytes or throws.
        /// </summary>
        private static string ReadString(
            BinaryReader reader, CheckpointGraphLimits limits)
        {
            return CheckpointGraphValidation.Utf8.GetString(
                ReadBytes(reader, Count(reader, limits.MaximumStringBytes)));
        }

        /// <summary>
        /// Accepts only 0 or 1; any other byte fails instead of reading as true, so each boolean
        /// has exactly one encoding.
        /// </summary>
        private static bool ReadBoolean(BinaryReader reader)
        {
            var value = reader.ReadByte();
            CheckpointGraphValidation.Require(value <= 1, "invalid-boolean");
            return value == 1;
        }

        /// <summary>
        /// Running totals for one Read call. Contracts and Values count items actually read, and
        /// the reserved totals count declared slots before arrays are allocated. ScalarBytes sums
        /// byte payload lengths. Both contract totals and both value totals are checked against
        /// MaximumValues.
        /// </summary>
        private sealed class ReadBudget
        {
            internal readonly CheckpointGraphLimits Limits;
            internal int Contracts; internal int Values;
            private long reservedContracts;
            private long reservedValues;
            internal long ScalarBytes;

            internal ReadBudget(CheckpointGraphLimits limits) { Limits = limits; }

            /// <summary>
            /// Sums in long, so many int32 reservations cannot overflow before the comparison.
            /// </summary>
            internal void ReserveContracts(int count)
            {
                reservedContracts += count;
                CheckpointGraphValidation.Require(reservedContracts <= Limits.MaximumValues, "contract-slot-budget");
            }

            internal void ReserveValues(int count)
            {
                reservedValues += count;
                CheckpointGraphValidation.Require(reservedValues <= Limits.MaximumValues, "value-slot-budget");
            }
        }

        /// <summary>
        /// Writes the key, kind byte, nullable flag and bounds, then the reference schemas in
        /// ordinal order, then each child recursively in its given order.
        /// </summary>
        private static void WriteContract(BinaryWriter writer, CheckpointGraphContract contract)
        {
            WriteString(writer, contract.Key); writer.Write((byte)contract.Kind);
            writer.Write(contract.Nullable); writer.Write(contract.Minimum);
            writer.Write(contract.Maximum); writer.Write(contract.ReferenceSchemas.Count);
            foreach (var schema in contract.ReferenceSchemas.OrderBy(x => x, StringComparer.Ordinal))
            {
                WriteString(writer, schema);
            }
            writer.Write(contract.Children.Count);
            foreach (var child in contract.Children) { WriteContract(writer, child); }
        }

        /// <summary>
        /// Depth grows by one per nesting level and is checked before anything else is read, so a
        /// contract nested deeper than MaximumDepth fails at that level; each call also counts one
        /// contract against MaximumValues.
        /// </summary>
        private static CheckpointGraphContract ReadContract(
            BinaryReader reader, ReadBudget budget, int depth)
        {
            CheckpointGraphValidation.Require(depth <= budget.Limits.MaximumDepth && ++budget.Contracts <=
                budget.Limits.MaximumValues, "contract-read-budget");
            var key = ReadString(reader, budget.Limits);
            var kind = (CheckpointGraphContractKind)reader.ReadByte();
            var nullable = ReadBoolean(reader);
            var minimum = reader.ReadInt32(); var maximum = reader.ReadInt32();
            var references = new string[Count(reader, budget.Limits.MaximumSchemas)];
            for (var i = 0; i < references.Length; ++i)
            {
                references[i] = ReadString(reader, budget.Limits);
            }
            // Children are bounded by MaximumSequenceLength and reserved before their array is
            // allocated.
            var childCount = Count(reader, budget.Limits.MaximumSequenceLength);
            budget.ReserveContracts(childCount);
            var children = new CheckpointGraphContract[childCount];
            for (var i = 0; i < children.Length; ++i)
            {
                children[i] = ReadContract(reader, budget, depth + 1);
            }
            return new CheckpointGraphContract(
                key, kind, nullable, minimum, maximum, references, children);
        }

        /// <summary>
        /// Writes a one-byte kind tag, then the payload: nothing for Null, an int32 length and the
        /// bytes, a uint32 id, or an int32 count followed by each element.
        /// </summary>
        private static void WriteValue(BinaryWriter writer, CheckpointGraphValue value)
        {
            writer.Write((byte)value.Kind);
            switch (value.Kind)
            {
                case CheckpointGraphValueKind.Null: break;
                case CheckpointGraphValueKind.Bytes:
                    writer.Write(value.Bytes.Length); writer.Write(value.Bytes.Span);
                    break;
                case CheckpointGraphValueKind.Reference:
                    writer.Write(value.ReferenceId); break;
                case CheckpointGraphValueKind.Sequence:
                    writer.Write(value.Elements.Count);
                    foreach (var element in value.Elements) { WriteValue(writer, element); }
                    break;
                default: throw CheckpointGraphValidation.Error("unknown-value-kind");
            }
        }

        /// <summary>
        /// Mirrors WriteValue. Each call counts one value and checks depth; under default limits, a
        /// value at depth 65, reached through 65 enclosing sequences, fails on its own read.
        /// </summary>
        private static CheckpointGraphValue ReadValue(
            BinaryReader reader, ReadBudget budget, int depth)
        {
            CheckpointGraphValidation.Require(depth <= budget.Limits.MaximumDepth &&
                ++budget.Values <= budget.Limits.MaximumValues, "value-read-budget");
            var kind = (CheckpointGraphValueKind)reader.ReadByte();
            switch (kind)
            {
                case CheckpointGraphValueKind.Null: return CheckpointGraphValue.Null;
                case CheckpointGraphValueKind.Reference:
                    return CheckpointGraphValue.Reference(reader.ReadUInt32());
                case CheckpointGraphValueKind.Bytes:
                {
                    // Each payload is capped on its own, and the sum across the whole read is
                    // capped too, both by MaximumScalarBytes; two 100 MiB payloads fail under the
                    // 128 MiB default even though each passes alone.
                    var length = Count(reader, budget.Limits.MaximumScalarBytes);
                    budget.ScalarBytes += length;
                    CheckpointGraphValidation.Require(budget.ScalarBytes <= budget.Limits.MaximumScalarBytes,
                        "scalar-read-budget");
                    // ReadBytes returns a fresh array, so ownership passes to the value without
                    // another copy.
                    return CheckpointGraphValue.OwnedData(ReadBytes(reader, length));
                }
                case CheckpointGraphValueKind.Sequence:
                {
                    var count = Count(reader, budget.Limits.MaximumSequenceLength);
                    // Declared elements are reserved before allocation; each element read then
                    // also counts itself through the check at the top.
                    budget.ReserveValues(count);
                    var elements = new CheckpointGraphValue[count];
                    for (var i = 0; i < elements.Length; i++) {
                        elements[i] = ReadValue(reader, budget, depth + 1); }
                    return CheckpointGraphValue.OwnedSequence(elements);
                }
                default: throw CheckpointGraphValidation.Error("unknown-value-kind");
            }
        }

        /// <summary>
        /// Pass-through stream that counts and SHA-256-hashes every byte read or written and fails
        /// once the total would exceed maximum. It works in one direction only and cannot seek, and
        /// disposing it releases only the hash, leaving the inner stream open.
        /// </summary>
        private sealed class HashedStream : Stream
        {
            private readonly Stream inner;
            private readonly long maximum;
            private readonly bool reading;
            private readonly IncrementalHash hash =
                IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            private bool finished;

            internal long Count { get; private set; }
            internal long Remaining => maximum - Count;

            internal HashedStream(Stream inner, long maximum, bool reading)
            { this.inner = inner; this.maximum = maximum; this.reading = reading; }

            /// <summary>
            /// Checks the limit before counting, so a chunk that would pass maximum throws without
            /// being counted or hashed; after FinishHash, any further byte throws.
            /// </summary>
            private void Account(ReadOnlySpan<byte> bytes)
            {
                if (finished) { throw new InvalidOperationException("Hash already completed."); }
                CheckpointGraphValidation.Require(bytes.Length <= maximum - Count, "payload-byte-limit");
                Count += bytes.Length; hash.AppendData(bytes);
            }

            /// <summary>
            /// Callable once: it marks the stream finished and returns the 32-byte SHA-256 of
            /// everything accounted.
            /// </summary>
            internal byte[] FinishHash()
            {
                if (finished) { throw new InvalidOperationException(); }
                finished = true; return hash.GetHashAndReset();
            }

            /// <summary>
            /// Accounts only the bytes the inner stream actually returned, which may be fewer than
            /// requested; a zero-length read adds nothing.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                var result = inner.Read(buffer, offset, count);
                Account(new ReadOnlySpan<byte>(buffer, offset, result));
                return result;
            }

            public override int Read(Span<byte> buffer)
            {
                var result = inner.Read(buffer);
                Account(buffer[..result]); return result;
            }

            /// <summary>
            /// Routes through Read(Span), so a single byte is counted and hashed like any other;
            /// returns -1 at end of stream.
            /// </summary>
            public override int ReadByte()
            {
                Span<byte> single = stackalloc byte[1];
                return Read(single) == 0 ? -1 : single[0];
            }

            /// <summary>
            /// Accounts before forwarding, so bytes over the limit never reach the inner stream.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                Account(new ReadOnlySpan<byte>(buffer, offset, count));
                inner.Write(buffer, offset, count);
            }

            public override void Write(ReadOnlySpan<byte> buffer)
            { Account(buffer); inner.Write(buffer); }

            public override void WriteByte(byte value)
            {
                Span<byte> single = stackalloc byte[1] { value };
                Write(single);
            }

            public override bool CanRead => reading;
            public override bool CanWrite => !reading;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            /// <summary>
            /// Position reports the bytes accounted so far; setting it is unsupported, since the
            /// hash must see one contiguous run of bytes.
            /// </summary>
            public override long Position { get => Count; set => throw new NotSupportedException(); }
            public override void Flush() => inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) =>
                throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            protected override void Dispose(bool disposing)
            {
                if (disposing) { hash.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
