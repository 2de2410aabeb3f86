/*
 * Resumes playback from play-history entries and turns the current playback into history context
 * JSON that later resumes can read back. For music, the resume rebuilds the music results page
 * from a stored context, or from a one-song fallback, and then checks VIP. It then resolves a
 * media URL through several fallbacks and calls StartPlayback with the saved position. For video,
 * a background or direct call applies freshly fetched source lines to the episode page. The
 * builders and parsers use the same size caps (120 songs; 80 results, 8 sources, 500 episodes per
 * source) and the same JSON options. A "kind" property lets each parser reject the other's JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Returns true only after StartPlayback has been called. After every await, requestGeneration
    /// is checked again, so a newer playback request makes this call stop quietly with false.
    /// </summary>
    private async Task<bool> ResumeMusicHistoryItemAsync(PlayHistoryItem item, Form owner, int requestGeneration)
    {
        if (!IsCurrentPlaybackRequest(requestGeneration))
        {
            return false;
        }

        if (PlayHistoryHelper.IsMusicMvHistoryItem(item))
        {
            return await ResumeMusicMvHistoryItemAsync(item, owner, requestGeneration);
        }
        int accountGeneration = Volatile.Read(ref _accountLoginGeneration);

        // The request id is bumped before the pending resolve is cancelled. An older resolve then
        // fails the id comparison, and the catch block below uses the same comparison to decide
        // whether a failure is still worth announcing.
        var requestId = ++_musicPlaybackRequestId;
        CancelPendingMusicPlaybackResolve();
        var title = (item.VideoTitle ?? "").Trim();
        var episodeTitle = (item.EpisodeTitle ?? "").Trim();
        // An empty title, or one equal to the music tab's title, falls back to the episode title
        // and then to a fixed label.
        if (title.Length == 0 || title.Equals(MusicTabTitle, StringComparison.OrdinalIgnoreCase))
        {
            title = episodeTitle.Length > 0 ? episodeTitle : "我听的";
        }
        // The fallback song prefers the page URL over the stored media URL.
        var playUrl = string.IsNullOrWhiteSpace(item.PlayUrl) ? item.MediaUrl : item.PlayUrl;
        var source = MusicSourceFromHistoryDetailUrl(item.DetailUrl);
        var song = MusicHistoryFallbackSong(source, MusicHistoryProgramId(item.DetailUrl), title, playUrl);
        var context = ParseMusicHistoryContext(item.MusicContextJson);
        // With the null-conditional, a null context compares null == 0, which is false, so only a
        // parsed but empty context is cleared here.
        if (context?.Results.Count == 0)
        {
            context = null;
        }
        // With no stored address at all, only a "vbus" entry can be resumed, and only if it has an
        // id and its song can be found in the stored context. Anything else is rejected with a
        // message.
        if (string.IsNullOrWhiteSpace(item.PlayUrl) && string.IsNullOrWhiteSpace(item.MediaUrl))
        {
            if (source != "vbus" || string.IsNullOrWhiteSpace(song.Id) || context == null || FindMusicHistoryContextIndex(context.Results, item, song, context.SelectedIndex) < 0)
            {
                ThemedMessageBox.Show(owner, "这条我听的记录缺少有效的节目上下文。", "播放记录");
                return false;
            }
        }
        if (context != null && context.Results.Count > 0)
        {
            _personalPlaylistPageId = context.PersonalPlaylistId ?? "";
            _personalPlaylistPageName = context.PersonalPlaylistName ?? "";
            _musicResults = context.Results.Where(MusicClient.IsPlayableMusicResult).ToList();
            // The stored SelectedIndex is tried first as a hint, and then the whole filtered list
            // is scanned for the same song.
            var selected = FindMusicHistoryContextIndex(_musicResults, item, song, context.SelectedIndex);
            if (selected >= 0)
            {
                _selectedMusicIndex = selected;
                song = _musicResults[_selectedMusicIndex];
                _currentMusicAlbum = context.Album;
                // The keyword falls back to the album name and then to the history label, so the
                // restored page always has a non-empty heading.
                _lastMusicKeyword = string.IsNullOrWhiteSpace(context.Keyword)
                    ? _currentMusicAlbum == null
                        ? "播放记录"
                        : _currentMusicAlbum.Name
                    : context.Keyword;
                _musicSearchPage = Math.Max(1, context.Page);
                // The result count is never allowed below the number of songs actually restored.
                _lastMusicResultCount = Math.Max(_musicResults.Count, context.ResultCount);
                _selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(context.Source);
                _selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, context.SearchType);
                // Auto-advancing through the page only makes sense when the page holds more than
                // one song.
                _musicAutoPlayPage = _musicResults.Count > 1;
            }
            else
            {
                // If the song is not in the context, the whole context is dropped and the one-song
                // page below is used instead.
                context = null;
            }
        }
        // Fallback page: only the history song, with no album, playlist or paging, and search type
        // "song".
        if (context == null)
        {
            _personalPlaylistPageId = "";
            _personalPlaylistPageName = "";
            _musicResults = [song];
            _currentMusicAlbum = null;
            _selectedMusicIndex = 0;
            _lastMusicKeyword = "播放记录";
            _musicSearchPage = 1;
            _lastMusicResultCount = 1;
            _selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(source);
            _selectedMusicSearchType = "song";
            _musicAutoPlayPage = false;
        }
        // Navigation starts fresh from the restored page, so earlier back entries are discarded.
        _musicPageBackStack.Clear();
        _musicHistoryReturnGeneration = Volatile.Read(ref _accountLoginGeneration);
        // This snapshot of the page is stored as the playback queue state further down.
        // BuildCurrentMusicHistoryContextJson then saves this list even if the visible page
        // changes later.
        var playbackPage = CreateMusicPageState();
        _lastHaotingIndex = _selectedMusicIndex;
        SaveMusicSettings(false);
        if (!IsCurrentPlaybackRequest(requestGeneration))
        {
            return false;
        }
        RefreshMusicControls();
        RefreshMusicList(false, false);
        SelectMainPage(_haotingTab);
        SetPassiveStatus("正在验证播放权限。");
        CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Music);
        // The UI has already switched to the music tab before this await. A failed VIP check
        // leaves the restored page in place and only reports status.
        var hasVip = await EnsureVipForPlaybackOrDownloadAsync(this);
        if (!IsCurrentPlaybackRequest(requestGeneration))
        {
            return false;
        }
        if (!hasVip)
        {
            SetPassiveStatus("播放权限验证失败，请重新登录或检查会员状态。");
            RefreshMusicControls();
            return false;
        }
        SetPassiveStatus("正在解析歌曲。");
        // The token source is published in a field so that CancelPendingMusicPlaybackResolve from
        // a later request can cancel it. The finally block clears the field only if it still
        // points at this instance.
        var resolveCts = new CancellationTokenSource();
        _musicPlaybackResolveCts = resolveCts;
        try
        {
            var mediaUrl = "";
            using var mediaUsage = MediaUsage.Use(await MediaUsage.BeginAsync(_apiClient, _userSession,
                "play", "haoting", "music://" + song.Source + "/" + FirstMusicId(song), resolveCts.Token));
            // A null quality means the default playback URL is used. Otherwise the download URL
            // for that quality is used, and the resolver is told so through its last argument.
            var historyQuality = await MusicQualityPreference.ChooseAsync(_dataStore.DataDir, song, _musicClient, resolveCts.Token);
            if (!IsCurrentPlaybackRequest(requestGeneration) || !IsCurrentMusicPlaybackRequest(requestId, resolveCts))
            {
                return false;
            }
            var playbackUrl = historyQuality == null
                ? MusicClient.MusicPlaybackUrl(song)
                : MusicClient.MusicDownloadUrl(song, historyQuality);
            if (!string.IsNullOrWhiteSpace(playbackUrl))
            {
                mediaUrl = await _musicClient.ResolveMusicMediaUrlAsync(playbackUrl, resolveCts.Token, historyQuality != null);
            }
            if (!IsCurrentPlaybackRequest(requestGeneration) || !IsCurrentMusicPlaybackRequest(requestId, resolveCts))
            {
                return false;
            }
            // Second fallback: the stored page URL is resolved, but only when it differs from
            // song.Url, because that address may already lie behind the first attempt.
            if (string.IsNullOrWhiteSpace(mediaUrl) &&
                !string.IsNullOrWhiteSpace(item.PlayUrl) &&
                !item.PlayUrl.Equals(song.Url, StringComparison.OrdinalIgnoreCase))
            {
                mediaUrl = await _musicClient.ResolveMusicMediaUrlAsync(item.PlayUrl, resolveCts.Token);
            }
            if (!IsCurrentPlaybackRequest(requestGeneration) || !IsCurrentMusicPlaybackRequest(requestId, resolveCts))
            {
                return false;
            }
            // Remaining fallbacks in order: the song or page URL with the music key appended, then
            // the stored media URL, then failure with a message.
            var sourceUrl = string.IsNullOrWhiteSpace(song.Url) ? item.PlayUrl : song.Url;
            if (string.IsNullOrWhiteSpace(mediaUrl))
            {
                mediaUrl = MusicClient.AppendMusicKey(sourceUrl);
            }
            if (string.IsNullOrWhiteSpace(mediaUrl))
            {
                mediaUrl = item.MediaUrl;
            }
            if (string.IsNullOrWhiteSpace(mediaUrl))
            {
                ThemedMessageBox.Show(owner, "这条我听的记录没有可用地址。", "播放记录");
                return false;
            }

            // The playback fields are set before StartPlayback so that it, and anything it
            // triggers, sees a music playback with this song's headers and title.
            _currentPlaybackHeaders = MusicClient.MusicPlaybackHeaders(song.Source);
            _currentPlaybackIsLive = false;
            _currentPlaybackIsReplay = false;
            _currentPlaybackIsMusic = true;
            _currentVideoTitle = MusicClient.MusicSongTitle(song);
            _currentDetailUrl = string.IsNullOrWhiteSpace(item.DetailUrl) ? "music://" + source + "/" + title : item.DetailUrl;
            _currentMusicSong = song;
            _musicPlaybackQueueState = playbackPage;
            _musicPlaybackQualityLabel = historyQuality?.Label ?? "默认（自动）";
            var musicEpisode = MusicEpisodeFromSong(song);
            var musicSource = MusicSourceLineFromCurrentResults();
            // The history position and duration are passed on so playback resumes where it
            // stopped. The queue index comes from the snapshot, not from the live page.
            StartPlayback(
                musicEpisode,
                mediaUrl,
                "",
                musicSource,
                playbackPage.SelectedIndex,
                item.PositionMs,
                item.DurationMs);
            // Automatic analysis starts only if playback actually became active.
            if (_musicAutoAnalysisEnabled && _currentPlaybackIsMusic && IsPlayingActiveInternal())
            {
                BeginAutoMusicAnalysisForCurrentSong(song);
            }
            RefreshMusicControls();
            return true;
        }
        catch (OperationCanceledException) when (resolveCts.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            // A failure is announced only while this is still the newest request of both kinds, so
            // stale failures stay silent.
            if (IsCurrentPlaybackRequest(requestGeneration) && requestId == _musicPlaybackRequestId)
            {
                Announce("音乐播放失败：" + ex.Message);
            }
            return false;
        }
        finally
        {
            if (ReferenceEquals(_musicPlaybackResolveCts, resolveCts))
            {
                _musicPlaybackResolveCts = null;
            }
            resolveCts.Dispose();
            RefreshMusicControls();
        }
    }

    /// <summary>
    /// Returns music context while the playback returns to music, an empty string for live and
    /// replay, and video context otherwise.
    /// </summary>
    private string BuildCurrentPlayHistoryContextJson()
    {
        if (CurrentPlaybackReturnsToMusic())
        {
            return BuildCurrentMusicHistoryContextJson();
        }
        if (_currentPlaybackIsLive || _currentPlaybackIsReplay)
        {
            return "";
        }
        return BuildCurrentVideoHistoryContextJson();
    }

    /// <summary>
    /// Returns an empty string when there is nothing to restore (no results, no sources and no
    /// detail URL) or when building or serializing throws. The same JSON options as the music
    /// context are used, and ParseVideoHistoryContext reads with them too.
    /// </summary>
    private string BuildCurrentVideoHistoryContextJson()
    {
        try
        {
            var context = CreateVideoHistoryContext();
            if (context.Results.Count == 0 && context.Sources.Count == 0 && string.IsNullOrWhiteSpace(context.DetailUrl))
            {
                return "";
            }
            return JsonSerializer.Serialize(context, MusicHistoryContextJsonOptions);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds the video context snapshot and makes sure the source line and episode now playing
    /// survive the caps applied when saving.
    /// </summary>
    private VideoHistoryContext CreateVideoHistoryContext()
    {
        // Only source lines with episodes are kept, matching what ApplyHistorySources shows.
        var sources = _sources.Where(source => source.Episodes.Count > 0).ToList();
        var selectedSourceIndex = _selectedSourceIndex;
        // The playing source may no longer be in _sources. In that case it is appended so the
        // saved context can still point at it.
        if (_currentSource != null)
        {
            var currentSourceIndex = FindSourceLineIndex(sources, _currentSource);
            if (currentSourceIndex < 0)
            {
                sources.Add(_currentSource);
                currentSourceIndex = sources.Count - 1;
            }
            selectedSourceIndex = currentSourceIndex;
        }

        var selectedEpisodeIndex = _selectedEpisodeIndex;
        // The episode index is recomputed by URL or name inside the chosen source, because the
        // selected-episode field may refer to a different list.
        if (_currentEpisode != null && selectedSourceIndex >= 0 && selectedSourceIndex < sources.Count)
        {
            var currentEpisodeIndex = FindEpisodeIndex(sources[selectedSourceIndex].Episodes, _currentEpisode.Url, _currentEpisode.Name);
            if (currentEpisodeIndex >= 0)
            {
                selectedEpisodeIndex = currentEpisodeIndex;
            }
        }
        // Only 8 sources are saved, so a selected source at index 8 or higher is moved into slot
        // 7. Example: with 10 sources and index 9 selected, the source is removed and inserted at
        // 7; Take(8) keeps it at index 7, and the old entries 7 and 8 drop out.
        if (selectedSourceIndex >= 8 && selectedSourceIndex < sources.Count)
        {
            var selectedSource = sources[selectedSourceIndex];
            sources.RemoveAt(selectedSourceIndex);
            sources.Insert(7, selectedSource);
            selectedSourceIndex = 7;
        }

        // The caps are 80 results, 8 sources and 500 episodes per source. The with expression
        // builds truncated copies, so the live source lines keep their full episode lists.
        return new VideoHistoryContext
        {
            Results = _results.Take(80).ToList(),
            Sources = sources
                .Take(8)
                .Select(line => line with { Episodes = line.Episodes.Take(500).ToList() })
                .ToList(),
            SelectedResultIndex = Math.Max(0, _selectedResultIndex),
            SelectedSourceIndex = Math.Max(0, selectedSourceIndex),
            SelectedEpisodeIndex = Math.Max(0, selectedEpisodeIndex),
            VideoTitle = _currentVideoTitle,
            DetailUrl = _currentDetailUrl,
            SearchKeyword = _lastVideoSearchKeyword,
            SearchSource = _selectedVideoSearchSource,
            CatalogPath = _videoCatalogPath,
            SearchPage = Math.Max(1, _videoSearchPage),
            SearchHasNext = _lastVideoSearchHasNext
        };
    }

    /// <summary>
    /// A source line matches by reference or by case-insensitive name, and the first match wins.
    /// The result is -1 when none matches.
    /// </summary>
    private static int FindSourceLineIndex(IReadOnlyList<SourceLine> sources, SourceLine source)
    {
        for (var i = 0; i < sources.Count; i++)
        {
            if (ReferenceEquals(sources[i], source) ||
                sources[i].Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Three passes in strict priority: exact URL, then exact name, then normalized title, all
    /// case-insensitive. Null arguments are treated as empty and cannot match.
    /// </summary>
    private static int FindEpisodeIndex(IReadOnlyList<Episode> episodes, string playUrl, string episodeTitle)
    {
        var cleanUrl = (playUrl ?? "").Trim();
        var cleanTitle = (episodeTitle ?? "").Trim();
        var normalizedTitle = NormalizeEpisodeComparableTitle(cleanTitle);
        for (var i = 0; i < episodes.Count; i++)
        {
            if (cleanUrl.Length > 0 && episodes[i].Url.Equals(cleanUrl, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        for (var i = 0; i < episodes.Count; i++)
        {
            if (cleanTitle.Length > 0 && episodes[i].Name.Equals(cleanTitle, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        if (normalizedTitle.Length > 0)
        {
            for (var i = 0; i < episodes.Count; i++)
            {
                if (NormalizeEpisodeComparableTitle(episodes[i].Name).Equals(normalizedTitle, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// This lazy sequence yields only episodes with a URL. Exact trimmed-name matches come first
    /// (pass 0), then matches by normalized title alone (pass 1), so no index is yielded twice.
    /// Example: for "第3集" with episodes ["3", "第3集"], it yields 1 and then 0. An empty normalized
    /// title yields nothing.
    /// </summary>
    private static IEnumerable<int> MatchingPlayableEpisodeIndexes(IReadOnlyList<Episode> episodes, string title)
    {
        var cleanTitle = (title ?? "").Trim();
        var normalizedTitle = NormalizeEpisodeComparableTitle(cleanTitle);
        if (normalizedTitle.Length == 0)
        {
            yield break;
        }

        for (var pass = 0; pass < 2; pass++)
        {
            for (var index = 0; index < episodes.Count; index++)
            {
                var episode = episodes[index];
                if (string.IsNullOrWhiteSpace(episode.Url))
                {
                    continue;
                }
                var exact = string.Equals((episode.Name ?? "").Trim(), cleanTitle, StringComparison.OrdinalIgnoreCase);
                if ((pass == 0) == exact &&
                    (exact ||
                     NormalizeEpisodeComparableTitle(episode.Name)
                         .Equals(normalizedTitle, StringComparison.OrdinalIgnoreCase)))
                {
                    yield return index;
                }
            }
        }
    }

    /// <summary>
    /// Removes all whitespace and lowercases the title. A title that is only a number, with an
    /// optional leading 第 and one optional trailing 集, 期, 话 or 回, becomes "episode:N" with leading
    /// zeros dropped. Example: "第 03 集" becomes "第03集" and then "episode:3"; "3" gives the same
    /// key.
    /// </summary>
    private static string NormalizeEpisodeComparableTitle(string title)
    {
        var compact = System.Text.RegularExpressions.Regex.Replace((title ?? "").Trim(), @"\s+", "")
            .ToLowerInvariant();
        if (compact.Length == 0)
        {
            return "";
        }
        var match = System.Text.RegularExpressions.Regex.Match(compact, @"^(?:第)?0*(\d+)(?:集|期|话|回)?$");
        return match.Success ? "episode:" + match.Groups[1].Value : compact;
    }

    private static bool IsNumberedEpisodeTitle(string title) =>
        NormalizeEpisodeComparableTitle(title).StartsWith("episode:", StringComparison.Ordinal);

    /// <summary>
    /// Serializes the queue captured at playback start, falling back to the current page state. It
    /// returns an empty string when no music is playing or when anything throws.
    /// </summary>
    private string BuildCurrentMusicHistoryContextJson()
    {
        if (!_currentPlaybackIsMusic || _currentMusicSong == null)
        {
            return "";
        }
        try
        {
            var state = _musicPlaybackQueueState ?? CreateMusicPageState();
            // Only playable songs are kept, capped at 120. An empty queue still saves the current
            // song on its own.
            var songs = state.Results.Where(MusicClient.IsPlayableMusicResult).Take(120).ToList();
            if (songs.Count == 0)
            {
                songs.Add(_currentMusicSong);
            }
            var selectedIndex = FindMusicSongIndex(songs, _currentMusicSong);
            // If the current song is missing, it is appended while there is room and otherwise
            // overwrites slot 119. Example: with 50 songs, index 50 equals the count, so the song
            // is appended; with 120 songs, min(120, 119) = 119, so slot 119 is replaced.
            if (selectedIndex < 0)
            {
                selectedIndex = Math.Min(songs.Count, 119);
                if (selectedIndex == songs.Count)
                {
                    songs.Add(_currentMusicSong);
                }
                else
                {
                    songs[selectedIndex] = _currentMusicSong;
                }
            }
            var context = new MusicHistoryContext
            {
                Kind = "music",
                Results = songs,
                SelectedIndex = selectedIndex,
                Source = state.Source,
                SearchType = state.SearchType,
                Keyword = state.Keyword,
                Page = Math.Max(1, state.Page),
                ResultCount = Math.Max(state.ResultCount, songs.Count),
                Album = state.Album,
                PersonalPlaylistId = state.PersonalPlaylistId,
                PersonalPlaylistName = state.PersonalPlaylistName
            };
            return JsonSerializer.Serialize(context, MusicHistoryContextJsonOptions);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns null for empty input, "video"-kind JSON, a failed deserialize, or a context left
    /// with no playable songs.
    /// </summary>
    private static MusicHistoryContext? ParseMusicHistoryContext(string json)
    {
        var clean = (json ?? "").Trim();
        if (clean.Length == 0)
        {
            return null;
        }
        if (PlaybackContextKind(clean).Equals("video", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            var context = JsonSerializer.Deserialize<MusicHistoryContext>(clean, MusicHistoryContextJsonOptions);
            if (context == null)
            {
                return null;
            }
            var results = context.Results ?? [];
            // The selected song is captured before filtering, because removing unplayable songs
            // shifts the indices.
            var selected = context.SelectedIndex >= 0 && context.SelectedIndex < results.Count
                ? results[context.SelectedIndex]
                : null;
            context.Results = results.Where(MusicClient.IsPlayableMusicResult).Take(120).ToList();
            var selectedIndex = selected == null ? -1 : FindMusicSongIndex(context.Results, selected);
            // The remapping mirrors the builder's 120 cap: if the selected song was dropped by
            // Take(120), it is appended or written into slot 119.
            if (selectedIndex < 0 && selected != null && MusicClient.IsPlayableMusicResult(selected))
            {
                selectedIndex = Math.Min(context.Results.Count, 119);
                if (selectedIndex == context.Results.Count)
                {
                    context.Results.Add(selected);
                }
                else
                {
                    context.Results[selectedIndex] = selected;
                }
            }
            // An out-of-range or unplayable selection ends up as index 0.
            context.SelectedIndex = Math.Max(0, selectedIndex);
            return context.Results.Count > 0 ? context : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects "music"-kind JSON and any root without a "sources" array. A non-object root makes
    /// TryGetProperty throw, and the catch turns that into null.
    /// </summary>
    private static VideoHistoryContext? ParseVideoHistoryContext(string json)
    {
        var clean = (json ?? "").Trim();
        if (clean.Length == 0 || PlaybackContextKind(clean).Equals("music", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(clean);
            if (!document.RootElement.TryGetProperty("sources", out var sources) ||
                sources.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var context = JsonSerializer.Deserialize<VideoHistoryContext>(clean, MusicHistoryContextJsonOptions);
            if (context == null)
            {
                return null;
            }
            // The whole context is discarded if the detail URL, or any result, source line or
            // episode, refers to a source that PlayHistoryHelper reports as removed.
            if (PlayHistoryHelper.IsRemovedVideoSource(context.DetailUrl) ||
                (context.Results ?? []).Any(item => PlayHistoryHelper.IsRemovedVideoSource(item.Title)
                    || PlayHistoryHelper.IsRemovedVideoSource(item.Url)
                    || PlayHistoryHelper.IsRemovedVideoSource(item.SourceId)) ||
                (context.Sources ?? []).Any(source => PlayHistoryHelper.IsRemovedVideoSource(source.Name)
                    || PlayHistoryHelper.IsRemovedVideoSource(source.SourceId)
                    || (source.Episodes ?? []).Any(ep => PlayHistoryHelper.IsRemovedVideoSource(ep.Url)
                        || PlayHistoryHelper.IsRemovedVideoSource(ep.SourceId))))
            {
                return null;
            }
            // Untitled results without a URL and source lines without episodes are dropped, and
            // then the same caps as the builder are applied. The result is null when nothing
            // usable is left.
            context.Results = (context.Results ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item.Title) || !string.IsNullOrWhiteSpace(item.Url))
                .Take(80)
                .ToList();
            context.Sources = (context.Sources ?? [])
                .Where(source => source.Episodes != null && source.Episodes.Count > 0)
                .Take(8)
                .Select(line => line with { Episodes = line.Episodes.Take(500).ToList() })
                .ToList();
            return context.Results.Count > 0 || context.Sources.Count > 0 ? context : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the root object's string "kind" property, or an empty string for invalid JSON, a
    /// non-object root, or a missing or non-string kind.
    /// </summary>
    private static string PlaybackContextKind(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("kind", out var kind) &&
                kind.ValueKind == JsonValueKind.String)
            {
                return kind.GetString() ?? "";
            }
        }
        catch
        {
        }
        return "";
    }

    /// <summary>
    /// Checks the preferred index first, then scans from the start. Each check compares with the
    /// fallback song and with the history entry's page URL.
    /// </summary>
    private static int FindMusicHistoryContextIndex(IReadOnlyList<MusicSong> results, PlayHistoryItem item, MusicSong? fallbackSong, int preferredIndex)
    {
        if (preferredIndex >= 0 && preferredIndex < results.Count && SameMusicSong(results[preferredIndex], fallbackSong, item.PlayUrl))
        {
            return preferredIndex;
        }
        for (var i = 0; i < results.Count; i++)
        {
            if (SameMusicSong(results[i], fallbackSong, item.PlayUrl))
            {
                return i;
            }
        }
        return -1;
    }

    private static int FindMusicSongIndex(IReadOnlyList<MusicSong> results, MusicSong song)
    {
        for (var i = 0; i < results.Count; i++)
        {
            if (SameMusicSong(results[i], song, song.Url))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Sources must match after normalization; a null right side compares as an empty source. When
    /// both sides have an id (Id, or Mid if Id is blank), the ordinal id comparison alone decides.
    /// Example: Mid "abc" matches Id "abc". Otherwise the left URL must equal playUrl or the right
    /// song's URL.
    /// </summary>
    private static bool SameMusicSong(MusicSong left, MusicSong? right, string playUrl)
    {
        if (MusicClient.NormalizeMusicSource(left.Source) != MusicClient.NormalizeMusicSource(right?.Source ?? ""))
        {
            return false;
        }
        var leftId = string.IsNullOrWhiteSpace(left.Id) ? (left.Mid ?? "").Trim() : left.Id.Trim();
        var rightId = right == null
            ? ""
            : string.IsNullOrWhiteSpace(right.Id) ? (right.Mid ?? "").Trim() : right.Id.Trim();
        if (leftId.Length > 0 && rightId.Length > 0)
        {
            return leftId.Equals(rightId, StringComparison.Ordinal);
        }
        var leftUrl = (left.Url ?? "").Trim();
        var rightUrl = (right?.Url ?? "").Trim();
        var cleanPlayUrl = (playUrl ?? "").Trim();
        return (cleanPlayUrl.Length > 0 && leftUrl.Equals(cleanPlayUrl, StringComparison.OrdinalIgnoreCase))
            || (leftUrl.Length > 0 && leftUrl.Equals(rightUrl, StringComparison.OrdinalIgnoreCase));
    }

    private static string MusicHistoryProgramId(string detailUrl) => PlayHistoryHelper.MusicIdentity(detailUrl);

    private static string MusicSourceFromHistoryDetailUrl(string detailUrl)
    {
        var clean = (detailUrl ?? "").Trim();
        if (clean.StartsWith("music://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = clean["music://".Length..];
            var slash = rest.IndexOf('/');
            var source = slash >= 0 ? rest[..slash] : rest;
            if (!string.IsNullOrWhiteSpace(source))
            {
                return MusicClient.NormalizeMusicSource(source);
            }
        }
        return "qq";
    }

    /// <summary>
    /// Applies the fetched sources and starts playback straight away.
    /// </summary>
    private bool TryResumeHistoryItemWithSources(PlayHistoryItem item, IReadOnlyList<SourceLine> restoredSources) =>
        ApplyHistorySources(item, restoredSources, startPlayback: true);

    /// <summary>
    /// Fetches source lines off the UI thread without awaiting them, then applies them on the UI
    /// thread without starting playback. Entries without a detail or page URL are skipped.
    /// </summary>
    private void RestoreHistoryEpisodeListInBackground(PlayHistoryItem item, string mediaUrl, Func<bool>? favoriteCurrent = null)
    {
        var detailUrl = (item.DetailUrl ?? "").Trim();
        var playUrl = (item.PlayUrl ?? "").Trim();
        if (detailUrl.Length == 0 || playUrl.Length == 0)
        {
            return;
        }
        // The favorite result is captured now, because the field may change before the fetch
        // returns.
        var favoriteTarget = favoriteCurrent == null ? null : _favoriteVideoResult;

        // Each call bumps the id, so only the newest background restore is applied.
        var requestId = ++_historyRestoreRequestId;
        _ = Task.Run(async () =>
        {
            try
            {
                var restoredSources = await _client.GetSourcesAsync(detailUrl).ConfigureAwait(false);
                RunOnUi(() =>
                {
                    // The callback is skipped when a newer restore started, when the favorite
                    // predicate now returns false, or when the detail URL is no longer the current
                    // one.
                    if (requestId != _historyRestoreRequestId || !(favoriteCurrent?.Invoke() ?? true))
                    {
                        return;
                    }
                    if (!detailUrl.Equals((_currentDetailUrl ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // The media URL is compared only when both values are known, so a different
                    // playback under the same detail page is left alone.
                    if (!string.IsNullOrWhiteSpace(mediaUrl)
                        && !string.IsNullOrWhiteSpace(_currentPlaybackMediaUrl)
                        && !mediaUrl.Equals(_currentPlaybackMediaUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    if (ApplyHistorySources(item, restoredSources, startPlayback: false))
                    {
                        if (favoriteTarget != null)
                        {
                            RestoreFavoriteVideoResult(favoriteTarget);
                        }
                        LogDiagnostic("history_sources_background_restored", "detail=" + SanitizeLogUrl(detailUrl) + ", play=" + SanitizeLogUrl(playUrl));
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged; the playback that is already running is unaffected.
                LogDiagnostic("history_sources_background_restore_failed", "detail=" + SanitizeLogUrl(detailUrl) + ", play=" + SanitizeLogUrl(playUrl) + ", error=" + ex.Message);
            }
        });
    }

    /// <summary>
    /// Returns false when there are no sources, no episode match, or an out-of-range match. The
    /// stored results list is applied before matching, so it stays replaced even when false is
    /// returned.
    /// </summary>
    private bool ApplyHistorySources(PlayHistoryItem item, IReadOnlyList<SourceLine> restoredSources, bool startPlayback)
    {
        if (restoredSources.Count == 0)
        {
            return false;
        }
        var videoContext = ParseVideoHistoryContext(PlayHistoryHelper.VideoContext(item));
        if (videoContext != null && videoContext.Results.Count > 0)
        {
            _results = videoContext.Results.ToList();
            // Clamps the stored index into the result list. Example: with 5 results and a stored
            // index of 9, the index becomes 4.
            _selectedResultIndex = Math.Max(0, Math.Min(videoContext.SelectedResultIndex, Math.Max(0, _results.Count - 1)));
        }
        var displayableSources = restoredSources.Where(s => s.Episodes.Count > 0).ToList();
        var match = FindHistoryEpisodeMatch(displayableSources, item.SourceTitle, item.PlayUrl, item.EpisodeTitle);
        if (match == null)
        {
            return false;
        }
        RestoreHongguoSearchContext(videoContext);
        if (videoContext != null && HHKanClient.HasVideoCatalog(videoContext.SearchSource))
        {
            RefreshVideoSourceCombo();
        }
        _sources = displayableSources;
        // This check runs after _sources has already been replaced.
        if (match.Value.SourceIndex < 0 || match.Value.SourceIndex >= _sources.Count)
        {
            return false;
        }
        _selectedSourceIndex = match.Value.SourceIndex;
        _currentSource = _sources[_selectedSourceIndex];
        // Every displayable source has at least one episode, so Count - 1 is never negative and
        // the clamp always gives a valid index.
        _selectedEpisodeIndex = Math.Max(0, Math.Min(match.Value.EpisodeIndex, _currentSource.Episodes.Count - 1));
        _currentEpisode = _currentSource.Episodes[_selectedEpisodeIndex];
        _currentVideoTitle = string.IsNullOrWhiteSpace(item.VideoTitle) ? "播放" : item.VideoTitle;
        _currentDetailUrl = item.DetailUrl;
        _playbackSource = _currentSource;
        _playbackEpisodeIndex = _selectedEpisodeIndex;

        SelectMainPage(_haozhuiTab);
        _episodeListReversed = false;
        _mode = PageMode.Episodes;
        FillList(_currentSource.Name + " 的剧集", CurrentEpisodeNamesForDisplay(), startPlayback);
        // When starting playback, the main list selection is restored and a new playback request
        // starts at the saved position. Otherwise only the list selection is restored.
        if (startPlayback)
        {
            RestoreMainListSelection(_selectedEpisodeIndex);
            SetPassiveStatus("正在解析");
            PlayWorkerAsync(_currentEpisode, _currentSource, _selectedEpisodeIndex, BeginPlaybackRequest(), item.PositionMs, item.DurationMs);
        }
        else
        {
            RestoreListSelectionOnly(_list, _selectedEpisodeIndex);
        }
        return true;
    }
}
