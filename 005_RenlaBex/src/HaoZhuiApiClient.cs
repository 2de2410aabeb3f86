using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>
/// Client for the app's own business server (BusinessEndpoint). Ordinary calls use the normal
/// transport; AI, points and music recognition use the pinned transport, which never follows a
/// redirect. Replies are JSON objects; a non-2xx status or "ok"/"success" false becomes an
/// ApiException, and a ban or takeover of the caller's session also raises AccountBanned.
/// </summary>
public sealed partial class HaoZhuiApiClient
{
    public const string ApiPrefix = "/pririria_api/public/index.php/api/";
    private const int PinnedReplyLimit = 256 * 1024;
    private const int AiAnswerLimit = 65536;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly HttpClient _pinned;

    public HaoZhuiApiClient()
        : this(new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidateCertificate }, CreateMusicRecognitionHandler())
    {
    }

    public HaoZhuiApiClient(HttpMessageHandler handler) : this(handler, null)
    {
    }

    /// <summary>Without a pinned handler, the pinned calls use the normal one too.</summary>
    public HaoZhuiApiClient(HttpMessageHandler handler, HttpMessageHandler? pinnedHandler)
    {
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(240) };
        _pinned = pinnedHandler is null ? _http : new HttpClient(pinnedHandler) { Timeout = TimeSpan.FromSeconds(240) };
    }

    /// <summary>Raised with the access token of the session whose request met a ban or takeover.</summary>
    public event Action<string, ApiException>? AccountBanned;

    /// <summary>Host (and port, when not the default) of the business server.</summary>
    public static string PreferredIp => BusinessEndpoint.Origin.Authority;

    public static string BaseUrl => BusinessEndpoint.OriginText + "/pririria_api/public/index.php";

    public static IReadOnlyList<string> DesktopUpdateInfoUrls => [BusinessEndpoint.OriginText + "/haozhui_update/desktop_latest.json"];

    private static string DeviceId { get; } = StableDeviceId(Environment.MachineName, Environment.UserName);

    /// <summary>"win-" and the lowercase SHA-256 of machine and user name: one id per Windows account.</summary>
    public static string StableDeviceId(string machine, string user) =>
        "win-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine + "\n" + user))).ToLowerInvariant();

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    // ---- account ----

    /// <summary>
    /// Without a chosen device the server may answer with the account's device list instead of a
    /// session; that answer throws LoginDeviceSelectionRequired and the caller logs in again with
    /// the chosen id.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string username, string password, bool replaceDevice = true,
        CancellationToken cancellationToken = default, string? loginDevice = null)
    {
        var body = new Dictionary<string, object>
        {
            ["username"] = username, ["password"] = password, ["replaceDevice"] = replaceDevice,
            ["selectDevice"] = true, ["deviceId"] = DeviceId
        };
        if (loginDevice is not null) body["loginDevice"] = loginDevice;
        var root = await SendAsync(HttpMethod.Post, "/api/auth/login", body, "", cancellationToken).ConfigureAwait(false);
        if (root.TryGetProperty("requiresDeviceSelection", out var select) && select.ValueKind == JsonValueKind.True)
            throw new LoginDeviceSelectionRequired(root);
        var token = Text(root, "token");
        if (token.Length == 0) throw new IOException("登录结果不完整，请重试。");
        var user = root.TryGetProperty("user", out var value) ? value : default;
        var session = new UserSession(username, "", token, Text(root, "refreshToken"), Long(root, "expiresAt"));
        return new AuthResult(WithUser(session, user, PlaybackAccess.Accept(token, user)), Text(root, "message"));
    }

    /// <summary>
    /// Rotates the credential; never replaces another device's login. A reply without a new token
    /// is an IOException, not a revocation. Without a complete user the new token only inherits the
    /// old token's remaining playback allowance.
    /// </summary>
    public async Task<UserSession> RefreshTokenAsync(UserSession session, bool autoRegister = false,
        CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Post, "/api/auth/refresh",
            new { refreshToken = session.RefreshToken, replaceDevice = false, autoRegister, deviceId = DeviceId }, "",
            cancellationToken).ConfigureAwait(false);
        var token = Text(root, "token");
        if (token.Length == 0) throw new IOException("登录状态刷新结果不完整，请稍后重试。");
        var user = root.TryGetProperty("user", out var value) ? value : default;
        var verified = PlaybackAccess.Rotate(session.Token, token, user);
        return WithUser(session with
        {
            Token = token,
            RefreshToken = Text(root, "refreshToken", session.RefreshToken),
            ExpiresAt = Long(root, "expiresAt", session.ExpiresAt)
        }, user, verified);
    }

    /// <summary>
    /// Reads the account. An incomplete membership answer keeps the session as it was; with
    /// requirePlaybackStatus it throws instead, so new playback never starts on a cached lease.
    /// </summary>
    public async Task<UserSession> GetCurrentUserAsync(UserSession session, CancellationToken cancellationToken = default,
        bool requirePlaybackStatus = false)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/me", null, session.Token, cancellationToken).ConfigureAwait(false);
        var user = root.TryGetProperty("user", out var value) ? value : default;
        var verified = PlaybackAccess.Accept(session.Token, user);
        if (!verified && requirePlaybackStatus) throw new HttpRequestException("会员状态暂未核验，请稍后重试。");
        return WithUser(session, user, verified);
    }

    /// <summary>
    /// Waits on the server until the account's state changes, with the refresh credential so the
    /// watch outlives access-token rotation; a ban is reported against the access token. The reply
    /// renews the playback allowance; an incomplete one is an IOException.
    /// </summary>
    public async Task WaitAccountRestrictionAsync(UserSession session, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/account/watch", null, session.RefreshToken, cancellationToken,
            notify: session.Token).ConfigureAwait(false);
        if (!root.TryGetProperty("user", out var user) || !PlaybackAccess.Accept(session.Token, user))
            throw new IOException("账号状态核验结果不完整。");
    }

    /// <summary>Tells the server this device is online with the session.</summary>
    public async Task<string> SendOnlineHeartbeatAsync(UserSession session, CancellationToken cancellationToken = default) =>
        Text(await SendAsync(HttpMethod.Post, "/api/heartbeat", new { deviceId = DeviceId }, session.Token, cancellationToken)
            .ConfigureAwait(false), "message");

    /// <summary>Reads the profile, or saves it when a body is given.</summary>
    public Task<JsonElement> AccountProfileAsync(UserSession session, JsonElement? body, CancellationToken cancellationToken = default) =>
        SendAsync(body is null ? HttpMethod.Get : HttpMethod.Post, "/api/account/profile", body, session.Token, cancellationToken);

    /// <summary>
    /// Applies a user object to the session. Membership changes only with a verified answer;
    /// other fields keep their value when absent.
    /// </summary>
    private static UserSession WithUser(UserSession session, JsonElement user, bool verified)
    {
        if (user.ValueKind != JsonValueKind.Object) return session;
        return session with
        {
            Username = Text(user, "username", session.Username),
            Nickname = Text(user, "nickname", session.Nickname),
            IsVip = verified ? user.GetProperty("isVip").ValueKind == JsonValueKind.True : session.IsVip,
            VipExpireAt = verified ? Long(user, "vipExpireAt") : session.VipExpireAt,
            VipText = Text(user, "vipText", session.VipText),
            CanManageVip = user.TryGetProperty("canManageVip", out var manage) && manage.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? manage.GetBoolean() : session.CanManageVip,
            DisplayName = Text(user, "displayName", session.DisplayName),
            AiPoints = Long(user, "aiPoints", session.AiPoints),
            AnnouncementRead = Long(user, "announcementRead", session.AnnouncementRead)
        };
    }

    // ---- AI ----

    /// <summary>
    /// Sends one validated chat request (model and messages only). Server errors other than a ban
    /// or takeover come back without the upstream's text. The answer must name the requested model
    /// and stay within 64 KiB of UTF-8.
    /// </summary>
    internal async Task<string> SendAiChatAsync(UserSession session, AiChatRequest request, CancellationToken cancellationToken = default)
    {
        AiChatSession.ValidateRequest(request);
        if (string.IsNullOrEmpty(session?.Token)) throw new InvalidOperationException("请先登录后使用AI聊天。");
        var body = new
        {
            model = request.Model,
            messages = request.Messages.Select(m => m.ImageDataUrl is null
                ? new { role = m.Role, content = (object)m.Text }
                : new { role = m.Role, content = (object)new object[]
                {
                    new { type = "text", text = m.Text }, new { type = "image_url", image_url = new { url = m.ImageDataUrl } }
                } })
        };
        JsonElement root;
        try
        {
            root = await SendAsync(HttpMethod.Post, "/api/ai/chat", body, session!.Token, cancellationToken,
                pinned: true, maxBytes: PinnedReplyLimit).ConfigureAwait(false);
        }
        catch (ApiException error) when (!error.IsAccountRestriction)
        {
            throw new ApiException(error.Code, "ai_unavailable", "AI 服务暂时不可用，请稍后重试。", 0);
        }
        var content = Text(root, "content");
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True || Text(root, "model") != request.Model ||
            string.IsNullOrWhiteSpace(content) || Encoding.UTF8.GetByteCount(content) > AiAnswerLimit)
            throw new InvalidOperationException("AI 暂未返回有效内容，请重试。");
        return content;
    }

    internal async Task<AiConversation> CreateAiConversationAsync(UserSession session, CancellationToken cancellationToken = default, string title = "")
    {
        var root = await SendAsync(HttpMethod.Post, "/api/ai/conversations", title.Length == 0 ? new { } : new { title },
            session.Token, cancellationToken, pinned: true).ConfigureAwait(false);
        return Read<AiConversation>(root, "conversation");
    }

    /// <summary>
    /// Asks the server to transcode a media address the players could not open. PlayUrl is the
    /// transcoded stream, served under /api/video/transcode/.
    /// </summary>
    internal async Task<TranscodeResult> StartVideoTranscodeAsync(UserSession session, string mediaUrl, CancellationToken cancellationToken = default) =>
        Read<TranscodeResult>(await SendAsync(HttpMethod.Post, "/api/video/transcode", new { url = mediaUrl }, session.Token,
            cancellationToken).ConfigureAwait(false));

    /// <summary>beforeId 0 lists the newest conversations; NextBeforeId 0 ends the list.</summary>
    internal async Task<AiConversationList> ListAiConversationsAsync(UserSession session, long beforeId, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/ai/conversations?beforeId=" + beforeId, null, session.Token,
            cancellationToken, pinned: true).ConfigureAwait(false);
        var rows = root.TryGetProperty("conversations", out var list) ? list : root.GetProperty("items");
        return new AiConversationList(rows.Deserialize<List<AiConversation>>(Json) ?? [], Long(root, "nextBeforeId"));
    }

    internal async Task<AiConversationPage> GetAiConversationAsync(UserSession session, long id, long beforeId, CancellationToken cancellationToken = default) =>
        Read<AiConversationPage>(await SendAsync(HttpMethod.Get, "/api/ai/conversations/" + id + "?beforeId=" + beforeId, null,
            session.Token, cancellationToken, pinned: true).ConfigureAwait(false));

    /// <summary>Only the new input goes out; the server holds the conversation's history.</summary>
    internal async Task<AiConversationReply> SendAiConversationMessageAsync(UserSession session, long id, AiConversationSend message,
        CancellationToken cancellationToken = default) =>
        Read<AiConversationReply>(await SendAsync(HttpMethod.Post, "/api/ai/conversations/" + id + "/messages", message,
            session.Token, cancellationToken, pinned: true).ConfigureAwait(false));

    internal async Task<AiConversation> SetAiConversationContinuousAsync(UserSession session, long id, long revision, bool continuous,
        CancellationToken cancellationToken = default) =>
        Read<AiConversation>(await SendAsync(HttpMethod.Post, "/api/ai/conversations/" + id + "/settings", new { revision, continuous },
            session.Token, cancellationToken, pinned: true).ConfigureAwait(false), "conversation");

    internal async Task<AiConversation> ClearAiConversationAsync(UserSession session, long id, long revision, CancellationToken cancellationToken = default) =>
        Read<AiConversation>(await SendAsync(HttpMethod.Post, "/api/ai/conversations/" + id + "/clear", new { revision },
            session.Token, cancellationToken, pinned: true).ConfigureAwait(false), "conversation");

    internal async Task<bool> DeleteAiConversationAsync(UserSession session, long id, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Delete, "/api/ai/conversations/" + id, null, session.Token, cancellationToken, pinned: true).ConfigureAwait(false);
        return true;
    }

    // ---- points and paid features ----

    public Task<JsonElement> PaidChatRequestAsync(UserSession session, string action, object? body, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/ai/paid/" + action, body ?? new { }, session.Token, cancellationToken, pinned: true, maxBytes: PinnedReplyLimit);

    public Task<JsonElement> LuckyRequestAsync(UserSession session, string action, object? body, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/lucky/" + action, body ?? new { }, session.Token, cancellationToken, pinned: true, maxBytes: PinnedReplyLimit);

    public Task<JsonElement> AudioRequestAsync(UserSession session, string action, object? body, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/ai/audio/" + action, body ?? new { }, session.Token, cancellationToken, pinned: true, maxBytes: PinnedReplyLimit);

    /// <summary>
    /// Manager point operations, sent once each through the pinned transport. An account without
    /// manager rights or an unknown action is refused before anything is sent.
    /// </summary>
    public Task<JsonElement> ManagerPointsRequestAsync(UserSession session, string action, object? body, CancellationToken cancellationToken = default)
    {
        if (!session.CanManageVip) throw new InvalidOperationException("当前账号没有管理权限。");
        if (action is not ("lookup" or "preview" or "confirm" or "ledger" or "recover"))
            throw new ArgumentException("未知的积分操作。", nameof(action));
        return SendAsync(HttpMethod.Post, "/api/manager/ai-points/" + action, body ?? new { }, session.Token, cancellationToken,
            pinned: true, maxBytes: PinnedReplyLimit);
    }

    // ---- manager ----

    /// <summary>userId 0 looks the user up by phone alone; otherwise both must name the same user.</summary>
    public async Task<ManagerUser> ManagerLookupUserAsync(UserSession session, string phone, int userId, CancellationToken cancellationToken = default) =>
        ManagerUserFrom(await SendAsync(HttpMethod.Post, "/api/manager/users/lookup", new { phone, userId }, session.Token,
            cancellationToken).ConfigureAwait(false));

    /// <summary>action is "extend" (with days), "forever" or "cancel"; returns the updated user.</summary>
    public async Task<ManagerUser> ManagerOpenVipAsync(UserSession session, ManagerUser user, string action, int days = 0,
        CancellationToken cancellationToken = default) =>
        ManagerUserFrom(await SendAsync(HttpMethod.Post, "/api/manager/users/vip",
            new { userId = user.Id, phone = user.Phone, action, days }, session.Token, cancellationToken).ConfigureAwait(false));

    public async Task<string> ManagerResetPasswordAsync(UserSession session, ManagerUser user, string password,
        CancellationToken cancellationToken = default) =>
        Text(await SendAsync(HttpMethod.Post, "/api/manager/users/reset-password",
            new { userId = user.Id, phone = user.Phone, password }, session.Token, cancellationToken).ConfigureAwait(false), "message");

    public async Task<string> ManagerDeleteUserAsync(UserSession session, ManagerUser user, CancellationToken cancellationToken = default) =>
        Text(await SendAsync(HttpMethod.Post, "/api/manager/users/delete", new { userId = user.Id, phone = user.Phone },
            session.Token, cancellationToken).ConfigureAwait(false), "message");

    public async Task<string> ManagerCreateUserAsync(UserSession session, string phone, string nickname, string password, string gender,
        CancellationToken cancellationToken = default) =>
        Text(await SendAsync(HttpMethod.Post, "/api/manager/users/create", new { phone, nickname, password, gender },
            session.Token, cancellationToken).ConfigureAwait(false), "message");

    /// <summary>NextOffset -1 marks the last page.</summary>
    public async Task<ManagerVipHistoryPage> ManagerVipHistoryAsync(UserSession session, int offset, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/manager/vip-history?offset=" + offset, null, session.Token,
            cancellationToken).ConfigureAwait(false);
        return new ManagerVipHistoryPage(root.GetProperty("items").Deserialize<List<ManagerVipHistoryItem>>(Json) ?? [],
            (int)Long(root, "nextOffset", -1));
    }

    private static ManagerUser ManagerUserFrom(JsonElement root, bool nested = true)
    {
        var user = nested ? root.GetProperty("user") : root;
        return new ManagerUser((int)Long(user, "id"), Text(user, "username"), Text(user, "nickname"), Text(user, "phone"),
            user.TryGetProperty("isVip", out var vip) && vip.ValueKind == JsonValueKind.True, Long(user, "vipExpireAt"),
            Text(user, "vipText"), Long(user, "createdAt"),
            user.TryGetProperty("isManager", out var manager) && manager.ValueKind == JsonValueKind.True, Text(user, "vipRemainingText"))
        {
            IsPhoneOnly = user.TryGetProperty("isPhoneOnly", out var phoneOnly) && phoneOnly.ValueKind == JsonValueKind.True,
            YesterdayUsers = Long(user, "yesterdayUsers"),
            TodayUsers = Long(user, "todayUsers"),
            AllTimeUsers = Long(user, "allTimeUsers"),
            VipActivationChannel = Text(user, "vipActivationChannel"),
            VipActivatedBy = Text(user, "vipActivatedBy"),
            ConnectionIpAddress = Text(user, "connectionIp"),
            IpLocation = Text(user, "ipLocation"),
            IpRangeDescription = Text(user, "ipRange"),
            RecentIpAddresses = user.TryGetProperty("recentIps", out var ips) && ips.ValueKind == JsonValueKind.Array
                ? ips.EnumerateArray().Where(ip => ip.ValueKind == JsonValueKind.String).Select(ip => ip.GetString()!).ToList() : []
        };
    }

    // ---- music ----

    /// <summary>
    /// Runs a music API query ("type=...&amp;id=..." or a URL holding one) on the server, which
    /// alone talks to the upstream. Returns the upstream's reply text.
    /// </summary>
    public async Task<string> GetMusicUpstreamProxyTextAsync(string query, CancellationToken cancellationToken = default) =>
        ProxyText(await SendAsync(HttpMethod.Post, "/api/music/upstream", new { query = MusicQuery(query) }, "",
            cancellationToken).ConfigureAwait(false), "");

    /// <summary>An "id" search looks the ids up; other types search by keyword.</summary>
    public async Task<string> GetMusicSearchProxyTextAsync(string keyword, string source, string type, int page, int limit,
        CancellationToken cancellationToken = default)
    {
        var path = type == "id"
            ? "/api/music/id?source=" + Uri.EscapeDataString(source) + "&ids=" + Uri.EscapeDataString(keyword)
            : "/api/music/search?keyword=" + Uri.EscapeDataString(keyword) + "&source=" + Uri.EscapeDataString(source) +
              "&type=" + Uri.EscapeDataString(type) + "&page=" + page + "&limit=" + limit;
        return ProxyText(await SendAsync(HttpMethod.Get, path, null, "", cancellationToken).ConfigureAwait(false), source);
    }

    /// <summary>A detail section (songs, info, playlists...) of an artist, user, album or list.</summary>
    public async Task<string> GetMusicDetailProxyTextAsync(string kind, string section, string source, string id, int page, int limit,
        CancellationToken cancellationToken = default) =>
        ProxyText(await SendAsync(HttpMethod.Get, "/api/music/detail?kind=" + Uri.EscapeDataString(kind) + "&section=" +
            Uri.EscapeDataString(section) + "&source=" + Uri.EscapeDataString(source) + "&id=" + Uri.EscapeDataString(id) +
            "&page=" + page + "&limit=" + limit, null, "", cancellationToken).ConfigureAwait(false), source);

    public async Task<string> GetOfficialAudioCatalogTextAsync(string source, string albumId, int page, CancellationToken cancellationToken = default) =>
        ProxyText(await SendAsync(HttpMethod.Get, "/api/music/official-catalog?source=" + Uri.EscapeDataString(source) + "&id=" +
            Uri.EscapeDataString(albumId) + "&page=" + page, null, "", cancellationToken).ConfigureAwait(false), source);

    /// <summary>Turns a music API play URL into the media URL the server resolves it to.</summary>
    public async Task<string> ResolveMusicUpstreamMediaUrlAsync(string playUrl, CancellationToken cancellationToken = default) =>
        Text(await SendAsync(HttpMethod.Post, "/api/music/resolve", new { query = MusicQuery(playUrl) }, "",
            cancellationToken).ConfigureAwait(false), "url");

    /// <summary>
    /// Identifies 3 to 10 seconds of 8 kHz mono 16-bit PCM through the pinned transport. Other
    /// lengths are refused before anything is sent.
    /// </summary>
    internal async Task<IReadOnlyList<MusicRecognitionMatch>> RecognizeMusicAsync(byte[] pcm, CancellationToken cancellationToken = default)
    {
        if (pcm is null || pcm.Length < 48_000 || pcm.Length > 160_000 || pcm.Length % 2 != 0)
            throw new InvalidOperationException("识别音频长度无效，请重新选择音频。");
        var root = await SendAsync(HttpMethod.Post, "/api/music/recognize",
            new { format = "pcm_s16le", sampleRate = 8000, channels = 1, audio = Convert.ToBase64String(pcm) }, "",
            cancellationToken, pinned: true, maxBytes: PinnedReplyLimit).ConfigureAwait(false);
        return MusicRecognition.ParseResults(root);
    }

    private static string MusicQuery(string queryOrUrl)
    {
        var text = (queryOrUrl ?? "").Trim();
        var mark = text.IndexOf('?');
        return mark < 0 ? text : text[(mark + 1)..];
    }

    /// <summary>
    /// The upstream's text travels as a string in "payload" or "data" (a JSON value is passed on as
    /// its text). A reply for another source than the one asked for is refused.
    /// </summary>
    private static string ProxyText(JsonElement root, string source)
    {
        foreach (var key in new[] { "source", "platform" })
            if (source.Length > 0 && Text(root, key) is { Length: > 0 } answered && answered != source)
                throw new InvalidOperationException("音乐来源与请求不一致，请重新搜索。");
        foreach (var key in new[] { "payload", "data" })
            if (root.TryGetProperty(key, out var value))
                return value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
        return root.GetRawText();
    }

    // ---- media usage, search, update, live configuration ----

    /// <summary>Asks the server to approve and count one playback or download (see MediaUsage).</summary>
    internal Task<JsonElement> BeginMediaUsageAsync(UserSession session, string operationId, string kind, string module, string resource,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/media-usage/begin", new { operationId, kind, module, resource }, session.Token, cancellationToken);

    /// <summary>The server's whole-site video search.</summary>
    public async Task<IReadOnlyList<VideoResult>> SearchWithServerProxyAsync(string keyword, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/search?keyword=" + Uri.EscapeDataString(keyword), null, "",
            cancellationToken).ConfigureAwait(false);
        return root.GetProperty("results").Deserialize<List<VideoResult>>(Json) ?? [];
    }

    /// <summary>Tries each update-info address in turn; the download address is normalized.</summary>
    public async Task<UpdateInfo?> GetDesktopUpdateInfoAsync(CancellationToken cancellationToken = default)
    {
        Exception? failure = null;
        foreach (var url in DesktopUpdateInfoUrls)
        {
            try
            {
                var info = (await SendAsync(HttpMethod.Get, url, null, "", cancellationToken).ConfigureAwait(false)).Deserialize<UpdateInfo>(Json);
                return info is null ? null : info with { DownloadUrl = BusinessEndpoint.Normalize(info.DownloadUrl) };
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failure = error;
            }
        }
        throw failure!;
    }

    public async Task<LiveConfig> GetLiveConfigAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Get, BusinessEndpoint.OriginText + "/haozhui_update/live_config.json", null, "",
            cancellationToken).ConfigureAwait(false)).Deserialize<LiveConfig>(Json) ?? throw new InvalidDataException("直播配置无效。");

    /// <summary>
    /// Downloads to a ".part" file beside the target and moves it into place when complete. A
    /// non-success status throws DownloadHttpException with the status only.
    /// </summary>
    public async Task DownloadFileAsync(string url, string path, IProgress<(long Received, long Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(BusinessEndpoint.Normalize(url), HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new DownloadHttpException((int)response.StatusCode);
        var total = response.Content.Headers.ContentLength ?? -1;
        var partial = path + ".part";
        try
        {
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = File.Create(partial))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    progress?.Report((received += read, total));
                }
            }
            File.Delete(path);
            File.Move(partial, path);
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }

    // ---- live directory ----

    /// <summary>
    /// True only for a Hong Kong live media link: on the live origin (https on the live host's
    /// default port unless its setting points elsewhere), /pririria_live/play/{channel}/{64 hex}.m3u8
    /// and nothing in the query but the p= permit.
    /// </summary>
    public static bool IsHongKongLiveMediaUrl(string url) =>
        Regex.IsMatch(url ?? "", @"\A" + Regex.Escape(BusinessEndpoint.LiveOrigin) +
            @"/pririria_live/play/[A-Za-z0-9_-]{1,64}/[a-f0-9]{64}\.m3u8\?p=[a-f0-9]{64}\z");

    /// <summary>Replaces the p= permit of Hong Kong live links, so diagnostics never carry it.</summary>
    public static string RedactHongKongLiveLog(string text) =>
        Regex.Replace(text ?? "", @"(/pririria_live/[^\s?#""']*\?(?:[^\s#""']*&)?p=)[^&\s#""']+", "$1[redacted]");

    /// <summary>The 64-hex-digit id of a line reference ending in "{id}.m3u8"; anything else throws.</summary>
    public static string LiveCatalogLineId(string reference)
    {
        var match = Regex.Match((reference ?? "")[((reference ?? "").LastIndexOf('/') + 1)..], @"\A([a-f0-9]{64})\.m3u8\z");
        if (!match.Success) throw new InvalidDataException("直播线路编号无效。");
        return match.Groups[1].Value;
    }

    /// <summary>True for BaseUrl/api/live/line/{source}/{64 hex}.m3u8, giving the line id.</summary>
    public static bool TryLiveCatalogReference(string url, out string lineId)
    {
        lineId = "";
        var prefix = BaseUrl + "/api/live/line/";
        var match = (url ?? "").StartsWith(prefix, StringComparison.Ordinal)
            ? Regex.Match(url![prefix.Length..], @"\A[A-Za-z0-9_-]{1,64}/([a-f0-9]{64})\.m3u8\z")
            : Match.Empty;
        if (!match.Success) return false;
        lineId = match.Groups[1].Value;
        return true;
    }

    /// <summary>The live directory's manifest (empty source id) or one source's playlist, as the server sent it.</summary>
    internal async Task<JsonDocument> GetLiveDirectoryAsync(string sourceId, string token, CancellationToken cancellationToken) =>
        JsonDocument.Parse((await SendAsync(HttpMethod.Get, "/api/live/catalog" + (sourceId.Length > 0 ? "/" + Uri.EscapeDataString(sourceId) : ""),
            null, token, cancellationToken).ConfigureAwait(false)).GetRawText());

    /// <summary>Asks the server for the media link of a line reference; only a Hong Kong live media link is accepted.</summary>
    internal async Task<string> ResolveLiveLineAsync(string reference, string token, CancellationToken cancellationToken)
    {
        if (!TryLiveCatalogReference(reference, out _)) throw new InvalidDataException("直播线路编号无效。");
        var url = Text(await SendAsync(HttpMethod.Post, reference, new { }, token, cancellationToken).ConfigureAwait(false), "url");
        return IsHongKongLiveMediaUrl(url) ? url : throw new InvalidDataException("直播线路地址无效。");
    }

    /// <summary>
    /// The stage and the exception types (and API status codes) of a directory failure. Messages
    /// are left out: they can hold URLs and permits.
    /// </summary>
    public static string LiveDirectoryFailureDetail(Exception error)
    {
        var parts = new List<string>();
        for (var current = error; current is not null; current = current.InnerException)
            parts.Add(current is ApiException api ? nameof(ApiException) + "(" + api.Code + ")" : current.GetType().Name);
        return "stage=hongkong_directory error=" + string.Join(">", parts);
    }

    /// <summary>
    /// Makes at most two calls. A replayable request is sent again once after a connection failure,
    /// a timeout or a 502/503/504; a TLS failure, another API answer, bad data or cancellation is
    /// never retried, and a request that is not replayable is never sent twice. The wait is
    /// injectable for the self-check.
    /// </summary>
    public static async Task<T> RetryLiveDirectoryAsync<T>(bool replayable, Func<Task<T>> request, CancellationToken cancellationToken,
        Func<CancellationToken, Task>? wait = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await request().ConfigureAwait(false);
            }
            catch (Exception error) when (attempt == 0 && replayable && !cancellationToken.IsCancellationRequested &&
                TemporaryLiveDirectoryFailure(error))
            {
                await (wait?.Invoke(cancellationToken) ?? Task.Delay(500, cancellationToken)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A definite verdict anywhere in the chain wins; only then does a connection-level failure
    /// count. On net48 HttpRequestException carries no status: server answers arrive as ApiException.
    /// </summary>
    private static bool TemporaryLiveDirectoryFailure(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException or OperationCanceledException or InvalidDataException) return false;
            if (current is ApiException api) return api.Code is 502 or 503 or 504;
        }
        for (var current = error; current is not null; current = current.InnerException)
            if (current is HttpRequestException or SocketException or TimeoutException or IOException) return true;
        return false;
    }

    // ---- transport ----

    /// <summary>
    /// Sends one request (never retried) and returns the reply's JSON object. path is an API path
    /// ("/api/...") or an absolute URL. The bearer token also names the session that a ban answer is
    /// reported for, unless notify names another.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, string bearer,
        CancellationToken cancellationToken, string? notify = null, bool pinned = false, int maxBytes = int.MaxValue)
    {
        using var request = new HttpRequestMessage(method, path.StartsWith("/", StringComparison.Ordinal)
            ? BaseUrl + path : path);
        if (bearer.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        PlaybackAccess.Authorize(request);
        using var response = await (pinned ? _pinned : _http).SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        var text = await ReadAsync(response.Content, maxBytes, cancellationToken).ConfigureAwait(false);
        JsonElement? root = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object) root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }
        var refused = root is { } reply && (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False ||
            reply.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False);
        if (!response.IsSuccessStatusCode || refused) throw Failure((int)response.StatusCode, root, notify ?? bearer);
        return root ?? throw new InvalidOperationException("服务器回复无效，请稍后重试。");
    }

    /// <summary>
    /// Reads the body, refusing one over maxBytes by its declared length or while it streams in.
    /// </summary>
    private static async Task<string> ReadAsync(HttpContent? content, int maxBytes, CancellationToken cancellationToken)
    {
        if (content is null) return "";
        if (content.Headers.ContentLength > maxBytes) throw new InvalidOperationException("服务器回复过大。");
        using var stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes) throw new InvalidOperationException("服务器回复过大。");
            buffer.Write(chunk, 0, read);
        }
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>
    /// Builds the error of a refused request. The machine code comes from "code" or "error" and the
    /// text from "message" (or "error" beside a code). A ban or takeover is reported for notify.
    /// </summary>
    private ApiException Failure(int status, JsonElement? root, string notify)
    {
        var reply = root ?? default;
        string code = Text(reply, "code"), error = Text(reply, "error"), message = Text(reply, "message");
        var text = message.Length > 0 ? message
            : code.Length > 0 && error.Length > 0 ? error
            : "服务器暂时无法完成请求（HTTP " + status + "）。";
        var failure = new ApiException(status, code.Length > 0 ? code : error, text, Long(reply, "login_ban_until"));
        if (failure.IsAccountRestriction && notify.Length > 0) AccountBanned?.Invoke(notify, failure);
        return failure;
    }

    private static T Read<T>(JsonElement root, string? property = null) =>
        (property is null ? root : root.GetProperty(property)).Deserialize<T>(Json) ?? throw new InvalidOperationException("服务器回复无效，请稍后重试。");

    private static string Text(JsonElement element, string key, string fallback = "") =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : fallback;

    private static long Long(JsonElement element, string key, long fallback = 0) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number : fallback;

    /// <summary>A refused request: Code is the HTTP status, Error the server's machine code.</summary>
    public sealed class ApiException : Exception
    {
        public ApiException(int code, string error, string message, long loginBanUntil) : base(message)
        {
            Code = code;
            Error = error ?? "";
            LoginBanUntil = loginBanUntil;
        }

        public int Code { get; }
        public string Error { get; }
        /// <summary>Unix seconds until which a banned account cannot log in; 0 when not given.</summary>
        public long LoginBanUntil { get; }
        public bool IsAccountBanned => Error == "account_banned";
        public bool IsSessionReplaced => Error == "session_replaced";
        /// <summary>A ban or a login taken over by another device: the session ends with a notice.</summary>
        public bool IsAccountRestriction => IsAccountBanned || IsSessionReplaced;
    }
}
