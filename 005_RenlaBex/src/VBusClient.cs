using System.Buffers;
using System.Net.Http.Headers;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

public sealed class VBusClient
{
	public const string ApiBaseUrl = "https://vbus.cc/api/v1/";
	public const string RegisterUrl = "https://www.vbus.cc/register";
	public const string ProgramListNew = "new";
	public const string ProgramListHot = "hot";
	public const string ProgramListRecommend = "recommend";
	public const string UserSectionPrograms = "programs";
	public const string UserSectionAlbums = "albums";
	public const string UserSectionLiked = "liked";
	public const string UserSectionCollected = "collected";
	private const string ProgramListEntryPrefix = "vbus-program-list:";
	private const string UserSectionEntryPrefix = "vbus-user-section:";
	private readonly CookieContainer _cookies;
	private readonly HttpClient _http;
	public const long MaxProgramUploadBytes = 102400000L;
	private readonly HttpClient _writeHttp;

	/// <summary>
	/// The nickname is preferred. When it is blank after HTML-decoding, the username is used, and
	/// with no session the result is empty.
	/// </summary>
	public static string AccountDisplayName(VBusAccountSession? session)
	{
		var nickname = Clean(session?.Nickname);
		return nickname.Length > 0 ? nickname : Clean(session?.Username);
	}

