/*
 * Serializes replay captures into a binary archive and reads them back with integrity checks. The
 * writer emits the magic bytes, a CRC-protected header, then one length-prefixed, CRC-protected
 * body per record, and finally a footer. The footer holds -1, the last sequence, the last elapsed
 * time and a SHA-256 over the header and every record body. The reader walks the same layout and
 * validates each record against the previous one through the shared ArchiveFormat rules. It
 * reports IsComplete only once the footer's counts and hash match what it read.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace PeakPacketReplay.Core;

/// <summary>
/// Encoding rules and limits shared by the writer and the reader, so the bytes one produces are
/// exactly the bytes the other expects.
/// </summary>
internal static class ArchiveFormat
{
    internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("PEAKNET1");
    /// <summary>
    /// UTF-8 without a byte-order mark that throws on invalid bytes instead of substituting, so a
    /// malformed stored string fails decoding.
    /// </summary>
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    internal const int HeaderLimit = 1024 * 1024;
    internal const int PayloadLimit = 8 * 1024 * 1024;
    /// <summary>
    /// Size of a record body before its payload: sequence (8), elapsed ticks (8), server timestamp
    /// (4), kind (1), event code (1), sender (4) and payload length (4), totalling 30.
    /// </summary>
    internal const int RecordFixedBytes = 8 + 8 + 4 + 1 + 1 + 4 + 4;

    /// <summary>
    /// Strings are stored as an Int32 byte count followed by UTF-8 bytes; the limit counts encoded
    /// bytes, not characters, so a three-byte character uses three bytes of it.
    /// </summary>
    internal static void WriteString(BinaryWriter writer, string value, int maxBytes)
    {
        if (value == null) throw new InvalidDataException("Null archive string.");
        byte[] bytes = Utf8.GetBytes(value);
        if (bytes.Length > maxBytes) throw new InvalidDataException("Archive string exceeds its limit.");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    internal static string ReadString(BinaryReader reader, int maxBytes)
    {
        int length = reader.ReadInt32();
        // Rejecting negative or oversized lengths before allocating keeps a corrupt prefix from
        // requesting a huge buffer.
        if (length < 0 || length > maxBytes) throw new InvalidDataException("Invalid archive string length.");
        return Utf8.GetString(ReadExactly(reader, length));
    }

    internal static byte[] ReadExactly(BinaryReader reader, int count)
    {
        // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so the
        // length comparison turns a short read into EndOfStreamException.
        byte[] value = reader.ReadBytes(count);
        if (value.Length != count) throw new EndOfStreamException("录像尚未封盘或已截断。");
        return value;
    }

    /// <summary>
    /// Standard reflected CRC-32 (polynomial 0xEDB88320, with initial and final inversion) computed
    /// bit by bit; the mask expression is all ones when the low bit is set and zero otherwise.
    /// </summary>
    internal static uint Checksum(byte[] bytes)
    {
        uint crc = 0xffffffffu;
        foreach (byte value in bytes)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xedb88320u & (uint)-(int)(crc & 1u));
        }
        return ~crc;
    }

    internal static void ValidateHeader(ReplayHeader header)
    {
        // Comparing against the normalized form requires the stored code to be already trimmed and
        // upper-case; an invalid code surfaces as ArgumentException from NormalizeRoomCode rather
        // than the InvalidDataException here.
        if (ReplayIdentity.NormalizeRoomCode(header.RoomCode) != header.RoomCode
            || !ReplayIdentity.IsFeatureCode(header.FeatureCode))
            throw new InvalidDataException("Invalid replay identity.");
        if (string.IsNullOrWhiteSpace(header.GameVersion) || string.IsNullOrWhiteSpace(header.PhotonAppVersion))
            throw new InvalidDataException("Missing game/protocol version.");
        // Exactly 64 hex characters, the length of a hex-encoded SHA-256; letter case is not
        // restricted.
        if (header.GameAssemblySha256 == null || header.GameAssemblySha256.Length != 64)
            throw new InvalidDataException("Missing game assembly fingerprint.");
        if (header.GameAssemblySha256.Any(ch => !Uri.IsHexDigit(ch)))
            throw new InvalidDataException("Invalid game assembly fingerprint.");
        if (header.StartedUtcTicks <= 0 || header.StartedUtcTicks > DateTime.MaxValue.Ticks)
            throw new InvalidDataException("Invalid capture start time.");
        // The RPC dictionary must hold 1 to 10000 names, the same bounds DecodeHeader applies to
        // the count before allocating the array.
        if (header.RpcNames == null || header.RpcNames.Length == 0 || header.RpcNames.Length > 10000)
            throw new InvalidDataException("Missing or invalid RPC dictionary.");
    }

    internal static byte[] EncodeHeader(ReplayHeader header)
    {
        ValidateHeader(header);
        using (var body = new MemoryStream())
        using (var writer = new BinaryWriter(body, Utf8, true))
        {
            // Schema version 1; DecodeHeader rejects any other value, and the field order below
            // must match its read order exactly.
            writer.Write(1);
            WriteString(writer, header.RoomCode, 8);
            WriteString(writer, header.FeatureCode, 20);
            WriteString(writer, header.GameVersion, 128);
            WriteString(writer, header.GameAssemblySha256, 64);
            WriteString(writer, header.PhotonAppVersion, 128);
            writer.Write(header.StartedUtcTicks);
            writer.Write(header.RpcNames.Length);
            foreach (string name in header.RpcNames) WriteString(writer, name, 1024);
            writer.Flush();
            // The check comes after encoding, so an oversized header is rejected before anything
            // reaches the output stream; the reader enforces the same 1 MiB bound on the length
            // prefix.
            if (body.Length > HeaderLimit) throw new InvalidDataException("Replay header too large.");
            return body.ToArray();
        }
    }

    internal static ReplayHeader DecodeHeader(byte[] bytes)
    {
        using (var body = new MemoryStream(bytes, false))
        using (var reader = new BinaryReader(body, Utf8))
        {
            if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported replay schema.");
            var result = new ReplayHeader
            {
                RoomCode = ReadString(reader, 8), FeatureCode = ReadString(reader, 20),
                GameVersion = ReadString(reader, 128),
                GameAssemblySha256 = ReadString(reader, 64),
                PhotonAppVersion = ReadString(reader, 128), StartedUtcTicks = reader.ReadInt64()
            };
            int count = reader.ReadInt32();
            if (count <= 0 || count > 10000) throw new InvalidDataException("Invalid RPC dictionary length.");
            result.RpcNames = new string[count];
            for (int i = 0; i < count; i++) result.RpcNames[i] = ReadString(reader, 1024);
            // Leftover bytes after the last RPC name mean the layout does not match, so the header
            // is rejected instead of ignoring them.
            if (body.Position != body.Length) throw new InvalidDataException("Unexpected replay header fields.");
            // Validation runs after decoding so values that parse but break the header rules, such
            // as a lower-case room code, are still rejected.
            ValidateHeader(result);
            return result;
        }
    }

    /// <summary>
    /// Callers pass the last accepted sequence and time; both start at 0, so the first record must
    /// be sequence 1 and each later one exactly one more, while elapsed time may repeat but never
    /// decrease.
    /// </summary>
    internal static void ValidateRecord(ReplayRecord record, long previousSequence, long previousTime)
    {
        if (record.Sequence != previousSequence + 1) throw new InvalidDataException("Non-contiguous replay sequence.");
        if (record.ElapsedTicks < previousTime || record.ElapsedTicks < 0) throw new InvalidDataException("Replay time moved backwards.");
        if (record.Kind != 1 && record.Kind != 2) throw new InvalidDataException("Unknown replay record kind.");
        if (record.Payload == null || record.Payload.Length == 0 || record.Payload.Length > PayloadLimit)
            throw new InvalidDataException("Invalid replay payload size.");
    }
}

/// <summary>
/// Streams a replay to an output stream. The constructor writes the header at once; Append must
/// receive contiguous records, and Complete must run before Dispose or the archive ends without a
/// footer.
/// </summary>
public sealed class ReplayArchiveWriter : IDisposable
{
    /// <summary>
    /// Footer layout: Int32 marker -1, Int64 last sequence, Int64 last elapsed ticks and a 32-byte
    /// SHA-256, 52 bytes in all.
    /// </summary>
    public const int FooterBytes = sizeof(int) + sizeof(long) + sizeof(long) + 32;
    public const int MaxPayloadBytes = ArchiveFormat.PayloadLimit;
    private readonly BinaryWriter writer;
    private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long sequence;
    private long time;
    private bool complete;
    private bool disposed;

    /// <summary>
    /// Bytes one record occupies in the stream: body plus a 4-byte length prefix and a 4-byte CRC.
    /// A 100-byte payload takes 100 + 30 + 8 = 138 bytes.
    /// </summary>
    public static int RecordStorageBytes(int payloadLength)
    {
        if (payloadLength <= 0 || payloadLength > MaxPayloadBytes) throw new ArgumentOutOfRangeException(nameof(payloadLength));
        return payloadLength + ArchiveFormat.RecordFixedBytes + 8;
    }

    public ReplayArchiveWriter(Stream stream, ReplayHeader header, bool leaveOpen = false)
    {
        byte[] bytes = ArchiveFormat.EncodeHeader(header);
        writer = new BinaryWriter(stream, ArchiveFormat.Utf8, leaveOpen);
        writer.Write(ArchiveFormat.Magic);
        writer.Write(bytes.Length);
        writer.Write(bytes);
        // The CRC covers only the header bytes, and the running hash starts with those same bytes,
        // excluding the magic, length and CRC.
        writer.Write(ArchiveFormat.Checksum(bytes));
        hash.AppendData(bytes);
        writer.Flush();
    }

    public long RecordsWritten => sequence;

    public void Append(ReplayRecord record)
    {
        if (disposed || complete) throw new InvalidOperationException("Archive is already closed.");
        ArchiveFormat.ValidateRecord(record, sequence, time);
        // The body is built in memory first so its length can be written ahead of it and the CRC
        // and hash cover exactly the same bytes.
        using (var body = new MemoryStream(ArchiveFormat.RecordFixedBytes + record.Payload.Length))
        {
            using (var bodyWriter = new BinaryWriter(body, ArchiveFormat.Utf8, true))
            {
                bodyWriter.Write(record.Sequence);
                bodyWriter.Write(record.ElapsedTicks);
                bodyWriter.Write(record.ServerTimestamp);
                bodyWriter.Write(record.Kind);
                bodyWriter.Write(record.EventCode);
                bodyWriter.Write(record.Sender);
                bodyWriter.Write(record.Payload.Length);
                bodyWriter.Write(record.Payload);
            }
            byte[] bytes = body.ToArray();
            writer.Write(bytes.Length);
            writer.Write(bytes);
            writer.Write(ArchiveFormat.Checksum(bytes));
            hash.AppendData(bytes);
            // State advances only after the writes, so a record rejected by validation leaves the
            // expected next sequence unchanged.
            sequence = record.Sequence;
            time = record.ElapsedTicks;
        }
    }

    public void Complete()
    {
        if (disposed) throw new ObjectDisposedException(nameof(ReplayArchiveWriter));
        // A second call returns without writing, so the footer appears at most once.
        if (complete) return;
        // A record length is always positive, so the reader uses -1 to tell the footer from a
        // record.
        writer.Write(-1);
        writer.Write(sequence);
        writer.Write(time);
        // Finalizes the SHA-256 over the header and every record body appended.
        writer.Write(hash.GetHashAndReset());
        writer.Flush();
        complete = true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The finally disposes the hash even if disposing the writer, which flushes to the stream,
        // throws.
        try { writer.Dispose(); }
        finally { hash.Dispose(); }
    }
}

/// <summary>
/// Reads an archive in the writer's layout. The constructor checks magic, header length, CRC and
/// schema; ReadNext then returns records in order and returns null once the footer has been
/// verified.
/// </summary>
public sealed class ReplayArchiveReader : IDisposable
{
    private readonly BinaryReader reader;
    private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long sequence;
    private long time;
    private bool disposed;

    public ReplayArchiveReader(Stream stream, bool leaveOpen = false)
    {
        reader = new BinaryReader(stream, ArchiveFormat.Utf8, leaveOpen);
        try
        {
            byte[] magic = ArchiveFormat.ReadExactly(reader, ArchiveFormat.Magic.Length);
            for (int i = 0; i < magic.Length; i++)
            {
                if (magic[i] != ArchiveFormat.Magic[i]) throw new InvalidDataException("不是受支持的 .peaknet 录像。");
            }
            int length = reader.ReadInt32();
            if (length <= 0 || length > ArchiveFormat.HeaderLimit) throw new InvalidDataException("Invalid header length.");
            byte[] header = ArchiveFormat.ReadExactly(reader, length);
            // The CRC is checked before decoding so a corrupted header fails as a checksum error
            // rather than as a parse error.
            if (reader.ReadUInt32() != ArchiveFormat.Checksum(header)) throw new InvalidDataException("Replay header checksum failed.");
            Header = ArchiveFormat.DecodeHeader(header);
            hash.AppendData(header);
        }
        catch
        {
            // The caller never receives an instance when the header is rejected, so the
            // constructor disposes what it created before rethrowing.
            reader.Dispose();
            hash.Dispose();
            throw;
        }
    }

    public ReplayHeader Header { get; }
    public bool IsComplete { get; private set; }
    public long RecordsRead => sequence;

    public ReplayRecord ReadNext()
    {
        if (disposed) throw new ObjectDisposedException(nameof(ReplayArchiveReader));
        // After the footer, further calls keep returning null without touching the stream.
        if (IsComplete) return null;
        int marker = reader.ReadInt32();
        if (marker == -1)
        {
            long finalSequence = reader.ReadInt64();
            long finalTime = reader.ReadInt64();
            byte[] expected = ArchiveFormat.ReadExactly(reader, 32);
            byte[] actual = hash.GetHashAndReset();
            int difference = 0;
            // Differences across all 32 bytes are OR-ed together instead of stopping at the first
            // mismatch; any nonzero result fails the check.
            for (int i = 0; i < 32; i++) difference |= expected[i] ^ actual[i];
            // The footer must agree with the last record actually read, so a footer claiming more
            // records than were present fails here.
            if (finalSequence != sequence || finalTime != time || difference != 0) throw new InvalidDataException("Replay completion integrity check failed.");
            // The footer must be the last thing in the stream; any further byte is rejected.
            if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected data after replay footer.");
            IsComplete = true;
            return null;
        }
        // A valid body is the 30 fixed bytes plus 1 to PayloadLimit payload bytes, so a length of
        // 30 or less, or above PayloadLimit + 30, cannot be a record.
        if (marker <= ArchiveFormat.RecordFixedBytes || marker > ArchiveFormat.PayloadLimit + ArchiveFormat.RecordFixedBytes)
            throw new InvalidDataException("Invalid replay record length.");
        byte[] recordBytes = ArchiveFormat.ReadExactly(reader, marker);
        if (reader.ReadUInt32() != ArchiveFormat.Checksum(recordBytes)) throw new InvalidDataException("Replay record checksum failed.");
        using (var stream = new MemoryStream(recordBytes, false))
        using (var body = new BinaryReader(stream, ArchiveFormat.Utf8))
        {
            var record = new ReplayRecord
            {
                Sequence = body.ReadInt64(), ElapsedTicks = body.ReadInt64(), ServerTimestamp = body.ReadInt32(),
                Kind = body.ReadByte(), EventCode = body.ReadByte(), Sender = body.ReadInt32()
            };
            int payloadLength = body.ReadInt32();
            // The inner payload length must equal the outer body length minus the fixed fields;
            // for example, a 130-byte body must declare a 100-byte payload.
            if (payloadLength != marker - ArchiveFormat.RecordFixedBytes) throw new InvalidDataException("Invalid application payload length.");
            record.Payload = ArchiveFormat.ReadExactly(body, payloadLength);
            ArchiveFormat.ValidateRecord(record, sequence, time);
            // The hash receives the same body bytes the writer hashed, and only after the record
            // passes validation.
            hash.AppendData(recordBytes);
            sequence = record.Sequence;
            time = record.ElapsedTicks;
            return record;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { reader.Dispose(); }
        finally { hash.Dispose(); }
    }
}
