/*
 * Tests OnlineReplayClient against a live replay service on a loopback port, serving ZIPs that
 * Publish writes into a temporary folder. It also uses a raw TCP listener that sends malformed
 * replies. A middleware logs every request, so tests can count what the client sent, for example
 * that a second download sends nothing. Each test gets its own root, service and client, and
 * DisposeAsync tears them down and deletes the folder. ParseSearchResponse is also checked
 * directly on hand-built JSON lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PeakPacketReplay.Core;
using PeakPacketReplay.InGame;
using PeakPacketReplay.ReplayService;
using Xunit;

namespace PeakPacketReplay.Online.Tests;

public sealed class OnlineReplayClientTests : IAsyncLifetime
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "ppr-online-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Appended on the server's request threads and read by the test, hence the locks around it.
    /// </summary>
    private readonly List<string> requests = new List<string>();
    private WebApplication service;
    private OnlineReplayClient client;

    private string Served => Path.Combine(root, "served");
    private string Library => Path.Combine(root, "library");
    private string Cache => Path.Combine(root, "cache");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Served);
        // Port 0 lets the system pick a free loopback port.
        service = ReplayServiceApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--recordings", Served });
        // EnableBuffering and resetting Position let this middleware read the body while anything
        // reading it later still gets it in full. Each entry reads like "POST /path {body}", or
        // "GET /path " when the body is empty.
        service.Use(async (context, next) =>
        {
            context.Request.EnableBuffering();
            string body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
            context.Request.Body.Position = 0;
            lock (requests) requests.Add(context.Request.Method + " " + context.Request.Path + " " + body);
            await next();
        });
        await service.StartAsync();
        // As the plugin's InitializeOnline does, with ServiceOrigin set to the service.
        client = new OnlineReplayClient(Cache, service.Urls.Single());
    }

    public async Task DisposeAsync()
    {
        client.Dispose();
        await service.StopAsync();
        await service.DisposeAsync();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Example: Feature(5) is "00000000000000000005", which is five in 20-digit upper-case hex.
    /// </summary>
    private static string Feature(int index) => index.ToString("X20");

    private void Publish(string host, string room, int feature, int day, int records = 1)
    {
        // The served name is room-feature.zip, such as ABC123-5.zip. The old file is deleted first
        // because ZipFile.Open in Create mode refuses an existing file, and this lets a test
        // republish the same recording.
        string path = Path.Combine(Served, room + "-" + feature + ".zip");
        File.Delete(path);
        var header = new ReplayHeader
        {
            StartedUtcTicks = new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc).Ticks, RoomCode = room,
            FeatureCode = Feature(feature), GameVersion = "3.1.0", GameAssemblySha256 = new string('a', 64),
            PhotonAppVersion = "1", RpcNames = new[] { "RPC" }
        };
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var writer = new ReplayArchiveWriter(zip.CreateEntry("capture.peaknet").Open(), header))
            {
                // More records give a larger ZIP under the same name, which the resized case uses.
                for (int i = 1; i <= records; i++) writer.Append(new ReplayRecord { Sequence = i, ElapsedTicks = i, Kind = 1, Payload = new byte[] { 7 } });
                writer.Complete();
            }
            // JsonSerializer escapes the name, so hosts with combining marks or trailing spaces
            // are written correctly.
            using (var metadata = new StreamWriter(zip.CreateEntry("metadata.json").Open()))
                metadata.Write(JsonSerializer.Serialize(new { hostName = host }));
        }
    }

    /// <summary>
    /// Relies on Ann having exactly one recording in this test's fresh served folder. Single throws
    /// otherwise.
    /// </summary>
    private async Task<OnlineReplayItem> Listed(string room, int feature)
    {
        Publish("Ann", room, feature, 1);
        return (await client.SearchAsync("Ann", default)).History.Single();
    }

    private int Count(string prefix)
    {
        lock (requests) return requests.Count(request => request.StartsWith(prefix, StringComparison.Ordinal));
    }

    private sealed class LastProgress : IProgress<double>
    {
        /// <summary>
        /// Stays at -1 until anything is reported, so a value of 1 shows that a report reached
        /// completion.
        /// </summary>
        public double Value = -1;
        public void Report(double value) => Value = value;
    }

    [Fact]
    public async Task SearchReturnsOnlyTheHostsRecordingsNewestFirst()
    {
        // Decomposed, padded and lower-case forms of the composed name all name one host.
        Publish("A\u030Asa ", "ABC001", 1, 1);
        Publish("\u00E5sa", "ABC002", 2, 3);
        Publish("Bob", "ABC003", 3, 2);

        // The query is composed upper-case with leading spaces. Bob's ABC003 is left out, and
        // ABC002 from 3 January comes before ABC001 from 1 January.
        var result = await client.SearchAsync("  \u00C5sa", default);

        Assert.Equal(new[] { "ABC002", "ABC001" }, result.History.Select(item => item.RoomCode));
        Assert.Equal(Feature(2), result.History[0].FeatureCode);
        Assert.Equal(new DateTimeOffset(2026, 1, 3, 0, 0, 0, TimeSpan.Zero), result.History[0].StartedUtc);
        Assert.Equal(new FileInfo(Path.Combine(Served, "ABC002-2.zip")).Length, result.History[0].ZipBytes);
        Assert.False(result.HasMore);
        Assert.Empty((await client.SearchAsync("Nobody", default)).History);
    }

    [Fact]
    public async Task DownloadWritesVerifiedZipReportsOnceAndReusesIt()
    {
        var item = await Listed("ABC123", 5);
        var progress = new LastProgress();

        string path = await client.DownloadAsync(item, Library, default, progress);

        Assert.Equal(Path.Combine(Library, "PEAK-ABC123-" + Feature(5) + ".zip"), path);
        // The library holds only the finished ZIP, so no partial or temporary file is left behind.
        Assert.Equal(new[] { path }, Directory.GetFileSystemEntries(Library));
        byte[] served = File.ReadAllBytes(Path.Combine(Served, "ABC123-5.zip"));
        Assert.Equal(served, File.ReadAllBytes(path));
        Assert.Equal("ABC123", ReplayInput.InspectFile(path, true).RoomCode);
        Assert.Equal(1, progress.Value);
        string hash = Convert.ToHexStringLower(SHA256.HashData(served));
        // Exactly one report is sent, and its body carries the lower-case hex SHA-256 of the
        // served bytes.
        Assert.Equal(1, Count("POST /api/navigation/replays/ABC123/" + Feature(5) + "/downloaded {\"sha256\":\"" + hash + "\"}"));

        // The second call returns the same path while both counts stay at one, so it sent no new
        // GET and no second report.
        Assert.Equal(path, await client.DownloadAsync(item, Library, default));
        Assert.Equal(1, Count("GET "));
        Assert.Equal(1, Count("POST /api/navigation/replays/ABC123/"));
    }

    [Fact]
    public async Task DownloadAndResolveGivesVerifiedPeaknetInCache()
    {
        var item = await Listed("ABC123", 5);

        string path = await client.DownloadAndResolveAsync(item, default);

        Assert.Equal(Path.Combine(Cache, "online-recordings"), Path.GetDirectoryName(path));
        Assert.Equal(".peaknet", Path.GetExtension(path));
        Assert.Equal(Feature(5), ReplayInput.InspectFile(path, true).FeatureCode);
        // Resolving into the cache sends no downloaded report, unlike DownloadAsync into the
        // library.
        Assert.Equal(0, Count("POST /api/navigation/replays/ABC123/"));
    }

    [Theory]
    [InlineData(false, "录像已过期或已删除。")]
    [InlineData(true, "录像包大小不正确，请重新查询录像。")]
    public async Task ArchiveChangedAfterSearchIsRefused(bool resized, string message)
    {
        var item = await Listed("ABC123", 5);
        // Either the archive grows to three records, so its size no longer matches the listed
        // ZipBytes, or it disappears. Each case gives its own message and writes nothing into the
        // library.
        if (resized) Publish("Ann", "ABC123", 5, 1, 3);
        else File.Delete(Path.Combine(Served, "ABC123-5.zip"));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => client.DownloadAsync(item, Library, default));

        Assert.Equal(message, error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Library));
    }

    /// <summary>
    /// The three replies are a chunked body far shorter than the listed 1000 bytes, a redirect, and
    /// a gzip-encoded body.
    /// </summary>
    [Theory]
    [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nPK\u0003\u0004\u0000\r\n0\r\n\r\n", "录像服务返回的数据不完整。")]
    [InlineData("HTTP/1.1 302 Found\r\nLocation: /elsewhere.zip\r\nContent-Length: 0\r\n\r\n", "录像服务暂时不可用，请稍后重试。")]
    [InlineData("HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\nContent-Length: 5\r\n\r\nPK\u0003\u0004\u0000", "录像服务返回了不支持的压缩格式。")]
    public async Task RepliesTheServiceNeverSendsAreRefused(string reply, string message)
    {
        // A listener that answers one request with a fixed reply stands in for a faulty website.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var answer = Task.Run(async () =>
        {
            using (var connection = await listener.AcceptTcpClientAsync())
            using (var stream = connection.GetStream())
            {
                // Reads until the blank line that ends the request headers, then sends the fixed
                // reply whatever was asked.
                var received = new StringBuilder();
                var buffer = new byte[4096];
                while (!received.ToString().Contains("\r\n\r\n")) received.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
            }
        });
        // The item comes from parsing a hand-built list with ZipBytes 1000, so no service is
        // needed, and the five-byte bodies fall well short of it.
        var item = OnlineReplayClient.ParseSearchResponse(ListJson(Entry("Ann", "A", "completed", zipBytes: 1000)), "Ann").History.Single();
        using (var faulty = new OnlineReplayClient(Cache, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port))
        {
            var error = await Assert.ThrowsAnyAsync<Exception>(() => faulty.DownloadAsync(item, Library, default));
            Assert.Equal(message, error.Message);
        }
        await answer;
        listener.Stop();
        Assert.Empty(Directory.GetFileSystemEntries(Library));
    }

    /// <summary>
    /// feature is left-padded with zeros to 20 characters, so "A" becomes "0000000000000000000A".
    /// </summary>
    private static string Entry(string host, string feature, string status, string completed = "2026-01-02T00:00:00Z", long zipBytes = 10)
        => "{\"roomCode\":\"ABC123\",\"featureCode\":\"" + feature.PadLeft(20, '0') + "\",\"hostName\":\"" + host + "\",\"status\":\"" + status
        + "\",\"archiveAvailable\":true,\"startedUtc\":\"2026-01-01T00:00:00Z\",\"completedUtc\":\"" + completed + "\",\"zipBytes\":" + zipBytes + "}";

    private static string ListJson(string entries) => "{\"hostName\":\"Ann\",\"history\":[" + entries + "],\"hasMore\":false}";

    [Theory]
    [InlineData("Bob", "A", "completed", "2026-01-02T00:00:00Z", false)]
    [InlineData("Ann", "a", "completed", "2026-01-02T00:00:00Z", true)]
    [InlineData("Ann", "A", "recording", "2026-01-02T00:00:00Z", false)]
    [InlineData("Ann", "A", "completed", "2025-12-31T23:59:59Z", false)]
    public void MalformedListIsRefusedWhole(string host, string feature, string status, string completed, bool duplicated)
    {
        // The cases are: a host other than the one searched; a lower-case feature code followed by
        // a second entry for the same room with code A; a status other than completed; and a
        // completion one second before the start. Any one of them must refuse the whole list.
        string json = ListJson(Entry(host, feature, status, completed) + (duplicated ? "," + Entry("Ann", "A", "completed") : ""));

        var error = Assert.Throws<InvalidDataException>(() => OnlineReplayClient.ParseSearchResponse(json, "Ann"));

        Assert.Equal("录像列表格式不正确，请稍后重试。", error.Message);
    }

    [Fact]
    public async Task BadOriginAndNicknamesAreRefusedBeforeAnyRequest()
    {
        // This origin is refused when the client is built.
        Assert.Throws<ArgumentException>(() => new OnlineReplayClient(Cache, "http://replays.example"));

        foreach (string name in new[] { "   ", "A\u0001", new string('x', 101) })
            await Assert.ThrowsAsync<ArgumentException>(() => client.SearchAsync(name, default));

        // No request reached the service for the bad origin or for the blank, control-character
        // and 101-character names.
        Assert.Empty(requests);
    }
}
