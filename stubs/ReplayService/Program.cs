// Stand-in for the replay website's navigation API that OnlineReplayClient calls: search by host
// nickname, the recording ZIP, and the download report. Every answer is computed from the replay
// ZIPs (capture.peaknet and metadata.json with "hostName") in the folder given by --recordings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PeakPacketReplay.Core;

namespace PeakPacketReplay.ReplayService;

public static class ReplayServiceApp
{
    private const int MaximumResults = 100;

    public sealed record SearchRequest(string HostName);
    public sealed record DownloadedRequest(string Sha256);
    private sealed record Recording(string Path, ReplayHeader Header, string HostName, long Bytes, DateTime WrittenUtc);

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Reads --urls and --recordings DIR from the command line.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Names are sent as UTF-8 rather than \u escapes, so 100 long names fit the client's 128 KiB.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var app = builder.Build();
        string folder = Path.GetFullPath(app.Configuration["recordings"] ?? throw new ArgumentException("Usage: --urls http://127.0.0.1:PORT --recordings DIR"));
        var log = app.Logger;

        app.MapPost("/api/navigation/replays/search", (SearchRequest request) =>
        {
            if (request?.HostName == null) return Results.BadRequest();
            string name = Normalize(request.HostName);
            var history = Scan(folder, log)
                .Where(item => string.Equals(item.HostName, name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Header.StartedUtcTicks).ToList();
            return Results.Json(new
            {
                hostName = name,
                history = history.Take(MaximumResults).Select(item =>
                {
                    var started = new DateTimeOffset(item.Header.StartedUtcTicks, TimeSpan.Zero);
                    // The ZIP's last write is taken as the completion time when it is not earlier.
                    DateTimeOffset? completed = item.WrittenUtc.Ticks >= started.Ticks ? new DateTimeOffset(item.WrittenUtc) : null;
                    return new
                    {
                        roomCode = item.Header.RoomCode, featureCode = item.Header.FeatureCode, hostName = item.HostName,
                        status = "completed", archiveAvailable = true, startedUtc = started, completedUtc = completed,
                        zipBytes = item.Bytes
                    };
                }),
                hasMore = history.Count > MaximumResults
            });
        });

        app.MapGet("/api/navigation/replays/{room}/{feature}/archive.zip", (string room, string feature) =>
        {
            var item = Find(folder, log, room, feature);
            return item == null ? Results.NotFound() : Results.File(item.Path, "application/zip");
        });

        app.MapPost("/api/navigation/replays/{room}/{feature}/downloaded", (string room, string feature, DownloadedRequest request) =>
        {
            var item = Find(folder, log, room, feature);
            if (item == null) return Results.NotFound();
            string hash;
            using (var stream = File.OpenRead(item.Path)) hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            log.LogInformation("Downloaded {Room}-{Feature}: sha256 {Result}", room, feature,
                string.Equals(request?.Sha256, hash, StringComparison.OrdinalIgnoreCase) ? "matches" : "does not match");
            return Results.Accepted();
        });
        return app;
    }

    private static Recording Find(string folder, ILogger log, string room, string feature)
        => Scan(folder, log).FirstOrDefault(item => item.Header.RoomCode == room && item.Header.FeatureCode == feature);

    /// <summary>
    /// Every fully verified replay ZIP in the folder, in name order, the first file of a recording
    /// only; a ZIP without a metadata hostName is served but matches no host.
    /// </summary>
    private static List<Recording> Scan(string folder, ILogger log)
    {
        var result = new List<Recording>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string path in Directory.GetFiles(folder, "*.zip").OrderBy(path => path, StringComparer.Ordinal))
        {
            try
            {
                var header = ReplayInput.InspectFile(path, true);
                if (!seen.Add(header.RoomCode + "." + header.FeatureCode)) continue;
                result.Add(new Recording(path, header, HostName(path), new FileInfo(path).Length, File.GetLastWriteTimeUtc(path)));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or JsonException)
            {
                log.LogWarning("Skipped {Path}: {Message}", path, error.Message);
            }
        }
        return result;
    }

    private static string HostName(string path)
    {
        using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
        {
            var entry = zip.GetEntry("metadata.json");
            if (entry == null) return null;
            using (var stream = entry.Open())
            using (var document = JsonDocument.Parse(stream))
            {
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("hostName", out var value) && value.ValueKind == JsonValueKind.String
                    ? Normalize(value.GetString()) : null;
            }
        }
    }

    private static string Normalize(string hostName) => hostName.Normalize(NormalizationForm.FormC).Trim();
}
