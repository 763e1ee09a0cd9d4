/*
 * Round-trips a three-record archive through ReplayArchiveWriter and ReplayArchiveReader, and
 * damages single bytes or whole records to check that the reader throws the expected exception
 * type and message.
 */
using System;
using System.IO;
using PeakPacketReplay.Core;
using Xunit;

namespace PeakPacketReplay.Tests;

public class ArchiveTests
{
    [Fact]
    public void WrittenArchiveReadsBackRecordForRecord()
    {
        // TestData.Archive(3) writes records 1 to 3 at ticks 10, 20 and 30 and then completes the
        // archive.
        using var reader = new ReplayArchiveReader(new MemoryStream(TestData.Archive(3)));
        Assert.Equal(("ABCDEFGH", "RPC_A"), (reader.Header.RoomCode, reader.Header.RpcNames[0]));
        for (var i = 1; i <= 3; i++)
        {
            var expected = TestData.Record(i, i * 10);
            var record = reader.ReadNext();
            Assert.Equal((expected.Sequence, expected.ElapsedTicks, expected.ServerTimestamp, expected.Kind, expected.EventCode, expected.Sender),
                (record.Sequence, record.ElapsedTicks, record.ServerTimestamp, record.Kind, record.EventCode, record.Sender));
            Assert.Equal(expected.Payload, record.Payload);
        }
        // After the last record ReadNext returns null, and only then is IsComplete expected to be
        // true.
        Assert.Null(reader.ReadNext());
        Assert.True(reader.IsComplete);
    }

    [Theory]
    [InlineData("truncated", typeof(EndOfStreamException), "录像尚未封盘或已截断。")]
    [InlineData("crc", typeof(InvalidDataException), "Replay record checksum failed.")]
    [InlineData("no footer", typeof(EndOfStreamException), "")]
    [InlineData("wrong footer", typeof(InvalidDataException), "Replay completion integrity check failed.")]
    [InlineData("gap", typeof(InvalidDataException), "Non-contiguous replay sequence.")]
    public void DamagedArchiveIsRefused(string damage, Type type, string message)
    {
        var bytes = TestData.Archive(3, damage != "no footer");
        // Every test record carries a three-byte payload. The second record starts at 16 bytes,
        // plus the header length read as an Int32 at offset 8, plus one record.
        var record = ReplayArchiveWriter.RecordStorageBytes(3);
        var second = 16 + BitConverter.ToInt32(bytes, 8) + record;
        // "crc" flips a byte inside the last record, just ahead of the footer. "gap" cuts out
        // record 2, so the sequence jumps from 1 to 3. "no footer" uses an archive that was never
        // completed.
        bytes = damage switch
        {
            "truncated" => bytes[..^1],
            "crc" => TestData.Flip(bytes, bytes.Length - ReplayArchiveWriter.FooterBytes - 5),
            "wrong footer" => TestData.Flip(bytes, bytes.Length - 1),
            "gap" => [.. bytes[..second], .. bytes[(second + record)..]],
            _ => bytes
        };
        var error = Assert.Throws(type, () =>
        {
            using var reader = new ReplayArchiveReader(new MemoryStream(bytes));
            while (reader.ReadNext() != null) { }
        });
        // An empty expected message matches any text, so the "no footer" case checks only the
        // exception type.
        Assert.Contains(message, error.Message);
    }
}
