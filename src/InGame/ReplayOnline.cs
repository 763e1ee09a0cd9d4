/*
 * Queries an online replay service for one host's finished recordings and downloads a chosen
 * archive, either into a cache folder where ReplayInput.ResolveFile turns it into a recording, or
 * into a library folder under a fixed file name. SearchAsync posts the normalized host name, reads
 * a size-capped body and passes it to ParseSearchResponse, which rejects the whole list if any
 * part breaks its shape rules. DownloadCoreAsync streams the archive into a ".partial" file
 * through CopyBoundedAsync, renames it to a temporary zip, checks its header against the chosen
 * item, then commits or resolves it, and its finally block tries to delete both temporary paths.
 * After a new library file is committed, a SHA-256 of the streamed bytes is posted back to the
 * service, and a failed post is ignored. LocalReplayItem and ReplayLibraryItem pair local file
 * headers with online entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PeakPacketReplay.Core;
using Debug = UnityEngine.Debug;

namespace PeakPacketReplay.InGame
{
    /// <summary>
    /// One entry of a search result, built by ParseSearchResponse from a validated history object;
    /// FeatureCode is upper-cased there and both times are converted to UTC.
    /// </summary>
    public sealed class OnlineReplayItem
    {
        public string RoomCode { get; }
        public string FeatureCode { get; }
        public string HostName { get; }
        public DateTimeOffset StartedUtc { get; }
        public DateTimeOffset? CompletedUtc { get; }
        /// <summary>
        /// Null when the service sent no zipBytes or sent null; otherwise a positive byte count
        /// that DownloadCoreAsync requires to match the response's Content-Length.
        /// </summary>
        public long? ZipBytes { get; }

        internal OnlineReplayItem(string roomCode, string featureCode, string hostName,
            DateTimeOffset startedUtc, DateTimeOffset? completedUtc, long? zipBytes)
        {
            RoomCode = roomCode;
            FeatureCode = featureCode;
            HostName = hostName;
            StartedUtc = startedUtc;
            CompletedUtc = completedUtc;
            ZipBytes = zipBytes;
        }
    }

    public sealed class OnlineReplaySearchResult
    {
        public string HostName { get; }
        public IReadOnlyList<OnlineReplayItem> History { get; }
        /// <summary>
        /// Copied from the service's hasMore field, which must be a JSON boolean or the whole
        /// response is rejected.
        /// </summary>
        public bool HasMore { get; }

        internal OnlineReplaySearchResult(string hostName, List<OnlineReplayItem> history, bool hasMore)
        {
            HostName = hostName;
            // AsReadOnly wraps the list, so callers cannot change the entries through History.
            History = history.AsReadOnly();
            HasMore = hasMore;
        }
    }

    /// <summary>
    /// Owns one HttpClient and its handler; every request carries its own deadline instead of a
    /// client-wide timeout.
    /// </summary>
    public sealed class OnlineReplayClient : IDisposable
    {
        /// <summary>
        /// Cap on the search response in bytes, checked against Content-Length, while streaming,
        /// and again on the decoded string in ParseSearchResponse.
        /// </summary>
        public const int MaximumSearchBytes = 128 * 1024;
        /// <summary>
        /// Limits the number of history entries and, in NormalizeHostName, the length of a host
        /// name counted in code points.
        /// </summary>
        public const int MaximumResults = 100;
        public const string DefaultOrigin = "https://replays.example";

        /// <summary>
        /// Writes no byte-order mark and throws DecoderFallbackException on invalid bytes, which
        /// SearchAsync turns into the invalid-list error.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        private readonly Uri origin;
        private readonly string cacheDirectory;
        private readonly HttpClient client;
        private readonly TimeSpan searchTimeout;
        private readonly TimeSpan downloadTimeout;

        /// <summary>
        /// The default handler follows no redirects, sends no cookies or default credentials and
        /// never decompresses, so CheckResponse rejects any response that declares a
        /// Content-Encoding; searches get 20 seconds and downloads 180 seconds.
        /// </summary>
        public OnlineReplayClient(string cacheDirectory, string origin = DefaultOrigin)
            : this(cacheDirectory, origin, new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false,
                    UseDefaultCredentials = false,
                    AutomaticDecompression = DecompressionMethods.None
                }, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(180))
        {
        }

        /// <summary>
        /// Validates the origin before anything else and stores the cache directory as a full path.
        /// HttpClient.Timeout is infinite because each call builds its own linked deadline, and
        /// passing true makes the client dispose the handler.
        /// </summary>
        internal OnlineReplayClient(string cacheDirectory, string origin, HttpMessageHandler handler,
            TimeSpan searchTimeout, TimeSpan downloadTimeout)
        {
            this.origin = ValidateOrigin(origin);
            if (string.IsNullOrWhiteSpace(cacheDirectory)) { throw new ArgumentException("回放缓存目录无效。", nameof(cacheDirectory)); }
            this.cacheDirectory = Path.GetFullPath(cacheDirectory);
            if (searchTimeout <= TimeSpan.Zero || downloadTimeout <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(searchTimeout)); }
            this.searchTimeout = searchTimeout;
            this.downloadTimeout = downloadTimeout;
            client = new HttpClient(handler, true) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// NormalizeHostName runs before the try block, so a bad name surfaces as an
        /// ArgumentException rather than a timeout or IO error.
        /// </summary>
        public async Task<OnlineReplaySearchResult> SearchAsync(
            string hostName,
            CancellationToken cancellationToken)
        {
            var normalized = NormalizeHostName(hostName);
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // One deadline covers sending the request, waiting for headers and reading the
                // body.
                deadline.CancelAfter(searchTimeout);
                try
                {
                    using (var request = Request(HttpMethod.Post, "/api/navigation/replays/search"))
                    {
                        var body = JsonConvert.SerializeObject(new { hostName = normalized });
                        request.Content = new StringContent(body, Utf8, "application/json");
                        using (var response = await client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                        {
                            CheckResponse(response);
                            // Rejects early when the declared length exceeds the cap; a missing
                            // Content-Length passes here and is limited while the body is copied.
                            if (response.Content.Headers.ContentLength > MaximumSearchBytes) { throw InvalidList(); }
                            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var buffer = new MemoryStream())
                            {
                                // Passing Content-Length makes a body that is shorter or longer
                                // than declared fail.
                                await CopyBoundedAsync(stream, buffer, MaximumSearchBytes,
                                    response.Content.Headers.ContentLength, deadline.Token, null).ConfigureAwait(false);
                                deadline.Token.ThrowIfCancellationRequested();
                                return ParseSearchResponse(Utf8.GetString(buffer.ToArray()), normalized);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only the internal deadline becomes a TimeoutException; a cancellation
                    // requested by the caller propagates unchanged.
                    throw new TimeoutException("查询录像超时，请稍后重试。");
                }
                catch (HttpRequestException)
                {
                    // Connection-level failures are reported as IOException with a user-facing
                    // message.
                    throw new IOException("暂时无法连接录像服务，请稍后重试。");
                }
                catch (DecoderFallbackException)
                {
                    throw InvalidList();
                }
            }
        }

        /// <summary>
        /// Cache mode: no library destination and no hash, and the result is the path that
        /// ReplayInput.ResolveFile returns under the cache's online-recordings folder.
        /// </summary>
        public Task<string> DownloadAndResolveAsync(OnlineReplayItem item,
            CancellationToken cancellationToken, IProgress<double> progress = null)
            => DownloadCoreAsync(item, null, cancellationToken, progress);

        /// <summary>
        /// Library mode: Path.GetFullPath runs before the download starts, so an unusable
        /// libraryDirectory throws right away.
        /// </summary>
        public Task<string> DownloadAsync(OnlineReplayItem item, string libraryDirectory,
            CancellationToken cancellationToken, IProgress<double> progress = null)
            => DownloadCoreAsync(item, Path.GetFullPath(libraryDirectory), cancellationToken, progress);

        /// <summary>
        /// Both public download methods end here; a null libraryDirectory selects cache mode, and
        /// the returned string is the final local path.
        /// </summary>
        private async Task<string> DownloadCoreAsync(OnlineReplayItem item, string libraryDirectory,
            CancellationToken cancellationToken, IProgress<double> progress)
        {
            if (item == null) { throw new ArgumentNullException("item"); }
            // Room and feature codes are checked before they are used in file names and in the
            // request URL.
            ValidateIdentity(item.RoomCode, item.FeatureCode);
            if (item.ZipBytes.HasValue && item.ZipBytes.Value <= 0) { throw new InvalidDataException("录像包大小不正确，请重新查询录像。"); }
            string destination;
            string complete;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
            var downloads = libraryDirectory ?? Path.Combine(cacheDirectory, "online-downloads");
            // A random GUID name keeps concurrent downloads apart; bytes go to the ".partial" file
            // first, and only a complete body is renamed to this name.
            complete = Path.Combine(downloads,
                ".download-" + Guid.NewGuid().ToString("N") + ".zip");
            var partial = complete + ".partial";
            destination = libraryDirectory == null ? null
                : Path.Combine(downloads, "PEAK-" + item.RoomCode + "-" + item.FeatureCode + ".zip");
            // The hash is only needed in library mode; a using statement accepts a null resource
            // and then disposes nothing.
            using (var digest = destination == null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                try
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    // The downloads folder goes through ReplayInput.CheckNoLinks both before and
                    // after CreateDirectory.
                    ReplayInput.CheckNoLinks(downloads);
                    Directory.CreateDirectory(downloads);
                    ReplayInput.CheckNoLinks(downloads);
                    // An existing library file that passes full verification is returned without
                    // any network request and without posting a hash; verification runs on a
                    // worker thread with the caller's token.
                    if (destination != null && File.Exists(destination) && await Task.Run(
                        () => IsVerifiedReplay(destination, item, cancellationToken),
                        cancellationToken).ConfigureAwait(false))
                    {
                        progress?.Report(1);
                        return destination;
                    }
                    var path = "/api/navigation/replays/" + item.RoomCode
                        + "/" + item.FeatureCode + "/archive.zip";
                    using (var request = Request(HttpMethod.Get, path))
                    {
                        // The download deadline starts only after the local checks, and
                        // CopyBoundedAsync resets it after every received chunk, so it limits the
                        // wait for headers and the gap between chunks rather than the total
                        // download time.
                        deadline.CancelAfter(downloadTimeout);
                        using (var response = await client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                        {
                            CheckResponse(response);
                            var reportedLength = response.Content.Headers.ContentLength;
                            // The search result's size takes priority over the header. For
                            // example, ZipBytes 1000 with Content-Length 1200 is rejected, and so
                            // is a null ZipBytes with no Content-Length.
                            var expectedLength = item.ZipBytes ?? reportedLength;
                            if (!expectedLength.HasValue || expectedLength.Value <= 0
                                || (reportedLength.HasValue && reportedLength.Value <= 0)
                                || (item.ZipBytes.HasValue && reportedLength.HasValue
                                    && item.ZipBytes != reportedLength))
                                throw new InvalidDataException("录像包大小不正确，请重新查询录像。");
                            var size = expectedLength.Value;
                            // Checks for enough free disk space for the full expected size before
                            // creating the file.
                            if (ReplayInput.AvailableDiskBytes(downloads) < size)
                                throw new IOException("本地空间不足，无法下载录像。");
                            // CreateNew fails if the partial path already exists; the file stream
                            // is asynchronous with a 64 KiB buffer.
                            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
                                FileShare.None, 65536, true))
                            {
                                // Using size as both the cap and the expected length means the
                                // body must be exactly size bytes; the digest sees the same bytes
                                // that are written to disk.
                                await CopyBoundedAsync(input, output, size, expectedLength,
                                    deadline.Token, progress, digest,
                                    () => deadline.CancelAfter(downloadTimeout)).ConfigureAwait(false);
                                // The flush uses the caller's token, so it cannot be interrupted
                                // by the download deadline.
                                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                            }
                            deadline.Token.ThrowIfCancellationRequested();
                            // Switches the deadline off because the remaining work observes only
                            // the caller's token.
                            deadline.CancelAfter(Timeout.InfiniteTimeSpan);
                            ReplayInput.CheckNoLinks(downloads);
                            // Renames within the same folder; File.Move throws if the target
                            // exists, which the random name makes unlikely.
                            File.Move(partial, complete);
                            var result = await Task.Run(() =>
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // Full content verification runs only in library mode; in cache
                                // mode only the header identity is compared here.
                                ValidateDownloadedIdentity(complete, item, destination != null, cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();
                                if (destination != null)
                                {
                                    // CommitDownload reports whether this call placed a new file,
                                    // which decides whether the hash is posted.
                                    return CommitDownload(complete, destination, item, cancellationToken);
                                }
                                var resolved = ReplayInput.ResolveFile(complete,
                                    Path.Combine(cacheDirectory, "online-recordings"), cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();
                                // False here keeps cache-mode downloads from posting a hash.
                                return (resolved, false);
                            }, cancellationToken).ConfigureAwait(false);
                            // No report is sent when an already verified file at the destination
                            // was kept instead of the new download.
                            if (result.Item2 && digest != null)
                            {
                                // Formats the hash as lowercase hex without separators; the bytes
                                // 0xAB 0x01 become "ab01".
                                var downloadedHash = BitConverter.ToString(digest.GetHashAndReset())
                                    .Replace("-", string.Empty).ToLowerInvariant();
                                await ReportDownloadedAsync(item, downloadedHash, cancellationToken)
                                    .ConfigureAwait(false);
                            }
                            progress?.Report(1);
                            return result.Item1;
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // As in SearchAsync, only the internal deadline is reported as a timeout.
                    throw new TimeoutException("下载录像超时，请稍后重试。");
                }
                catch (HttpRequestException)
                {
                    throw new IOException("暂时无法下载录像，请稍后重试。");
                }
                finally
                {
                    // Deletes whichever temporary files still exist: after a successful move these
                    // paths are gone, and in cache mode the temporary zip is deleted once
                    // ResolveFile has returned.
                    DeleteOwnTemporary(partial);
                    DeleteOwnTemporary(complete);
                }
            }
            }
        }

        /// <summary>
        /// Posts the hash and ignores the response status. Cancellation, HTTP, disposal and IO
        /// errors are swallowed, so a failed report never fails a download that has already been
        /// committed.
        /// </summary>
        private async Task ReportDownloadedAsync(OnlineReplayItem item, string sha256,
            CancellationToken cancellationToken)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Waits at most five seconds, or searchTimeout if that is shorter.
                deadline.CancelAfter(searchTimeout < TimeSpan.FromSeconds(5)
                    ? searchTimeout : TimeSpan.FromSeconds(5));
                try
                {
                    // Returns without a request when the caller's token is already cancelled.
                    if (deadline.IsCancellationRequested)
                    {
                        return;
                    }
                    var path = "/api/navigation/replays/" + item.RoomCode
                        + "/" + item.FeatureCode + "/downloaded";
                    using (var request = Request(HttpMethod.Post, path))
                    {
                        request.Content = new StringContent(
                            JsonConvert.SerializeObject(new { sha256 }), Utf8, "application/json");
                        using (var response = await client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false)) { }
                    }
                }
                catch (Exception error) when (error is OperationCanceledException
                    || error is HttpRequestException || error is ObjectDisposedException
                    || error is IOException)
                {
                }
            }
        }

        /// <summary>
        /// Combines the origin with an absolute path; ValidateOrigin ensures the origin's own path
        /// is just "/".
        /// </summary>
        private HttpRequestMessage Request(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, new Uri(origin, path));
            // The Origin header carries the scheme, host and any non-default port, without a
            // trailing slash.
            request.Headers.TryAddWithoutValidation("Origin",
                origin.GetLeftPart(UriPartial.Authority));
            return request;
        }

        /// <summary>
        /// Maps 404 and 410 to an expired-or-deleted message and 429 to a rate-limit message; any
        /// other non-success status gets a generic IOException.
        /// </summary>
        private static void CheckResponse(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound
                || response.StatusCode == HttpStatusCode.Gone)
            {
                throw new IOException("录像已过期或已删除。");
            }
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new IOException("查询过于频繁，请稍后重试。");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new IOException("录像服务暂时不可用，请稍后重试。");
            }
            // The handler does no decompression, so an encoded body would be read raw; any
            // declared encoding is rejected instead.
            if (response.Content.Headers.ContentEncoding.Count > 0)
            {
                throw new InvalidDataException("录像服务返回了不支持的压缩格式。");
            }
        }

        /// <summary>
        /// Internal and static so a JSON string can be checked without a network call; the
        /// requested name is normalized again and compared with the returned names.
        /// </summary>
        internal static OnlineReplaySearchResult ParseSearchResponse(string json, string requestedHostName)
        {
            var expected = NormalizeHostName(requestedHostName);
            // Repeats the byte cap because callers other than SearchAsync can pass any string.
            if (Utf8.GetByteCount(json) > MaximumSearchBytes) { throw InvalidList(); }
            // Every JsonException, ArgumentException, FormatException or OverflowException raised
            // inside, including NormalizeHostName's ArgumentException for a bad returned name,
            // becomes the same InvalidDataException.
            try
            {
                // DateParseHandling.None keeps dates as JSON strings, so String accepts them and
                // ParseDate decides the format; nesting deeper than 12 levels fails.
                using (var reader = new JsonTextReader(new StringReader(json))
                {
                    DateParseHandling = DateParseHandling.None,
                    MaxDepth = 12
                })
                {
                    // A repeated property name raises an error instead of silently keeping one of
                    // the values.
                    var root = JObject.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                    // Any token after the root object makes the response invalid.
                    if (reader.Read()) { throw InvalidList(); }
                    var hostName = NormalizeHostName(String(root, "hostName"));
                    var history = root["history"] as JArray;
                    // The root host name must equal the requested one, ignoring case after
                    // normalization; history must be an array of at most 100 items and hasMore a
                    // boolean.
                    if (!string.Equals(hostName, expected, StringComparison.OrdinalIgnoreCase)
                        || history == null || history.Count > MaximumResults
                        || root["hasMore"] == null || root["hasMore"].Type != JTokenType.Boolean)
                        throw InvalidList();
                    var result = new List<OnlineReplayItem>(history.Count);
                    var identities = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var token in history)
                    {
                        var value = token as JObject;
                        // A single unfinished or unavailable entry rejects the whole list; such
                        // entries are never skipped.
                        if (value == null || String(value, "status") != "completed"
                            || value["archiveAvailable"] == null
                            || value["archiveAvailable"].Type != JTokenType.Boolean
                            || !value["archiveAvailable"].Value<bool>())
                            throw InvalidList();
                        var itemHostName = NormalizeHostName(String(value, "hostName"));
                        if (!string.Equals(itemHostName, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            throw InvalidList();
                        }
                        var room = String(value, "roomCode");
                        // Feature codes are upper-cased while room codes are kept as sent, so the
                        // duplicate key below compares features without regard to case.
                        var feature = String(value, "featureCode").ToUpperInvariant();
                        ValidateIdentity(room, feature);
                        if (!identities.Add(room + "." + feature)) { throw InvalidList(); }
                        var started = ParseDate(String(value, "startedUtc"));
                        // An absent or null completedUtc gives null; any other value must be a
                        // string that ParseDate accepts.
                        DateTimeOffset? completed = value["completedUtc"] == null
                            || value["completedUtc"].Type == JTokenType.Null
                            ? null : ParseDate(String(value, "completedUtc"));
                        if (completed.HasValue && completed.Value < started) throw InvalidList();
                        long? zipBytes = null;
                        if (value["zipBytes"] != null && value["zipBytes"].Type != JTokenType.Null)
                        {
                            // zipBytes must be a JSON integer, so 12.0 or "12" is rejected, and it
                            // must be positive.
                            if (value["zipBytes"].Type != JTokenType.Integer) throw InvalidList();
                            zipBytes = value["zipBytes"].Value<long>();
                            if (zipBytes <= 0) throw InvalidList();
                        }
                        result.Add(new OnlineReplayItem(room, feature, itemHostName, started, completed, zipBytes));
                    }
                    return new OnlineReplaySearchResult(hostName, result, root["hasMore"].Value<bool>());
                }
            }
            catch (JsonException) { throw InvalidList(); }
            catch (ArgumentException) { throw InvalidList(); }
            catch (FormatException) { throw InvalidList(); }
            catch (OverflowException) { throw InvalidList(); }
        }

        /// <summary>
        /// Rejects names over 400 UTF-16 units or containing control characters, applies NFC
        /// normalization and trims whitespace, then counts code points with a surrogate pair
        /// counting as one. The result must have 1 to 100 code points, so "  Ann " becomes "Ann"
        /// with 3, and an all-space name becomes empty and is rejected.
        /// </summary>
        public static string NormalizeHostName(string hostName)
        {
            if (hostName == null) { throw new ArgumentNullException("hostName"); }
            if (hostName.Length > 400) { throw new ArgumentException("玩家昵称过长。", nameof(hostName)); }
            foreach (var value in hostName)
            {
                if (char.IsControl(value)) { throw new ArgumentException("玩家昵称包含无效字符。", nameof(hostName)); }
            }
            var normalized = hostName.Normalize(NormalizationForm.FormC).Trim();
            var units = 0;
            for (var index = 0; index < normalized.Length; index++)
            {
                if (char.IsHighSurrogate(normalized[index])) { index++; }
                units++;
            }
            if (units == 0 || units > MaximumResults) { throw new ArgumentException("玩家昵称为空或过长。", nameof(hostName)); }
            return normalized;
        }

        /// <summary>
        /// Accepts HTTPS, or plain HTTP only for a loopback host, with no user info, query or
        /// fragment and a path of exactly "/"; an origin ending in "/api" is rejected.
        /// </summary>
        private static Uri ValidateOrigin(string value)
        {
            Uri result;
            if (!Uri.TryCreate(value, UriKind.Absolute, out result)
                || (result.Scheme != Uri.UriSchemeHttps
                    && (result.Scheme != Uri.UriSchemeHttp || !result.IsLoopback))
                || result.UserInfo.Length != 0 || result.AbsolutePath != "/"
                || result.Query.Length != 0 || result.Fragment.Length != 0)
            {
                throw new ArgumentException("录像服务地址必须是 HTTPS 网站，开发环境可使用本机 HTTP。", nameof(value));
            }
            return result;
        }

        /// <summary>
        /// Both checks come from ReplayIdentity; the feature code is upper-cased only for the
        /// check, and any failure raises the invalid-list error.
        /// </summary>
        private static void ValidateIdentity(string room, string feature)
        {
            if (!ReplayIdentity.IsRetainedRoomCode(room)
                || feature == null || !ReplayIdentity.IsFeatureCode(feature.ToUpperInvariant()))
            {
                throw InvalidList();
            }
        }

        /// <summary>
        /// Requires at most 64 characters and a 'T' separator, so a date without a time fails; a
        /// value with no offset is read as UTC, and the result is converted to UTC.
        /// </summary>
        private static DateTimeOffset ParseDate(string value)
        {
            DateTimeOffset result;
            if (value.Length > 64 || value.IndexOf('T') < 0
                || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out result)) throw InvalidList();
            return result.ToUniversalTime();
        }

        /// <summary>
        /// The property must exist and be a JSON string; a number, null or missing value raises the
        /// invalid-list error.
        /// </summary>
        private static string String(JObject value, string name)
        {
            if (value[name] == null || value[name].Type != JTokenType.String) { throw InvalidList(); }
            return value[name].Value<string>();
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw InvalidList() and
        /// the compiler sees the branch end.
        /// </summary>
        private static InvalidDataException InvalidList()
            => new InvalidDataException("录像列表格式不正确，请稍后重试。");

        /// <summary>
        /// Each chunk is checked before it is written. With maximum 100, 90 bytes already copied
        /// and a 20-byte chunk, 20 &gt; 10 throws and nothing is written past the cap.
        /// </summary>
        private static async Task CopyBoundedAsync(Stream input, Stream output, long maximum,
            long? contentLength, CancellationToken cancellation, IProgress<double> progress,
            IncrementalHash digest = null, Action onProgress = null)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int count;
            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancellation)
                .ConfigureAwait(false)) != 0)
            {
                if (count > maximum - total || (contentLength.HasValue && count > contentLength.Value - total))
                {
                    throw new InvalidDataException("录像服务返回的数据超过支持的大小。");
                }
                total += count;
                // Runs before the write, so a slow disk write does not count toward the next gap
                // between chunks.
                if (onProgress != null) { onProgress(); }
                await output.WriteAsync(buffer, 0, count, cancellation).ConfigureAwait(false);
                if (digest != null) { digest.AppendData(buffer, 0, count); }
                // Progress uses Content-Length, or the cap if it is unknown, and stops at 0.99;
                // 65536 of 131072 bytes reports 0.5, and callers report 1 only after all checks
                // pass.
                progress?.Report(Math.Min(0.99, (double)total
                    / (contentLength ?? maximum)));
            }
            // The body must match the declared length when one is known, and an empty body always
            // fails.
            if (total != (contentLength ?? total) || total == 0)
            {
                throw new InvalidDataException("录像服务返回的数据不完整。");
            }
        }

        /// <summary>
        /// The header comes from ReplayInput.InspectFile; the room code must match exactly, while
        /// the feature code is compared without regard to case.
        /// </summary>
        private static void ValidateDownloadedIdentity(string zipFile, OnlineReplayItem item,
            bool verifyContents, CancellationToken cancellationToken)
        {
            var header = ReplayInput.InspectFile(zipFile, verifyContents, cancellationToken);
            if (header.RoomCode != item.RoomCode
                || !string.Equals(header.FeatureCode, item.FeatureCode, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("下载的录像与所选记录不一致。");
            }
        }

        /// <summary>
        /// Returns false only for exceptions that ReplayLibrary.IsLocalFileError accepts; any other
        /// exception reaches the caller.
        /// </summary>
        private static bool IsVerifiedReplay(string path, OnlineReplayItem item,
            CancellationToken cancellationToken)
        {
            try
            {
                ReplayInput.CheckNoLinks(path);
                ValidateDownloadedIdentity(path, item, true, cancellationToken);
                return true;
            }
            catch (Exception error) when (ReplayLibrary.IsLocalFileError(error))
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the fixed destination first. If the move fails with an IOException and a file is
        /// already there, a verified copy is kept and reported as not committed; otherwise the
        /// download is saved under the same name with a GUID suffix.
        /// </summary>
        private static (string Path, bool Committed) CommitDownload(string complete, string destination,
            OnlineReplayItem item, CancellationToken cancellationToken)
        {
            ReplayInput.CheckNoLinks(Path.GetDirectoryName(destination));
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Move(complete, destination);
                return (destination, true);
            }
            catch (IOException) when (File.Exists(destination))
            {
                if (IsVerifiedReplay(destination, item, cancellationToken)) { return (destination, false); }
                destination = Path.Combine(Path.GetDirectoryName(destination),
                    Path.GetFileNameWithoutExtension(destination) + "-"
                    + Guid.NewGuid().ToString("N") + ".zip");
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(complete, destination);
                return (destination, true);
            }
        }

        /// <summary>
        /// Swallows IO and access errors, so cleanup never replaces the exception that caused it;
        /// File.Delete does nothing when the file does not exist.
        /// </summary>
        private static void DeleteOwnTemporary(string path)
        {
            try
            {
                ReplayInput.CheckNoLinks(path);
                File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Disposing the client also disposes its handler, as requested in the constructor.
        /// </summary>
        public void Dispose() => client.Dispose();
    }

    /// <summary>
    /// A replay file on disk described by its header; the start time is built from UTC ticks with a
    /// zero offset.
    /// </summary>
    internal sealed class LocalReplayItem
    {
        public string Path { get; }
        public string RoomCode { get; }
        public string FeatureCode { get; }
        public string GameVersion { get; }
        public DateTimeOffset StartedUtc { get; }
        public bool IsDownloaded { get; }

        internal LocalReplayItem(string path, ReplayHeader header, bool isDownloaded)
        {
            Path = path;
            RoomCode = header.RoomCode;
            FeatureCode = header.FeatureCode;
            GameVersion = header.GameVersion;
            StartedUtc = new DateTimeOffset(header.StartedUtcTicks, TimeSpan.Zero);
            IsDownloaded = isDownloaded;
        }
    }

    /// <summary>
    /// Pairs an online entry with a local file. The properties read Online first and fall back to
    /// Local, so Local must be present whenever Online is null.
    /// </summary>
    internal sealed class ReplayLibraryItem
    {
        public OnlineReplayItem Online { get; }
        public LocalReplayItem Local { get; }
        public string RoomCode { get { return Online?.RoomCode ?? Local.RoomCode; } }
        public string FeatureCode
        { get { return Online?.FeatureCode ?? Local.FeatureCode; } }
        public DateTimeOffset StartedUtc
        { get { return Online == null ? Local.StartedUtc : Online.StartedUtc; } }
        /// <summary>
        /// Having both parts gives Downloaded; having only one gives OnlineOnly or LocalOnly.
        /// </summary>
        public ReplayLibraryStatus Status
        {
            get
            {
                return Local == null ? ReplayLibraryStatus.OnlineOnly
                    : Online == null ? ReplayLibraryStatus.LocalOnly : ReplayLibraryStatus.Downloaded;
            }
        }

        internal ReplayLibraryItem(OnlineReplayItem online, LocalReplayItem local)
        {
            Online = online;
            Local = local;
        }
    }
}