	public VBusClient()
	{
		_cookies = new CookieContainer();
		// This client has no cookie container, so form writes and uploads rely on the token field
		// alone.
		_writeHttp = new HttpClient(RouteToService(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })) { Timeout = TimeSpan.FromMinutes(30) };
		_http = new HttpClient(RouteToService(new HttpClientHandler
		{
			AllowAutoRedirect = false,
			AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
			CookieContainer = _cookies
		}))
		{ Timeout = TimeSpan.FromSeconds(45) };
	}

	/// <summary>
	/// The environment variable RENLABEX_VBUS_URL (e.g. "https://127.0.0.1:8443") sends every
	/// request to a stand-in at that origin, path and query kept. URLs are still built and checked
	/// for vbus.cc. Unset, requests go to the real host.
	/// </summary>
	private static HttpMessageHandler RouteToService(HttpMessageHandler handler)
		=> Environment.GetEnvironmentVariable("RENLABEX_VBUS_URL") is { Length: > 0 } origin
			? new ServiceOriginHandler(new Uri(origin), handler)
			: handler;

	private sealed class ServiceOriginHandler(Uri origin, HttpMessageHandler inner) : DelegatingHandler(inner)
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			request.RequestUri = new Uri(origin, request.RequestUri!.PathAndQuery);
			return base.SendAsync(request, cancellationToken);
		}
	}

	/// <summary>Sends every request, reads and writes alike, through the given handler.</summary>
	internal VBusClient(HttpMessageHandler handler)
	{
		_cookies = new CookieContainer();
		_writeHttp = new HttpClient(handler, false) { Timeout = TimeSpan.FromMinutes(30) };
		_http = new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(45) };
	}

	public async Task<IReadOnlyList<MusicSong>> SearchProgramsAsync(string keyword, int page, CancellationToken cancellationToken = default)
		=> await SearchAsync(keyword, "song", page, cancellationToken).ConfigureAwait(false);

	public async Task<IReadOnlyList<MusicSong>> SearchAsync(string keyword, string? searchType, int page, CancellationToken cancellationToken = default)
	{
		var cleanKeyword = (keyword ?? "").Trim();
		if (cleanKeyword.Length == 0)
			return Array.Empty<MusicSong>();
		// Any type other than "album" searches programs. The service calls that type "program", as
		// SearchUrl shows.
		var normalizedType = searchType == "album" ? "album" : "song";
		var text = await GetTextAsync(SearchUrl(cleanKeyword, normalizedType, page), cancellationToken).ConfigureAwait(false);
		return normalizedType == "album" ? ParseAlbums(text) : ParsePrograms(text);
	}

	public async Task<IReadOnlyList<MusicSong>> GetAlbumProgramsAsync(string albumId, int page, CancellationToken cancellationToken = default)
	{
		var cleanAlbumId = (albumId ?? "").Trim();
		if (cleanAlbumId.Length == 0)
			throw new InvalidOperationException("这个专辑没有可用编号");
		var text = await GetTextAsync(AlbumProgramsUrl(cleanAlbumId, page), cancellationToken).ConfigureAwait(false);
		return ParsePrograms(text);
	}

	public async Task<AlbumDownloadPage> GetAlbumDownloadPageAsync(string albumId, int page, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(albumId))
			throw new InvalidOperationException("这个专辑没有可用编号");
		var text = await GetTextAsync(AlbumProgramsUrl(albumId.Trim(), page), cancellationToken).ConfigureAwait(false);
		return MusicClient.ParseDownloadAlbumPage(text, "vbus", page);
	}

	public async Task<IReadOnlyList<MusicSong>> GetUserProgramsAsync(string uid, int page, CancellationToken cancellationToken = default)
	{
		var cleanUid = (uid ?? "").Trim();
		if (cleanUid.Length == 0)
			throw new InvalidOperationException("这个用户没有可用编号");
		var text = await GetTextAsync(UserProgramsUrl(cleanUid, page), cancellationToken).ConfigureAwait(false);
		return ParsePrograms(text);
	}

	public async Task<IReadOnlyList<MusicSong>> GetProgramListAsync(string listType, int page, CancellationToken cancellationToken = default)
	{
		var normalized = NormalizeProgramListType(listType);
		if (normalized.Length == 0)
			throw new InvalidOperationException("这个节目列表类型不可用");
		return ParsePrograms(await GetTextAsync(ProgramListUrl(normalized, page), cancellationToken).ConfigureAwait(false));
	}

	/// <summary>
	/// The token goes only into the header. A blank token sends the request unauthenticated.
	/// </summary>
	public async Task<VBusUserProfile> GetUserProfileAsync(string uid, string token, CancellationToken cancellationToken = default)
	{
		var cleanUid = (uid ?? "").Trim();
		if (cleanUid.Length == 0)
			throw new InvalidOperationException("声音巴士账号没有可用 UID");
		return ParseUserProfile(await GetTextAsync(UserProfileUrl(cleanUid), cancellationToken, token).ConfigureAwait(false));
	}

	public async Task<IReadOnlyList<MusicSong>> GetUserSectionAsync(
		string sectionType,
		string uid,
		string token,
		int page,
		CancellationToken cancellationToken = default)
	{
		var section = NormalizeUserSectionType(sectionType);
		var cleanUid = (uid ?? "").Trim();
		if (section.Length == 0 || cleanUid.Length == 0)
			throw new InvalidOperationException("声音巴士个人内容入口不可用");
		var url = section switch
		{
			UserSectionPrograms => UserProgramsUrl(cleanUid, page),
			UserSectionAlbums => UserAlbumsUrl(cleanUid, page),
			UserSectionLiked => UserLikedProgramsUrl(cleanUid, page),
			UserSectionCollected => UserCollectedProgramsUrl(cleanUid, page),
			_ => throw new InvalidOperationException("声音巴士个人内容入口不可用")
		};
		var text = await GetTextAsync(url, cancellationToken, token).ConfigureAwait(false);
		return section == UserSectionAlbums ? ParseAlbums(text) : ParsePrograms(text);
	}

	/// <summary>
	/// Links the caller's token to the client's own timeout, so one deadline covers both the
	/// headers and the body read. Callers tell a timeout from a user cancel by checking whether the
	/// caller's token fired. When the timeout is infinite, only the caller's token can cancel.
	/// </summary>
	private static CancellationTokenSource CreateApiRequestBudget(HttpClient client, CancellationToken cancellationToken)
	{
		var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		if (client.Timeout != Timeout.InfiniteTimeSpan)
			budget.CancelAfter(client.Timeout);
		return budget;
	}

	/// <summary>
	/// Reads at most 2 MiB (2,097,152 bytes) of an API body into memory and decodes it with the
	/// charset from the response's Content-Type.
	/// </summary>
	private static async Task<string> ReadApiResponseTextAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		const int maxResponseBytes = 2 * 1024 * 1024;
		cancellationToken.ThrowIfCancellationRequested();
		// A declared length over the cap fails before any byte is read. A missing or false header
		// is still caught by the read loop below.
		var declaredLength = response.Content.Headers.ContentLength;
		if (declaredLength > maxResponseBytes)
			throw new InvalidOperationException("声音巴士返回的数据过大");

		var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		using var _ = body; // net48's Stream has no DisposeAsync.
		using var output = new MemoryStream();
		var buffer = ArrayPool<byte>.Shared.Rent(81920);
		try
		{
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Asks for one byte more than the room left, so a body of exactly the cap still
				// ends cleanly. A body one byte over gives read > remaining and is rejected rather
				// than cut short.
				var remaining = maxResponseBytes - checked((int)output.Length);
				var read = await body.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining + 1)), cancellationToken).ConfigureAwait(false);
				if (read == 0)
					break;
				if (read > remaining)
					throw new InvalidOperationException("声音巴士返回的数据过大");
				output.Write(buffer, 0, read);
			}
			cancellationToken.ThrowIfCancellationRequested();
			// Wraps the bytes in a ByteArrayContent carrying the original ContentType, so
			// ReadAsStringAsync uses the server's charset rather than a fixed encoding.
			using var decoded = new ByteArrayContent(output.GetBuffer(), 0, checked((int)output.Length));
			decoded.Headers.ContentType = response.Content.Headers.ContentType;
			var text = await decoded.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();
			return text;
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}
	public async Task<VBusAccountSession> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
	{
		var cleanUsername = (username ?? "").Trim();
		if (cleanUsername.Length == 0 || string.IsNullOrEmpty(password))
			throw new InvalidOperationException("请输入声音巴士账号和密码");
		using var body = new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["username"] = cleanUsername,
			["password"] = password
		});
		using var request = new HttpRequestMessage(HttpMethod.Post, LoginUrl()) { Content = body };
		request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36");
		request.Headers.TryAddWithoutValidation("Accept", "application/json,text/plain,*/*");
		request.Headers.TryAddWithoutValidation("Accept-Language", "zh-CN,zh;q=0.9");
		using var budget = CreateApiRequestBudget(_http, cancellationToken);
		try
		{
			using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
				throw new InvalidOperationException("声音巴士登录请求失败，HTTP " + ((int)response.StatusCode).ToString());
			var text = await ReadApiResponseTextAsync(response, budget.Token).ConfigureAwait(false);
			var session = ParseLoginResponse(text, cleanUsername);
			budget.Token.ThrowIfCancellationRequested();
			return session;
		}
		catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException("声音巴士登录请求超时，请稍后重试", ex);
		}
	}

	private async Task<HttpResponseMessage> GetResponseAsync(string url, string token, CancellationToken cancellationToken)
	{
		var invalidTarget = !Uri.TryCreate(url, UriKind.Absolute, out var parsedUri)
			|| parsedUri.Scheme != Uri.UriSchemeHttps
			|| !parsedUri.IsDefaultPort
			|| parsedUri.UserInfo.Length > 0
			|| parsedUri.Fragment.Length > 0
			|| parsedUri.Host is not ("vbus.cc" or "www.vbus.cc");
		if (invalidTarget ||
			(!parsedUri!.AbsolutePath.StartsWith("/api/v1/", StringComparison.Ordinal) && !IsProgramSourceUrl(url)) ||
			parsedUri.Query.TrimStart('?').Split('&').Any(part =>
			{
				var rawName = part.Split('=')[0];
				var name = Uri.UnescapeDataString(rawName).ToLowerInvariant();
				return name is "token" or "user_token" or "usertoken";
			}) ||
			token.Any(char.IsControl))
			throw new InvalidOperationException("声音巴士请求地址不可用");
		using var request = new HttpRequestMessage(HttpMethod.Get, parsedUri);
		request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36");
		request.Headers.TryAddWithoutValidation("Accept", "application/json,audio/*,text/plain,*/*");
		// An empty token sends no auth header, which is how the anonymous calls go out.
		if (token.Length > 0)
			request.Headers.TryAddWithoutValidation("X-VBus-Token", token);
		return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A caller token that fires surfaces as OperationCanceledException. The client's own deadline
	/// surfaces as TimeoutException.
	/// </summary>
	private async Task<string> GetTextAsync(string url, CancellationToken cancellationToken, string token = "")
	{
		using var budget = CreateApiRequestBudget(_http, cancellationToken);
		try
		{
			using var response = await GetResponseAsync(url, token, budget.Token).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
				throw new InvalidOperationException("声音巴士请求失败，请稍后重试");
			return await ReadApiResponseTextAsync(response, budget.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException("声音巴士请求超时，请稍后重试", ex);
		}
	}

	/// <summary>
	/// Turns a program source URL into a playable media URL. Redirects are not followed
	/// automatically, so a 3xx is answered by reading Location. A 2xx is answered by extracting a
	/// URL from the body.
	/// </summary>
	internal async Task<string> ResolveProgramMediaAsync(string url, string token, CancellationToken cancellationToken)
	{
		if (!IsProgramSourceUrl(url))
			throw new InvalidOperationException("声音巴士请求地址不可用");
		var requestedUrl = new Uri(url);
		var canonical = "https://vbus.cc" + requestedUrl.AbsolutePath;
		using var budget = CreateApiRequestBudget(_http, cancellationToken);
		try
		{
			using var response = await GetResponseAsync(canonical, token, budget.Token).ConfigureAwait(false);
			var media = "";
			if (response.StatusCode is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest)
			{
				var location = response.Headers.Location;
				if (location is not null)
					media = new Uri(new Uri(canonical), location).AbsoluteUri;
			}
			else if (response.IsSuccessStatusCode)
			{
				media = MusicClient.ExtractMusicUrlFromText(await ReadApiResponseTextAsync(response, budget.Token).ConfigureAwait(false));
			}
			// The resolved media must be an absolute http(s) URL with no user info, must not be
			// loopback, and must not point back into the VBus /api/ path. Anything else, including
			// a 3xx without Location, ends in the same error.
			if (!Uri.TryCreate(media, UriKind.Absolute, out var parsedMedia) ||
				(parsedMedia.Scheme != Uri.UriSchemeHttp && parsedMedia.Scheme != Uri.UriSchemeHttps) ||
				parsedMedia.UserInfo.Length > 0 || parsedMedia.IsLoopback ||
				!MusicClient.IsResolvableMusicMediaUrl(media) ||
				((parsedMedia.Host is "vbus.cc" or "www.vbus.cc") && parsedMedia.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)))
				throw new InvalidOperationException("未获取到声音巴士播放地址");
			budget.Token.ThrowIfCancellationRequested();
			return media;
		}
		catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException("声音巴士播放地址请求超时，请稍后重试", ex);
		}
	}

	public static string ProgramSearchUrl(string keyword, int page) => SearchUrl(keyword, "song", page);
	public static string LoginUrl() => ApiBaseUrl + "user/login";
	public static string AlbumSearchUrl(string keyword, int page) => SearchUrl(keyword, "album", page);
	public static string SearchUrl(string keyword, string? searchType, int page)
	{
		var type = searchType == "album" ? "album" : "program";
		// The page is clamped to at least 1, so 0 or a negative page asks for page 1.
		return ApiBaseUrl + "search?q=" + Utils.UrlEncode((keyword ?? "").Trim()) + "&type=" + type + "&page=" + Math.Max(1, page);
	}
	public static string AlbumProgramsUrl(string albumId, int page)
		=> ApiBaseUrl + "album/program?album_id=" + Utils.UrlEncode((albumId ?? "").Trim()) + "&page=" + Math.Max(1, page);
	public static string UserProgramsUrl(string uid, int page)
		=> ApiBaseUrl + "user/program?uid=" + Utils.UrlEncode((uid ?? "").Trim()) + "&page=" + Math.Max(1, page);
	public static string UserProfileUrl(string uid)
		=> ApiBaseUrl + "user/profile?uid=" + Utils.UrlEncode((uid ?? "").Trim());
	public static string UserAlbumsUrl(string uid, int page)
		=> ApiBaseUrl + "user/album?uid=" + Utils.UrlEncode((uid ?? "").Trim()) + "&page=" + Math.Max(1, page);
	public static string UserLikedProgramsUrl(string uid, int page)
		=> ApiBaseUrl + "user/attitude?uid=" + Utils.UrlEncode((uid ?? "").Trim()) + "&page=" + Math.Max(1, page);
	public static string UserCollectedProgramsUrl(string uid, int page)
		=> ApiBaseUrl + "user/collection?uid=" + Utils.UrlEncode((uid ?? "").Trim()) + "&page=" + Math.Max(1, page);
	public static string ProgramListUrl(string listType, int page)
	{
		var normalized = NormalizeProgramListType(listType);
		if (normalized.Length == 0)
			throw new ArgumentException("Unsupported program list type", nameof(listType));
		return ApiBaseUrl + "program/list?type=" + normalized + "&page=" + Math.Max(1, page);
	}
	public static string ProgramListEntryId(string listType)
	{
		var normalized = NormalizeProgramListType(listType);
		return normalized.Length == 0 ? "" : ProgramListEntryPrefix + normalized;
	}

	public static string ProgramListTypeFromEntry(string? entryId)
	{
		// The whole id is lowercased before the prefix check, so "VBUS-PROGRAM-LIST:HOT" maps to
		// "hot".
		var clean = (entryId ?? "").Trim().ToLowerInvariant();
		return clean.StartsWith(ProgramListEntryPrefix, StringComparison.Ordinal)
			? NormalizeProgramListType(clean[ProgramListEntryPrefix.Length..])
			: "";
	}

	public static bool IsProgramListEntry(string? entryId) => ProgramListTypeFromEntry(entryId).Length > 0;
	/// <summary>
	/// Builds a non-playable pseudo-album whose Id has the form
	/// "vbus-user-section:&lt;type&gt;:&lt;uid&gt;". For example, "vbus-user-section:albums:123".
	/// </summary>
	public static MusicSong UserSectionEntry(string sectionType, VBusAccountSession session)
	{
		var type = NormalizeUserSectionType(sectionType);
		var uid = (session?.Uid ?? "").Trim();
		var label = UserSectionLabel(type);
		if (type.Length == 0 || uid.Length == 0 || label.Length == 0)
			throw new InvalidOperationException("声音巴士个人内容入口不可用");
		return new MusicSong
		{
			Source = "vbus",
			ResultType = "album",
			Playable = false,
			Name = label,
			Singer = AccountDisplayName(session),
			Id = UserSectionEntryPrefix + type + ":" + uid,
			SingerId = uid
		};
	}

	/// <summary>
	/// The prefix matches case-insensitively. The type must come before the first ':' and be one of
	/// the four known sections.
	/// </summary>
	public static string UserSectionTypeFromEntry(string? entryId)
	{
		var clean = (entryId ?? "").Trim();
		if (!clean.StartsWith(UserSectionEntryPrefix, StringComparison.OrdinalIgnoreCase))
			return "";
		var payload = clean[UserSectionEntryPrefix.Length..];
		var separator = payload.IndexOf(':');
		return separator > 0 ? NormalizeUserSectionType(payload[..separator]) : "";
	}

	public static string UserSectionUidFromEntry(string? entryId)
	{
		var clean = (entryId ?? "").Trim();
		if (!clean.StartsWith(UserSectionEntryPrefix, StringComparison.OrdinalIgnoreCase))
			return "";
		var payload = clean[UserSectionEntryPrefix.Length..];
		var separator = payload.IndexOf(':');
		// The uid is everything after the first ':', so a uid may itself hold ':'. A trailing ':'
		// with nothing after it yields empty.
		return separator > 0 && separator < payload.Length - 1 ? payload[(separator + 1)..].Trim() : "";
	}

	public static bool IsUserSectionEntry(string? entryId)
		=> UserSectionTypeFromEntry(entryId).Length > 0 && UserSectionUidFromEntry(entryId).Length > 0;
	public static string UserSectionLabelFromEntry(string? entryId) => UserSectionLabel(UserSectionTypeFromEntry(entryId));
	/// <summary>
	/// A non-1 code throws with the server's data text. A missing or mis-shaped programs array
	/// gives an empty list.
	/// </summary>
	public static IReadOnlyList<MusicSong> ParsePrograms(string? text)
	{
		var raw = (text ?? "").Trim();
		if (raw.Length == 0)
			return Array.Empty<MusicSong>();
		try
		{
			using var doc = JsonDocument.Parse(raw);
			var root = doc.RootElement;
			if (JsonInt(root, "code") != 1)
			{
				var data = JsonText(root, "data");
				throw new InvalidOperationException(data.Length > 0 ? Clean(data) : "声音巴士暂时无法返回节目");
			}
			if (!root.TryGetProperty("data", out var dataElement) ||
				dataElement.ValueKind != JsonValueKind.Object ||
				!dataElement.TryGetProperty(UserSectionPrograms, out var programs) ||
				programs.ValueKind != JsonValueKind.Array)
				return Array.Empty<MusicSong>();
			var songs = new List<MusicSong>();
			var ids = new HashSet<string>(StringComparer.Ordinal);
			foreach (var item in programs.EnumerateArray())
			{
				if (item.ValueKind != JsonValueKind.Object)
					continue;
				var id = Clean(JsonText(item, "program_id"));
				var name = Clean(JsonText(item, "program_name"));
				var url = Clean(JsonText(item, "file_path"));
				// Drops entries without an id or name, or whose file_path is not a bare program
				// source URL. A repeated id keeps only its first entry.
				if (id.Length == 0 || name.Length == 0 || !IsProgramSourceUrl(url) || !ids.Add(id))
					continue;
				var albumId = "";
				var album = "";
				if (item.TryGetProperty(UserSectionAlbums, out var albums) && albums.ValueKind == JsonValueKind.Array)
				{
					// Only the first album object is used, and programs in several albums show
					// just that one.
					foreach (var full in albums.EnumerateArray())
					{
						if (full.ValueKind == JsonValueKind.Object)
						{
							albumId = Clean(JsonText(full, "album_id"));
							album = Clean(JsonText(full, "album_name"));
							break;
						}
					}
				}
				songs.Add(new MusicSong
				{
					Source = "vbus",
					ResultType = "song",
					Playable = true,
					Name = name,
					Singer = Clean(JsonText(item, "username")),
					Album = album,
					Id = id,
					Url = url,
					AlbumId = albumId,
					SingerId = Clean(JsonText(item, "uid")),
					Qualities = new[] { new MusicQuality("默认品质", url) }
				});
			}
			return songs;
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException("声音巴士返回的数据无法读取", ex);
		}
	}
	public static IReadOnlyList<MusicSong> ParseAlbums(string? text)
	{
		var raw = (text ?? "").Trim();
		if (raw.Length == 0)
			return Array.Empty<MusicSong>();
		try
		{
			using var doc = JsonDocument.Parse(raw);
			var root = doc.RootElement;
			if (JsonInt(root, "code") != 1)
			{
				var data = JsonText(root, "data");
				throw new InvalidOperationException(data.Length > 0 ? Clean(data) : "声音巴士暂时无法返回专辑");
			}
			if (!root.TryGetProperty("data", out var dataElement) ||
				dataElement.ValueKind != JsonValueKind.Object ||
				!dataElement.TryGetProperty(UserSectionAlbums, out var albums) ||
				albums.ValueKind != JsonValueKind.Array)
				return Array.Empty<MusicSong>();
			var songs = new List<MusicSong>();
			var ids = new HashSet<string>(StringComparer.Ordinal);
			foreach (var item in albums.EnumerateArray())
			{
				if (item.ValueKind != JsonValueKind.Object)
					continue;
				var id = Clean(JsonText(item, "album_id"));
				var name = Clean(JsonText(item, "album_name"));
				// A repeated album id keeps only its first entry. A program_count of 0 or less
				// leaves the subtitle empty.
				if (id.Length == 0 || name.Length == 0 || !ids.Add(id))
					continue;
				var count = JsonInt(item, "program_count");
				songs.Add(new MusicSong
				{
					Source = "vbus",
					ResultType = "album",
					Playable = false,
					Name = name,
					Singer = count > 0 ? count + " 个节目" : "",
					Album = Clean(JsonText(item, "album_description")),
					Id = id,
					AlbumId = id,
					SingerId = Clean(JsonText(item, "uid"))
				});
			}
			return songs;
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException("声音巴士返回的专辑数据无法读取", ex);
		}
	}
	/// <summary>
	/// Requires code 1 and a token. The uid and nickname are searched for under data when it is an
	/// object or array, and on the root otherwise.
	/// </summary>
	public static VBusAccountSession ParseLoginResponse(string? text, string username)
	{
		var raw = (text ?? "").Trim();
		if (raw.Length == 0)
			throw new InvalidOperationException("声音巴士登录没有返回数据");
		var cleanUsername = (username ?? "").Trim();
		if (cleanUsername.Length == 0)
			throw new InvalidOperationException("声音巴士账号不能为空");
		try
		{
			using var document = JsonDocument.Parse(raw);
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				throw new InvalidOperationException("声音巴士登录返回的数据无法读取");
			if (JsonInt(root, "code") != 1)
			{
				var message = LoginErrorMessage(root);
				throw new InvalidOperationException(message.Length > 0 ? message : "声音巴士账号或密码错误");
			}
			var token = FindLoginToken(root);
			if (token.Length == 0)
				throw new InvalidOperationException("声音巴士登录成功，但没有返回登录令牌");
			var details = root.TryGetProperty("data", out var data) && data.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? data : root;
			var uid = FindNamedString(details, ["uid", "user_id", "userId"], 0, true);
			var nickname = Clean(FindNamedString(details, ["username", "nickname", "nick_name", "display_name"]));
			// When the server gives no uid, a username made only of ASCII digits is taken as the
			// uid.
			if (uid.Length == 0 && cleanUsername.All(character => character is >= '0' and <= '9'))
				uid = cleanUsername;
			return new VBusAccountSession(cleanUsername, token, uid, nickname);
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException("声音巴士登录返回的数据无法读取", ex);
		}
	}

	public static VBusUserProfile ParseUserProfile(string? text)
	{
		var raw = (text ?? "").Trim();
		if (raw.Length == 0)
			throw new InvalidOperationException("声音巴士没有返回个人资料");
		try
		{
			using var document = JsonDocument.Parse(raw);
			var root = document.RootElement;
			if (JsonInt(root, "code") != 1)
			{
				var message = LoginErrorMessage(root);
				throw new InvalidOperationException(message.Length > 0 ? message : "声音巴士个人资料暂时不可用");
			}
			if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
				!data.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object)
				throw new InvalidOperationException("声音巴士个人资料返回的数据无法读取");
			return new VBusUserProfile(
				CleanToken(JsonText(user, "uid")),
				Clean(JsonText(user, "username")),
				Clean(JsonText(user, "group_name")),
				Math.Max(0, JsonInt(user, "program_count")),
				Math.Max(0, JsonInt(user, "album_count")),
				CleanToken(JsonText(user, "created")));
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException("声音巴士个人资料返回的数据无法读取", ex);
		}
	}

	public static string ProgramSourceUrl(string? id)
	{
		var cleanId = (id ?? "").Trim();
		// The id must be 1 to 200 characters of letters, digits, '_' or '-'. Anything else,
		// including an escaped slash, yields empty.
		return Regex.IsMatch(cleanId, "^[A-Za-z0-9_-]{1,200}$")
			? "https://vbus.cc/program/get-source/" + cleanId
			: "";
	}

	public static string CanonicalProgramSourceUrl(string? url)
	{
		if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var parsed) ||
			(parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) ||
			parsed.UserInfo.Length > 0 ||
			!parsed.IsDefaultPort ||
			(!parsed.Host.Equals("vbus.cc", StringComparison.OrdinalIgnoreCase) && !parsed.Host.Equals("www.vbus.cc", StringComparison.OrdinalIgnoreCase)) ||
			!parsed.AbsolutePath.StartsWith("/program/get-source/", StringComparison.Ordinal))
			return "";
		return ProgramSourceUrl(Uri.UnescapeDataString(parsed.AbsolutePath["/program/get-source/".Length..]));
	}

	/// <summary>
	/// Stricter than the canonical form: a query or fragment makes the URL invalid even when the
	/// path is fine.
	/// </summary>
	public static bool IsProgramSourceUrl(string? url)
		=> CanonicalProgramSourceUrl(url).Length > 0 &&
			Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
			parsed.Query.Length == 0 &&
			parsed.Fragment.Length == 0;

	private static string Clean(string? value) => WebUtility.HtmlDecode(value ?? "").Trim();

	/// <summary>
	/// Numbers come back as raw JSON text, so 12 and "12" read the same. Objects, arrays and null
	/// read as empty.
	/// </summary>
	private static string JsonText(JsonElement item, string name)
	{
		if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value))
			return "";
		return value.ValueKind switch
		{
			JsonValueKind.String => value.GetString() ?? "",
			JsonValueKind.Number => value.GetRawText(),
			JsonValueKind.True => "true",
			JsonValueKind.False => "false",
			_ => ""
		};
	}

	/// <summary>
	/// A missing field, a non-number, or a number with a fraction or an exponent all give 0. A
	/// string such as "1" parses too, so a code of "1" counts as success.
	/// </summary>
	private static int JsonInt(JsonElement item, string name) => int.TryParse(JsonText(item, name), out var value) ? value : 0;

	/// <summary>
	/// Named token fields anywhere within 4 levels come first. After that, a string-valued data is
	/// taken as the token itself.
	/// </summary>
	private static string FindLoginToken(JsonElement root)
	{
		var direct = FindNamedString(root, ["token", "user_token", "userToken"]);
		if (direct.Length > 0)
			return direct;
		if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String)
			return CleanToken(data.GetString());
		return "";
	}

	/// <summary>
	/// A string data is the message itself. Otherwise message, msg or error is searched for under
	/// data, then on the root.
	/// </summary>
	private static string LoginErrorMessage(JsonElement root)
	{
		if (root.TryGetProperty("data", out var data))
		{
			if (data.ValueKind == JsonValueKind.String)
				return Clean(data.GetString());
			var nested = FindNamedString(data, ["message", "msg", "error"]);
			if (nested.Length > 0)
				return nested;
		}
		return FindNamedString(root, ["message", "msg", "error"]);
	}

	/// <summary>
	/// Searches at most 4 levels deep (depth 0 to 3). At each object, matching direct properties
	/// are checked first, in document order. Only after that are nested objects and arrays
	/// searched. The first non-blank value wins.
	/// </summary>
	private static string FindNamedString(JsonElement element, IReadOnlyList<string> names, int depth = 0, bool allowNumbers = false)
	{
		if (depth > 3)
			return "";
		if (element.ValueKind == JsonValueKind.Object)
		{
			foreach (var property in element.EnumerateObject())
			{
				if (!names.Contains(property.Name))
					continue;
				var value = property.Value;
				// Numbers are accepted only for ids such as uid, where their raw text is used.
				// Otherwise only strings count.
				if (value.ValueKind != JsonValueKind.String && !(allowNumbers && value.ValueKind == JsonValueKind.Number))
					continue;
				var text = CleanToken(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText());
				if (text.Length > 0)
					return text;
			}
			foreach (var property in element.EnumerateObject())
			{
				var value = property.Value;
				if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
				{
					var nested = FindNamedString(property.Value, names, depth + 1, allowNumbers);
					if (nested.Length > 0)
						return nested;
				}
			}
		}
		else if (element.ValueKind == JsonValueKind.Array)
		{
			foreach (var child in element.EnumerateArray())
			{
				var nested = FindNamedString(child, names, depth + 1, allowNumbers);
				if (nested.Length > 0)
					return nested;
			}
		}
		return "";
	}

	private static string CleanToken(string? value) => (value ?? "").Trim();

	/// <summary>
	/// These overloads accept a token but drop it, so a token is never written into a URL. They
	/// only pass the call through.
	/// </summary>
	public static string UserProfileUrl(string uid, string? ignoredToken) => UserProfileUrl(uid);
	public static string UserAlbumsUrl(string uid, int page, string? ignoredToken) => UserAlbumsUrl(uid, page);
	public static string UserLikedProgramsUrl(string uid, int page, string? ignoredToken) => UserLikedProgramsUrl(uid, page);
	public static string UserCollectedProgramsUrl(string uid, int page, string? ignoredToken) => UserCollectedProgramsUrl(uid, page);

	private static string UserSectionLabel(string sectionType) => NormalizeUserSectionType(sectionType) switch
	{
		UserSectionPrograms => "我的节目",
		UserSectionAlbums => "我的专辑",
		UserSectionLiked => "我点赞的节目",
		UserSectionCollected => "我收藏的节目",
		_ => ""
	};
	private static string NormalizeUserSectionType(string? sectionType) => (sectionType ?? "").Trim().ToLowerInvariant() switch
	{
		UserSectionPrograms => UserSectionPrograms,
		UserSectionAlbums => UserSectionAlbums,
		UserSectionLiked => UserSectionLiked,
		UserSectionCollected => UserSectionCollected,
		_ => ""
	};

	private static string NormalizeProgramListType(string? listType) => (listType ?? "").Trim().ToLowerInvariant() switch
	{
		ProgramListNew => ProgramListNew,
		ProgramListHot => ProgramListHot,
		ProgramListRecommend => ProgramListRecommend,
		_ => ""
	};

	// Detail APIs use the account key in the authenticated header, never in a URL query.
	public async Task<VBusProgramDetail> GetProgramDetailAsync(
		VBusAccountSession session, string programId, CancellationToken cancellationToken = default)
	{
		ValidateAccountSession(session);
		var cleanId = RequireId(programId, "节目");
		var text = await GetTextAsync(ProgramItemUrl(cleanId), cancellationToken, session.Token)
			.ConfigureAwait(false);
		return ParseProgramDetail(text);
	}

	public async Task<VBusAlbumDetail> GetAlbumDetailAsync(
		VBusAccountSession session, string albumId, CancellationToken cancellationToken = default)
	{
		ValidateAccountSession(session);
		var cleanId = RequireId(albumId, "专辑");
		var text = await GetTextAsync(AlbumItemUrl(cleanId), cancellationToken, session.Token)
			.ConfigureAwait(false);
		return ParseAlbumDetail(text);
	}

	public async Task<VBusWriteResult> CreateProgramAsync(
		VBusAccountSession session,
		string name,
		string content,
		string albumId,
		string tags,
		string thirdPartyUrl,
		string uploadFilePath,
		CancellationToken cancellationToken = default,
		IProgress<VBusUploadProgress>? uploadProgress = null)
	{
		ValidateAccountSession(session);
		var cleanName = RequireName(name, "节目标题");
		var cleanAlbumId = RequireId(albumId, "专辑");
		var cleanThirdPartyUrl = (thirdPartyUrl ?? "").Trim();
		var cleanUploadPath = (uploadFilePath ?? "").Trim();
		// Either a third-party URL or a local file is needed. A file-only upload gets a success
		// message saying the audio may be processed later.
		if (cleanThirdPartyUrl.Length == 0 && cleanUploadPath.Length == 0)
			throw new InvalidOperationException("请选择本地音频文件或填写第三方播放地址");
		ValidateOptionalWebUrl(cleanThirdPartyUrl);
		return await SendProgramWriteAsync(
			"program/create", session, "", cleanName, content, cleanAlbumId, tags,
			cleanThirdPartyUrl, cleanUploadPath,
			cleanUploadPath.Length > 0 && cleanThirdPartyUrl.Length == 0 ? "节目发布成功，上传音频可能需要稍后处理" : "节目发布成功",
			cancellationToken, uploadProgress).ConfigureAwait(false);
	}

	public async Task<VBusWriteResult> UpdateProgramAsync(
		VBusAccountSession session,
		string programId,
		string name,
		string content,
		string albumId,
		string tags,
		string thirdPartyUrl,
		string uploadFilePath,
		CancellationToken cancellationToken = default,
		IProgress<VBusUploadProgress>? uploadProgress = null)
	{
		ValidateAccountSession(session);
		var cleanId = RequireId(programId, "节目");
		var cleanName = RequireName(name, "节目标题");
		var cleanAlbumId = RequireId(albumId, "专辑");
		var cleanThirdPartyUrl = (thirdPartyUrl ?? "").Trim();
		var cleanUploadPath = (uploadFilePath ?? "").Trim();
		ValidateOptionalWebUrl(cleanThirdPartyUrl);
		return await SendProgramWriteAsync(
			"program/update", session, cleanId, cleanName, content, cleanAlbumId, tags,
			cleanThirdPartyUrl, cleanUploadPath, "节目修改成功",
			cancellationToken, uploadProgress).ConfigureAwait(false);
	}

	/// <summary>
	/// Uses _http (45 s timeout, shared cookies) rather than the upload client. A 404 triggers a
	/// follow-up existence check before the call is treated as success.
	/// </summary>
	public async Task<VBusWriteResult> DeleteProgramAsync(
		VBusAccountSession session, string programId, CancellationToken cancellationToken = default)
	{
		ValidateAccountSession(session);
		var cleanId = RequireId(programId, "节目");
		try
		{
			return await SendFormWriteAsync("program/delete", new Dictionary<string, string>
			{
				["token"] = session.Token,
				["program_id"] = cleanId,
				["confirm"] = "1"
			}, "节目删除成功", cancellationToken, _http).ConfigureAwait(false);
		}
		catch (VBusWriteHttpException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
		{
			// Verify before deciding: a 404 for a program that still exists remains a failure.
			if (!await ProgramStillExistsAsync(session, cleanId, cancellationToken).ConfigureAwait(false))
				return new VBusWriteResult("节目删除成功", cleanId);
			throw new InvalidOperationException("声音巴士当前无法通过接口删除该节目，节目仍然存在。请在声音巴士网站登录后删除。", ex);
		}
	}

	public Task<VBusWriteResult> CreateAlbumAsync(
		VBusAccountSession session, string name, string description,
		CancellationToken cancellationToken = default)
	{
		ValidateAccountSession(session);
		return SendFormWriteAsync("album/create", new Dictionary<string, string>
		{
			["token"] = session.Token,
			["album_name"] = RequireName(name, "专辑名称"),
			["album_description"] = (description ?? "").Trim()
		}, "专辑创建成功", cancellationToken);
	}

	public Task<VBusWriteResult> UpdateAlbumAsync(
		VBusAccountSession session, string albumId, string name, string description,
		CancellationToken cancellationToken = default)
	{
		ValidateAccountSession(session);
		return SendFormWriteAsync("album/update", new Dictionary<string, string>
		{
			["token"] = session.Token,
			["album_id"] = RequireId(albumId, "专辑"),
			["album_name"] = RequireName(name, "专辑名称"),
			["album_description"] = (description ?? "").Trim()
		}, "专辑修改成功", cancellationToken);
	}
	public Task<VBusWriteResult> DeleteAlbumAsync(
		VBusAccountSession session, string albumId, CancellationToken cancellationToken = default)
	{
		ValidateAccountSession(session);
		return SendFormWriteAsync("album/delete", new Dictionary<string, string>
		{
			["token"] = session.Token,
			["album_id"] = RequireId(albumId, "专辑"),
			["confirm"] = "1"
		}, "专辑删除成功", cancellationToken);
	}

	public static string ProgramItemUrl(string programId) => ApiBaseUrl + "program/item?program_id=" + Utils.UrlEncode((programId ?? "").Trim());
	public static string AlbumItemUrl(string albumId) => ApiBaseUrl + "album/item?album_id=" + Utils.UrlEncode((albumId ?? "").Trim());

	public static VBusProgramDetail ParseProgramDetail(string? text)
	{
		var program = RequireDetailObject(text, "program", "节目详情");
		var albumId = "";
		var albumName = "";
		if (program.TryGetProperty(UserSectionAlbums, out var albums) && albums.ValueKind == JsonValueKind.Array)
			foreach (var album in albums.EnumerateArray())
				if (album.ValueKind == JsonValueKind.Object)
				{
					albumId = CleanToken(JsonText(album, "album_id"));
					albumName = Clean(JsonText(album, "album_name"));
					break;
				}
		var tags = new List<string>();
		if (program.TryGetProperty("tags", out var tagElement) && tagElement.ValueKind == JsonValueKind.Array)
			foreach (var tag in tagElement.EnumerateArray())
			{
				var name = Clean(JsonText(tag, "tag_name"));
				if (name.Length > 0 && !tags.Contains(name, StringComparer.Ordinal))
					tags.Add(name);
			}
		return new VBusProgramDetail(
			CleanToken(JsonText(program, "program_id")),
			CleanToken(JsonText(program, "uid")),
			Clean(JsonText(program, "program_name")),
			Clean(JsonText(program, "content")),
			albumId,
			albumName,
			string.Join(",", tags),
			CleanToken(JsonText(program, "third_party_url")),
			CleanToken(JsonText(program, "file_path")));
	}

	public static VBusAlbumDetail ParseAlbumDetail(string? text)
	{
		var album = RequireDetailObject(text, "album", "专辑详情");
		return new VBusAlbumDetail(
			CleanToken(JsonText(album, "album_id")),
			CleanToken(JsonText(album, "uid")),
			Clean(JsonText(album, "album_name")),
			Clean(JsonText(album, "album_description")),
			Math.Max(0, JsonInt(album, "program_count")));
	}

	/// <summary>
	/// Success needs code 1. A string data becomes the message. Otherwise the message and the first
	/// program_id, album_id or id are searched for. An empty id is possible.
	/// </summary>
	public static VBusWriteResult ParseWriteResponse(string? text, string successFallback)
	{
		var raw = (text ?? "").Trim();
		if (raw.Length == 0)
			throw new InvalidOperationException("声音巴士没有返回操作结果");
		try
		{
			using var document = JsonDocument.Parse(raw);
			var root = document.RootElement;
			if (JsonInt(root, "code") != 1)
			{
				var error = LoginErrorMessage(root);
				throw new InvalidOperationException(error.Length > 0 ? error : "声音巴士操作失败");
			}
			var message = "";
			var id = "";
			if (root.TryGetProperty("data", out var data))
			{
				if (data.ValueKind == JsonValueKind.String)
					message = Clean(data.GetString());
				else if (data.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
				{
					message = Clean(FindNamedString(data, ["message", "msg"]));
					id = CleanToken(FindNamedString(data, ["program_id", "album_id", "id"]));
				}
			}
			return new VBusWriteResult(message.Length > 0 ? message : successFallback, id);
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException("声音巴士操作结果无法读取", ex);
		}
	}

	/// <summary>
	/// When a third-party URL is given, the file path is ignored and a plain form is posted.
	/// Otherwise the file is validated, hashed, and streamed as multipart field "upload_file".
	/// </summary>
	private async Task<VBusWriteResult> SendProgramWriteAsync(
		string path, VBusAccountSession session, string programId, string name, string content,
		string albumId, string tags, string thirdPartyUrl, string uploadFilePath,
		string successFallback, CancellationToken cancellationToken,
		IProgress<VBusUploadProgress>? uploadProgress)
	{
		var fields = new Dictionary<string, string>
		{
			["token"] = session.Token,
			["program_name"] = name,
			["content"] = (content ?? "").Trim(),
			["album_id"] = albumId,
			["tag"] = (tags ?? "").Trim(),
			["third_party_url"] = thirdPartyUrl
		};
		if (programId.Length > 0)
			fields["program_id"] = programId;
		// The third-party URL takes precedence: with both set, no file is read or sent.
		if (uploadFilePath.Length == 0 || thirdPartyUrl.Length > 0)
			return await SendFormWriteAsync(path, fields, successFallback, cancellationToken).ConfigureAwait(false);
		var file = new FileInfo(uploadFilePath);
		cancellationToken.ThrowIfCancellationRequested();
		// Progress runs Validating 0, then Validating 100 after hashing, then Uploading 0..100,
		// then Completed 100 once the server has answered.
		ReportUploadProgress(uploadProgress, VBusUploadStage.Validating, 0, 0, 0);
		ValidateProgramUploadFile(file);
		// Hashing reads the whole file once before the upload reads it again. A file changed in
		// between is sent with a hash of its old content.
		var fileHash = await ComputeProgramFileSha1Async(file.FullName, cancellationToken).ConfigureAwait(false);
		fields["file_hash"] = fileHash;
		var wireFileName = ProgramUploadWireFileName(file.Name, fileHash);
		ReportUploadProgress(uploadProgress, VBusUploadStage.Validating, 100, 0, file.Length);
		using var multipart = new MultipartFormDataContent();
		foreach (var (key, value) in fields)
			multipart.Add(new StringContent(value), key);
		// The stream stays open until the request completes, and FileShare.Read still lets other
		// readers open the file.
		using var uploadStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
		ReportUploadProgress(uploadProgress, VBusUploadStage.Uploading, 0, 0, file.Length);
		using var fileContent = new VBusProgressStreamContent(uploadStream, file.Length, uploadProgress, cancellationToken);
		fileContent.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeForAudioFile(file.Extension));
		multipart.Add(fileContent, "upload_file", wireFileName);
		var result = await SendWriteRequestAsync(path, multipart, successFallback, cancellationToken).ConfigureAwait(false);
		ReportUploadProgress(uploadProgress, VBusUploadStage.Completed, 100, file.Length, file.Length);
		return result;
	}
	private async Task<VBusWriteResult> SendFormWriteAsync(
		string path, IReadOnlyDictionary<string, string> fields,
		string successFallback, CancellationToken cancellationToken, HttpClient? httpClient = null)
	{
		using var content = new FormUrlEncodedContent(fields);
		return await SendWriteRequestAsync(path, content, successFallback, cancellationToken, httpClient).ConfigureAwait(false);
	}

	/// <summary>
	/// Allows only HTTPS on either VBus host at the default port, with no user info, query or
	/// fragment. The path must equal the operation path, with or without a trailing slash.
	/// </summary>
	private static bool IsAllowedWriteTarget(Uri target, Uri operation)
	{
		var path = operation.AbsolutePath.TrimEnd('/');
		// Permit only the exact HTTPS VBus API operation generated by this client.
		// Any query string, cross-site redirect, API-key query, or unrelated path is denied.
		return target.Scheme == Uri.UriSchemeHttps &&
			target.IsDefaultPort &&
			target.UserInfo.Length == 0 &&
			target.Query.Length == 0 &&
			target.Fragment.Length == 0 &&
			(target.Host is "vbus.cc" or "www.vbus.cc") &&
			path.StartsWith("/api/v1/", StringComparison.Ordinal) &&
			(target.AbsolutePath == path || target.AbsolutePath == path + "/");
	}


	/// <summary>
	/// Posts one write request. It follows at most 3 redirects, and only 307 or 308 ones, to the
	/// same allowed HTTPS API path. The visited set stops a redirect loop from replaying the body.
	/// </summary>
	private async Task<VBusWriteResult> SendWriteRequestAsync(
		string path, HttpContent content, string successFallback,
		CancellationToken cancellationToken, HttpClient? httpClient = null)
	{
		var operation = new Uri(ApiBaseUrl + path);
		if (!IsAllowedWriteTarget(operation, operation))
			throw new InvalidOperationException("声音巴士操作请求地址不可用");
		// Without an explicit client, writes go through _writeHttp. That client has a 30-minute
		// timeout for uploads and no cookie container.
		var client = httpClient ?? _writeHttp;
		// The write clients follow no automatic redirects. Keep one budget across every validated
		// redirect hop so cancellation cannot be bypassed by following Location headers.
		using var budget = CreateApiRequestBudget(client, cancellationToken);
		// Holds the starting URL, so a redirect back to it is refused.
		var visited = new HashSet<string>(StringComparer.Ordinal) { operation.AbsoluteUri };
		var current = operation;
		try
		{
			for (var redirects = 0; ; redirects++)
			{
				budget.Token.ThrowIfCancellationRequested();
				using var request = new HttpRequestMessage(HttpMethod.Post, current)
				{
					Content = content
				};
				request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36");
				request.Headers.TryAddWithoutValidation("Accept", "application/json,text/plain,*/*");
				request.Headers.TryAddWithoutValidation("Accept-Language", "zh-CN,zh;q=0.9");
				try
				{
					using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token)
						.ConfigureAwait(false);
					var status = (int)response.StatusCode;
					if (status is >= 300 and < 400)
					{
						// Only exact same-origin API-path redirects may replay a POST or multipart upload.
						// 303 is deliberately not converted: it would silently change POST into GET and drop the body.
						if (status is 307 or 308 && redirects < 3 &&
							response.Headers.Location is { } location &&
							Uri.TryCreate(current, location.OriginalString, out var redirectTarget) &&
							IsAllowedWriteTarget(redirectTarget, operation) &&
							visited.Add(redirectTarget.AbsoluteUri))
						{
							current = redirectTarget;
							continue;
						}
						throw new VBusWriteHttpException(response.StatusCode, "声音巴士操作返回了不支持的跳转，请刷新列表确认结果");
					}
					// The body is read before the status check, so a JSON error message from a
					// failed request can be shown.
					var text = await ReadApiResponseTextAsync(response, budget.Token).ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
					{
						var error = SafeApiErrorMessage(text);
						throw new VBusWriteHttpException(response.StatusCode, error.Length > 0 ? error : "声音巴士操作请求失败，HTTP " + status);
					}
					var result = ParseWriteResponse(text, successFallback);
					budget.Token.ThrowIfCancellationRequested();
					return result;
				}
				finally
				{
					// Do not dispose the caller-owned content. Our own file-backed content is disposed by the caller.
					request.Content = null;
				}
			}
		}
		catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException("声音巴士操作请求超时，请刷新列表确认结果", ex);
		}
	}

	/// <summary>
	/// Returns false only on 404 and true on 2xx. Any other status throws rather than guess. This
	/// request runs under the caller's token only, without the client budget.
	/// </summary>
	private async Task<bool> ProgramStillExistsAsync(VBusAccountSession session, string programId, CancellationToken cancellationToken)
	{
		using var response = await GetResponseAsync(ProgramItemUrl(programId), session.Token, cancellationToken)
			.ConfigureAwait(false);
		// For this ownership-check endpoint, 404 means the program no longer exists.
		return response.StatusCode switch
		{
			HttpStatusCode.NotFound => false,
			>= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices => true,
			_ => throw new InvalidOperationException("无法确认节目是否已删除，请稍后重试")
		};
	}

	public static string ProgramItemUrl(string programId, string? ignoredToken) => ProgramItemUrl(programId);

	public static string AlbumItemUrl(string albumId, string? ignoredToken) => AlbumItemUrl(albumId);

	/// <summary>
	/// Returns data.&lt;propertyName&gt; after checking that code is 1. The element is cloned
	/// because the parsed document is disposed on return.
	/// </summary>
	private static JsonElement RequireDetailObject(string? text, string propertyName, string label)
	{
		var raw = (text ?? "").Trim();
		if (raw.Length == 0)
			throw new InvalidOperationException("声音巴士没有返回" + label);
		try
		{
			using var document = JsonDocument.Parse(raw);
			var root = document.RootElement;
			if (JsonInt(root, "code") != 1)
			{
				var message = LoginErrorMessage(root);
				throw new InvalidOperationException(message.Length > 0 ? message : "声音巴士" + label + "暂时不可用");
			}
			if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
				!data.TryGetProperty(propertyName, out var item) || item.ValueKind != JsonValueKind.Object)
				throw new InvalidOperationException("声音巴士" + label + "返回的数据无法读取");
			return item.Clone();
		}
		catch (JsonException ex)
		{
			throw new InvalidOperationException("声音巴士" + label + "返回的数据无法读取", ex);
		}
	}

	/// <summary>
	/// Returns a message only from JSON that has a code field. Any parse failure yields empty, so
	/// the caller falls back to the HTTP status text.
	/// </summary>
	private static string SafeApiErrorMessage(string? text)
	{
		try
		{
			using var document = JsonDocument.Parse(text ?? "");
			var root = document.RootElement;
			if (!root.TryGetProperty("code", out _))
				return "";
			return LoginErrorMessage(root);
		}
		catch
		{
			return "";
		}
	}

	private static void ValidateAccountSession(VBusAccountSession? session)
	{
		if (session is null || string.IsNullOrWhiteSpace(session.Token))
			throw new InvalidOperationException("请先登录声音巴士账号");
	}

	private static string RequireId(string? value, string label)
	{
		var cleaned = (value ?? "").Trim();
		if (cleaned.Length == 0)
			throw new InvalidOperationException(label + "编号不能为空");
		return cleaned;
	}

	private static string RequireName(string? value, string label)
	{
		var cleaned = (value ?? "").Trim();
		if (cleaned.Length == 0)
			throw new InvalidOperationException(label + "不能为空");
		return cleaned;
	}

	private static void ValidateOptionalWebUrl(string value)
	{
		if (value.Length == 0)
			return;
		if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed) || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
			throw new InvalidOperationException("第三方播放地址必须是 http 或 https 地址");
	}

	/// <summary>
	/// Unknown extensions fall back to application/octet-stream. Upload validation admits only the
	/// five audio extensions anyway.
	/// </summary>
	private static string ContentTypeForAudioFile(string? extension) => (extension ?? "").Trim().ToLowerInvariant() switch
	{
		".mp3" => "audio/mpeg",
		".m4a" or ".mp4" => "audio/mp4",
		".flac" => "audio/flac",
		".wav" => "audio/wav",
		".ogg" => "audio/ogg",
		_ => "application/octet-stream"
	};

	/// <summary>Builds the server-side filename for a local audio upload.</summary>
	internal static string ProgramUploadWireFileName(string originalFileName, string fileHash)
	{
		var extension = Path.GetExtension((originalFileName ?? "").Trim()).ToLowerInvariant();
		if (!IsSupportedProgramUploadExtension(extension))
			throw new InvalidOperationException("本地音频仅支持 MP3、OGG、M4A、FLAC 或 WAV 格式");
		var cleanHash = (fileHash ?? "").Trim().ToLowerInvariant();
		// A SHA-1 hex string is always 40 characters. The hash is lowercased first, so upper-case
		// input is accepted.
		if (cleanHash.Length != 40 || cleanHash.Any(character => !Uri.IsHexDigit(character)))
			throw new InvalidOperationException("本地音频文件校验值无效");
		return "haozhui-" + cleanHash + extension;
	}

	private static void ReportUploadProgress(
		IProgress<VBusUploadProgress>? progress,
		VBusUploadStage stage,
		int percentage,
		long bytesSent,
		long totalBytes) => progress?.Report(new VBusUploadProgress(
			stage,
			Math.Clamp(percentage, 0, 100),
			Math.Max(0, bytesSent),
			Math.Max(0, totalBytes)));

	/// <summary>
	/// Validates the file again here, because the method is internal and may be called on its own.
	/// The returned hex string is lowercase.
	/// </summary>
	internal static async Task<string> ComputeProgramFileSha1Async(string filePath, CancellationToken cancellationToken = default)
	{
		var file = new FileInfo(filePath);
		ValidateProgramUploadFile(file);
		using var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
		var digest = await SHA1.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
		try
		{
			// SHA-1 is VBus's upload-compatibility requirement, not a security primitive here.
			return Convert.ToHexString(digest).ToLowerInvariant();
		}
		finally
		{
			// Clears the digest bytes after the hex string has been built. The string itself stays
			// in memory.
			CryptographicOperations.ZeroMemory(digest);
		}
	}


	internal static bool IsSupportedProgramUploadExtension(string? extension)
		=> (extension ?? "").Trim().ToLowerInvariant() is ".mp3" or ".ogg" or ".m4a" or ".flac" or ".wav";

	/// <summary>
	/// An empty or missing file counts as not found. The size cap is inclusive: 102,400,000 bytes
	/// passes, one byte more fails.
	/// </summary>
	private static void ValidateProgramUploadFile(FileInfo file)
	{
		if (!file.Exists || file.Length <= 0)
			throw new FileNotFoundException("选择的本地音频文件不存在", file.FullName);
		if (!IsSupportedProgramUploadExtension(file.Extension))
			throw new InvalidOperationException("本地音频仅支持 MP3、OGG、M4A、FLAC 或 WAV 格式");
		if (file.Length > MaxProgramUploadBytes)
			throw new InvalidOperationException("本地音频文件不能超过 102400000 字节");
	}

	private sealed class VBusWriteHttpException(HttpStatusCode statusCode, string message) : InvalidOperationException(message)
	{
		public HttpStatusCode StatusCode { get; } = statusCode;
	}

	/// <summary>Streams one local file once while reporting byte-level progress through HttpClient.</summary>
	private sealed class VBusProgressStreamContent : HttpContent
	{
		private const int BufferSize = 81920;
		private readonly Stream _source;
		private readonly long _startPosition;
		private readonly long _length;
		private readonly IProgress<VBusUploadProgress>? _progress;
		private readonly CancellationToken _requestCancellationToken;
		private int _serializations;

		public VBusProgressStreamContent(
			Stream source,
			long length,
			IProgress<VBusUploadProgress>? progress,
			CancellationToken requestCancellationToken)
		{
			_source = source ?? throw new ArgumentNullException(nameof(source));
			// Records the position at construction, so every send restarts from there rather than
			// from the beginning of the stream.
			_startPosition = source.CanSeek ? source.Position : 0;
			_length = Math.Max(0, length);
			_progress = progress;
			_requestCancellationToken = requestCancellationToken;
		}

		protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
			=> CopyToTargetAsync(stream, _requestCancellationToken);

#if NET5_0_OR_GREATER // net48's HttpContent has no such overload: only the one above runs there.
		// Newer HttpClient transports use this overload. Respect both cancellation sources.
		protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
		{
			if (!_requestCancellationToken.CanBeCanceled)
			{
				await CopyToTargetAsync(stream, cancellationToken).ConfigureAwait(false);
				return;
			}
			if (!cancellationToken.CanBeCanceled || cancellationToken == _requestCancellationToken)
			{
				await CopyToTargetAsync(stream, _requestCancellationToken).ConfigureAwait(false);
				return;
			}
			using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _requestCancellationToken);
			await CopyToTargetAsync(stream, linkedCancellation.Token).ConfigureAwait(false);
		}
