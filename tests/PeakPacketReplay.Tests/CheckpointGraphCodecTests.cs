/*
 * Checks that CheckpointGraphCodec writes and reads a checkpoint graph document byte for byte.
 * Read must reject tampered bytes and Write must reject invalid documents, and every refusal is an
 * InvalidDataException whose message is "checkpoint-graph:" followed by a code.
 */
using System.IO;
using PeakPacketReplay.Core;
using Xunit;

namespace PeakPacketReplay.Tests;

public class CheckpointGraphCodecTests
{
    /// <summary>
    /// Encodes a document into a fresh memory stream and returns the bytes.
    /// </summary>
    private static byte[] Bytes(CheckpointGraphDocument document)
    {
        var stream = new MemoryStream();
        CheckpointGraphCodec.Write(stream, document);
        return stream.ToArray();
    }

    [Fact]
    public void DocumentRoundTripsByteExact()
    {
        var bytes = Bytes(Graph.Document());
        var read = CheckpointGraphCodec.Read(new MemoryStream(bytes));
        // Re-encoding the document that was read gives identical bytes, so Read keeps everything
        // that Write emits.
        Assert.Equal(bytes, Bytes(read));
        Assert.Equal("holder", read.Nodes[0].Binding.Key);
    }

    [Theory]
    [InlineData("cursor", "checksum-mismatch")]
    [InlineData("trailing", "trailing-data")]
    [InlineData("truncated", "truncated-data")]
    [InlineData("magic", "unsupported-format")]
    [InlineData("limit", "declared-count-limit")]
    public void TamperedBytesAreRefused(string tamper, string code)
    {
        var bytes = Bytes(Graph.Document());
        bytes = tamper switch
        {
            // Header 12, two 64-character fingerprints and "world-1", each with its length.
            "cursor" => TestData.Flip(bytes, 12 + 2 * 68 + 11),
            "trailing" => [.. bytes, 0],
            "truncated" => bytes[..^1],
            "magic" => TestData.Flip(bytes, 0),
            _ => bytes
        };
        // The document has three nodes, so a maximum of 2 trips the count limit; the other cases
        // use a limit well above that.
        var limits = new CheckpointGraphLimits { MaximumNodes = tamper == "limit" ? 2 : 250000 };
        Assert.Equal("checkpoint-graph:" + code, Assert.Throws<InvalidDataException>(() => CheckpointGraphCodec.Read(new MemoryStream(bytes), limits)).Message);
    }

    [Theory]
    [InlineData("context-fingerprint")]
    [InlineData("byte-value-shape")]
    [InlineData("unexpected-null")]
    [InlineData("reference-type-mismatch")]
    [InlineData("invalid-or-duplicate-node-id")]
    [InlineData("missing-field-write")]
    [InlineData("duplicate-write")]
    [InlineData("operation-writes-readonly")]
    [InlineData("unreachable-node")]
    public void InvalidDocumentIsRefusedBeforeWriting(string fault)
    {
        var stream = new MemoryStream();
        Assert.Equal("checkpoint-graph:" + fault, Assert.Throws<InvalidDataException>(() => CheckpointGraphCodec.Write(stream, Graph.Document(fault))).Message);
        // Validation runs before anything is emitted, so a refused document leaves the stream
        // empty.
        Assert.Equal(0, stream.Length);
    }
}
