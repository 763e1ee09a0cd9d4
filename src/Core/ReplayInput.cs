/*
 * Accepts a replay either as a bare .peaknet archive or as a ZIP package holding capture.peaknet
 * and an optional metadata.json. It returns either the recording's header or a path to a verified
 * .peaknet file. ZIP input is first screened by parsing the end-of-central-directory record
 * directly, then opened with ZipArchive, and entries are read through a wrapper that fails when
 * decompression yields a length other than the declared one. ResolveFile extracts ZIP recordings
 * into a cache directory under a name derived from the file's SHA-256, after verifying the full
 * archive. Cache paths are checked for reparse points before use.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

namespace PeakPacketReplay.Core;

public static class ReplayInput
{
    public const long MaximumMetadataBytes = 1024 * 1024;

    /// <summary>
    /// With verifyContents false, only the header is read, plus a footer-marker check for bare
    /// files; with true, every record and the footer hash are checked, which reads the whole
    /// recording.
    /// </summary>
    public static ReplayHeader InspectFile(string inputPath, bool verifyContents = false,
        CancellationToken cancellationToken = default)
    {
        string full = Path.GetFullPath(inputPath);
        using (var disk = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            CheckLength(disk.Length, long.MaxValue, "录像文件");
            if (Path.GetExtension(full).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                CheckReplayZipDirectory(disk);
                using (var zip = new ZipArchive(disk, ZipArchiveMode.Read, true))
                {
                    var entry = FindRecording(zip, out var metadata);
                    if (verifyContents) ValidateMetadata(metadata);
                    using (var entryStream = entry.Open())
                    using (var declared = new DeclaredEntryStream(entryStream, entry.Length))
                    {
                        var header = ReadRecording(declared, verifyContents, cancellationToken);
                        // Confirms the decompressed entry produced exactly its declared length.
                        if (verifyContents && declared.BytesRead != entry.Length) throw LengthMismatch();
                        return header;
                    }
                }
            }
            if (!Path.GetExtension(full).Equals(".peaknet", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("请选择录像 ZIP 或 .peaknet 文件。");
            if (!verifyContents)
            {
                // A completed archive ends with the 52-byte footer starting with Int32 -1, so
                // seeking there gives a completeness check without reading every record; only the
                // marker is checked, not the counts or hash.
                if (disk.Length < ReplayArchiveWriter.FooterBytes)
                    throw new InvalidDataException("录像尚未保存完成。");
                disk.Seek(-ReplayArchiveWriter.FooterBytes, SeekOrigin.End);
                using (var reader = new BinaryReader(disk, ArchiveFormat.Utf8, true))
                {
                    if (reader.ReadInt32() != -1) throw new InvalidDataException("录像尚未保存完成。");
                    // Rewinds so ReadRecording finds the magic bytes at offset 0.
                    disk.Position = 0;
                }
            }
            return ReadRecording(disk, verifyContents, cancellationToken);
        }
    }

    public static string ResolveFile(string inputPath, string cacheDirectory,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputPath)) throw new ArgumentException("请选择录像 ZIP 或 .peaknet 文件。", nameof(inputPath));
        string full = Path.GetFullPath(inputPath);
        string extension = Path.GetExtension(full);
        bool zip = extension.Equals(".zip", StringComparison.OrdinalIgnoreCase);
        if (!zip && !extension.Equals(".peaknet", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("请选择录像 ZIP 或 .peaknet 文件。");

        using (var disk = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            CheckLength(disk.Length, long.MaxValue, "录像文件");
            // A bare archive is fully verified in place and its own path is returned; nothing is
            // copied into the cache.
            if (!zip) { ReadRecording(disk, true, cancellationToken); return full; }

            CheckReplayZipDirectory(disk);
            using (var archive = new ZipArchive(disk, ZipArchiveMode.Read, true))
            {
                var recording = FindRecording(archive, out var metadata);
                ValidateMetadata(metadata);
                if (string.IsNullOrWhiteSpace(cacheDirectory)) throw new ArgumentException("回放缓存目录无效。", nameof(cacheDirectory));
                string directory = Path.GetFullPath(cacheDirectory);
                // Checked before creation and again afterwards, when every component exists and
                // its attributes can be read.
                CheckNoLinks(directory);
                Directory.CreateDirectory(directory);
                CheckNoLinks(directory);
                // Compares against the declared decompressed length; CopyBounded later enforces
                // that the entry really has that length.
                if (AvailableDiskBytes(directory) < recording.Length)
                    throw new IOException("本地空间不足，无法解压录像。");
                // A unique temporary name in the cache directory, so the final File.Move stays in
                // one directory and an unfinished extraction never carries the final name.
                string temporary = Path.Combine(directory, ".extract-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        using (var entryStream = recording.Open())
                        {
                            CopyBounded(entryStream, output, recording.Length, cancellationToken);
                        }
                        output.Flush();
                        output.Position = 0;
                        // The extracted copy is fully verified before hashing, so only a complete
                        // archive that passes every check reaches the cache name.
                        ReadRecording(output, true, cancellationToken);
                    }
                    string hash = FileHash(temporary, cancellationToken);
                    // Content-addressed name of 64 lowercase hex characters plus .peaknet, so the
                    // same recording always resolves to the same cache file.
                    string destination = Path.Combine(directory, hash + ".peaknet");
                    CheckNoLinks(destination);
                    try { File.Move(temporary, destination); }
                    catch (IOException) when (File.Exists(destination))
                    {
                        // The move fails when the destination already exists; that existing file
                        // is accepted only if its SHA-256 equals the new extraction's.
                        CheckNoLinks(destination);
                        using (var stream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (!string.Equals(Hash(stream, cancellationToken), hash, StringComparison.Ordinal))
                                throw new InvalidDataException("回放缓存校验不一致，请清理缓存后重试。");
                        }
                    }
                    return destination;
                }
                finally
                {
                    // Runs on every path; after a successful move the temporary file is gone and
                    // File.Delete does nothing, and cleanup errors are swallowed so they don't
                    // replace the result or the original exception.
                    try { CheckNoLinks(temporary); File.Delete(temporary); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    private static void CheckReplayZipDirectory(Stream input)
    {
        // The end-of-central-directory record is 22 bytes plus a comment of up to 65535 bytes, so
        // it must lie within the last 65557 bytes of the file.
        int searchLength = (int)Math.Min(input.Length, 22 + 65535);
        input.Seek(-searchLength, SeekOrigin.End);
        using (var reader = new BinaryReader(input, ArchiveFormat.Utf8, true))
        {
            byte[] tail = ArchiveFormat.ReadExactly(reader, searchLength);
            // Scans backward; a candidate is accepted only if its signature matches and its
            // comment length makes it end exactly at the end of the file.
            for (int offset = tail.Length - 22; offset >= 0; offset--)
            {
                var field = tail.AsSpan(offset, 22);
                if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(field) != 0x06054b50
                    || offset + 22 + System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(field[20..]) != tail.Length)
                    continue;

                long endDirectory = input.Length - tail.Length + offset;
                ushort disk = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(field[4..]);
                ushort directoryDisk = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(field[6..]);
                ushort diskEntries = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(field[8..]);
                ushort entries = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(field[10..]);
                uint size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(field[12..]);
                uint start = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(field[16..]);
                // Multi-disk archives, or disagreeing entry counts, stop the search and fail
                // instead of trying earlier candidates.
                if (disk != 0 || directoryDisk != 0 || diskEntries != entries) break;
                // A field at its maximum value means the real values live in the ZIP64 record,
                // which is checked instead.
                bool zip64 = entries == ushort.MaxValue || size == uint.MaxValue || start == uint.MaxValue;
                if (!(zip64 ? IsReplayZip64Directory(reader, endDirectory) : ValidZipDirectory(entries, start, size, endDirectory))) break;
                // Rewinds so the ZipArchive opened next starts from the beginning of the file.
                input.Position = 0;
                return;
            }
            throw new InvalidDataException("此 ZIP 不是网站下载的录像包。");
        }
    }

    private static bool IsReplayZip64Directory(BinaryReader reader, long endOffset)
    {
        // The ZIP64 locator is the 20 bytes just before the end-of-central-directory record, and
        // the ZIP64 record it points to is at least 56 bytes, so less room cannot hold both.
        long locatorOffset = endOffset - 20;
        if (locatorOffset < 56) return false;
        reader.BaseStream.Position = locatorOffset;
        if (reader.ReadUInt32() != 0x07064b50 || reader.ReadUInt32() != 0) return false;
        long record = reader.ReadInt64();
        // The locator must name disk 0 and a total of one disk, and must point to a record that
        // fits before the locator.
        if (reader.ReadUInt32() != 1 || record < 0 || record > locatorOffset - 56) return false;
        reader.BaseStream.Position = record;
        // The record's size field excludes its 12-byte signature and size, so this requires the
        // record to end exactly where the locator begins.
        if (reader.ReadUInt32() != 0x06064b50 || reader.ReadInt64() != locatorOffset - record - 12) return false;
        // Skips the two 2-byte version fields.
        reader.ReadUInt32();
        if (reader.ReadUInt32() != 0 || reader.ReadUInt32() != 0) return false;
        long diskEntries = reader.ReadInt64();
        long entries = reader.ReadInt64();
        long size = reader.ReadInt64();
        long start = reader.ReadInt64();
        return diskEntries == entries && ValidZipDirectory(entries, start, size, record);
    }

    /// <summary>
    /// One or two entries, a central directory of 1 byte to 512 KiB, and a directory that ends at
    /// or before the record describing it.
    /// </summary>
    private static bool ValidZipDirectory(long entries, long offset, long size, long endOffset)
        => entries >= 1 && entries <= 2 && size > 0 && size <= 64 * 1024 * 8
        && offset >= 0 && offset <= endOffset - size;

    private static ZipArchiveEntry FindRecording(ZipArchive zip, out ZipArchiveEntry metadata)
    {
        if (zip.Entries.Count < 1 || zip.Entries.Count > 2)
            throw new InvalidDataException("此 ZIP 不是网站下载的录像包。");
        ZipArchiveEntry recording = null;
        metadata = null;
        foreach (var entry in zip.Entries)
        {
            // Each allowed name may appear once; a second copy or any other name throws, which
            // also rejects entries in folders.
            if (entry.FullName == "capture.peaknet" && recording == null) recording = entry;
            else if (entry.FullName == "metadata.json" && metadata == null) metadata = entry;
            else throw new InvalidDataException("录像包包含重复或不支持的文件。");
            // The upper 16 bits of the external attributes carry Unix mode bits; the file type
            // must be unset or regular (0x8000), and the DOS directory bit (0x10) must be clear.
            int type = (entry.ExternalAttributes >> 16) & 0xf000;
            if ((entry.ExternalAttributes & 0x10) != 0 || (type != 0 && type != 0x8000))
                throw new InvalidDataException("录像包不能包含目录或链接。");
        }
        if (recording == null) throw new InvalidDataException("录像包缺少 capture.peaknet。");
        CheckLength(recording.Length, long.MaxValue, "录像内容");
        if (metadata != null) CheckLength(metadata.Length, MaximumMetadataBytes, "录像信息");
        return recording;
    }

    private static void ValidateMetadata(ZipArchiveEntry metadata)
    {
        if (metadata == null) return;
        // The content is discarded; reading it only proves it decompresses to exactly its declared
        // length.
        using (var stream = metadata.Open()) CopyBounded(stream, Stream.Null, metadata.Length, default);
    }

    private static void CheckLength(long length, long maximum, string label)
    {
        if (length < 1 || length > maximum) throw new InvalidDataException(label + "为空或超过支持的大小。");
    }

    public static long AvailableDiskBytes(string directory)
        => new DriveInfo(Path.DirectorySeparatorChar == '\\' ? Path.GetPathRoot(directory) : directory).AvailableFreeSpace;

    private static InvalidDataException LengthMismatch()
        => new InvalidDataException("录像包解压后的大小与记录不符。");

    private static void CopyBounded(Stream source, Stream destination, long declaredLength, CancellationToken cancellationToken)
    {
        using (var declared = new DeclaredEntryStream(source, declaredLength))
        {
            var buffer = new byte[64 * 1024]; int count;
            while ((count = declared.Read(buffer, 0, buffer.Length)) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                destination.Write(buffer, 0, count);
            }
            // Catches an entry that ends early; DeclaredEntryStream itself throws on one that runs
            // long.
            if (declared.BytesRead != declaredLength) throw LengthMismatch();
        }
    }

    private static ReplayHeader ReadRecording(Stream stream, bool verifyContents, CancellationToken cancellationToken)
    {
        // The caller owns the stream, so the reader leaves it open and the caller's own using
        // block closes it.
        using (var reader = new ReplayArchiveReader(stream, true))
        {
            if (verifyContents)
            {
                while (reader.ReadNext() != null) cancellationToken.ThrowIfCancellationRequested();
                // Checked once more after the loop, since no check runs after the final ReadNext
                // call that consumes the footer.
                cancellationToken.ThrowIfCancellationRequested();
                if (!reader.IsComplete) throw new InvalidDataException("录像尚未保存完成。");
            }
            return reader.Header;
        }
    }

    private static string FileHash(string file, CancellationToken cancellationToken)
    {
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(stream, cancellationToken);
    }

    private static string Hash(Stream stream, CancellationToken cancellationToken)
    {
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[64 * 1024];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, count);
            }
            // Produces 64 lowercase hex characters, the form used in cache file names and compared
            // ordinally.
            return BitConverter.ToString(hash.GetHashAndReset()).Replace("-", "").ToLowerInvariant();
        }
    }

    public static void CheckNoLinks(string path)
    {
        // Walks from the full path up through every ancestor to the root; components that don't
        // exist yet are skipped, and any existing one marked as a reparse point throws.
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("回放缓存目录不能包含链接。"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Read-only, forward-only wrapper that counts bytes and throws as soon as the source yields
    /// more than the declared length.
    /// </summary>
    private sealed class DeclaredEntryStream : Stream
    {
        private readonly Stream source;
        private readonly long length;
        public long BytesRead { get; private set; }
        public DeclaredEntryStream(Stream source, long length) { this.source = source; this.length = length; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            // For example, with a declared length of 100, reads of 64 and then 40 give 40 > 36 and
            // throw before BytesRead passes 100.
            if (read > length - BytesRead) throw LengthMismatch();
            BytesRead += read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