#endif

		protected override bool TryComputeLength(out long length)
		{
			// Always reports the given length, so the request is sent with Content-Length rather
			// than chunked. The stream must really deliver that many bytes.
			length = _length;
			return true;
		}

		private async Task CopyToTargetAsync(Stream target, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Counts every send attempt, including the first, so a second attempt on a
			// non-seekable stream is refused rather than sending a partial body.
			var serialization = Interlocked.Increment(ref _serializations);
			if (_source.CanSeek)
				_source.Position = _startPosition;
			else if (serialization > 1)
				throw new InvalidOperationException("声音巴士上传内容无法重新发送");

			var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
			long bytesSent = 0;
			var lastPercentage = -1;
			try
			{
				while (true)
				{
					var bytesRead = await _source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken).ConfigureAwait(false);
					if (bytesRead == 0)
						break;
					await target.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
					bytesSent += bytesRead;
					// Progress is reported only when the whole percentage changes. For example,
					// 51,200,000 of 102,400,000 bytes gives 50. A zero length reports 100 at once.
					var percentage = _length > 0 ? (int)Math.Min(100, bytesSent * 100 / _length) : 100;
					if (percentage != lastPercentage)
					{
						ReportUploadProgress(_progress, VBusUploadStage.Uploading, percentage, bytesSent, _length);
						lastPercentage = percentage;
					}
				}
				// Ensures a final 100 is reported even when the stream ends short of the declared
				// length.
				if (lastPercentage != 100)
					ReportUploadProgress(_progress, VBusUploadStage.Uploading, 100, bytesSent, _length);
			}
			finally
			{
				ArrayPool<byte>.Shared.Return(buffer);
			}
		}
	}
}
