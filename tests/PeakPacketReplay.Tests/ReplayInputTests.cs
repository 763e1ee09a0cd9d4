/*
 * Tests ReplayInput on bare .peaknet files and on zips that hold one capture.peaknet. InspectFile
 * reads the header, and ResolveFile returns a path that can be played, unpacking zips into a cache
 * file named by the capture's SHA-256. Every test writes into its own temporary root, which
 * Dispose deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using PeakPacketReplay.Core;
using Xunit;

namespace PeakPacketReplay.Tests;

public sealed class ReplayInputTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("peaknet-").FullName;
    private string Cache => Path.Combine(root, "cache");

    public void Dispose() => Directory.Delete(root, true);

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private string Zip(string name, params (string Entry, byte[] Bytes)[] entries)
    {
        var path = Path.Combine(root, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, bytes) in entries)
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(bytes);
        }
        return path;
    }

    [Fact]
    public void BarePeaknetResolvesToItself()
    {
        var path = Write("a.peaknet", TestData.Archive(2));
        Assert.Equal("ABCDEFGH", ReplayInput.InspectFile(path).RoomCode);
        // A bare capture is used in place and is not copied into the cache.
        Assert.Equal(path, ReplayInput.ResolveFile(path, Cache));
    }

    [Fact]
    public void ReplayZipResolvesToOneCacheFileNamedByItsHash()
    {
        var capture = TestData.Archive(2);
        // metadata.json may sit next to the capture; the second argument to InspectFile is passed
        // only in this test.
        var zip = Zip("a.zip", ("capture.peaknet", capture), ("metadata.json", "{}"u8.ToArray()));
        Assert.Equal("ABCDEFGH", ReplayInput.InspectFile(zip, true).RoomCode);
        var first = ReplayInput.ResolveFile(zip, Cache);
        // Two different zips with the same capture resolve to the same cache file, so the cache
        // holds exactly one copy.
        Assert.Equal(first, ReplayInput.ResolveFile(Zip("b.zip", ("capture.peaknet", capture)), Cache));
        Assert.Equal(Path.Combine(Cache, Convert.ToHexStringLower(SHA256.HashData(capture)) + ".peaknet"), first);
        Assert.Equal([first], Directory.GetFiles(Cache));
        Assert.Equal(capture, File.ReadAllBytes(first));
    }

    [Theory]
    [InlineData("extra.zip", "录像包包含重复或不支持的文件。")]
    [InlineData("unfinished.zip", "")]
    [InlineData("unfinished.peaknet", "录像尚未保存完成。")]
    [InlineData("capture.txt", "请选择录像 ZIP 或 .peaknet 文件。")]
    public void UnsuitableInputIsRefused(string name, string message)
    {
        // The "unfinished" inputs use an archive that was never completed.
        var capture = TestData.Archive(2, !name.StartsWith("unfinished"));
        var path = name.EndsWith(".zip")
            ? Zip(name, name == "extra.zip" ? [("capture.peaknet", capture), ("notes.txt", [1])] : [("capture.peaknet", capture)])
            : Write(name, capture);
        // A quick inspection does not read a zipped capture through; resolving it does.
        var error = Record.Exception(() => ReplayInput.InspectFile(path)) ?? Record.Exception(() => ReplayInput.ResolveFile(path, Cache));
        // IsAssignableFrom fails if both calls succeeded; the empty message for the unfinished zip
        // matches any text.
        Assert.Contains(message, Assert.IsAssignableFrom<Exception>(error).Message);
        // A refused input leaves no file in the cache.
        Assert.Empty(Directory.Exists(Cache) ? Directory.GetFiles(Cache) : []);
    }
}
