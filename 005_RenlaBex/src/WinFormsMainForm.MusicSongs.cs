/*
 * Drives the music tab of the main form: keyword searches, paging through collections such as
 * albums, playlists and radio, playing songs and MVs, and switching playback quality. Keyword
 * searches and collection loads share _musicSearchCts, _musicSearchInFlightKey and a request id
 * from NextMusicSearchRequest, so when an older request returns after a newer one has started, its
 * results are dropped. Song and MV playback share _musicPlaybackRequestId and
 * _musicPlaybackResolveCts. Each play call cancels the previous resolve and checks
 * IsCurrentMusicPlaybackRequest after every await before it touches playback state. Activating a
 * selection routes the chosen result by its kind to a collection page, a dialog, MV playback or
 * song playback.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Loads one page of keyword results into the music list. When preserveCurrentInBackStack is
    /// set, the current page is pushed so it can be restored; this is the paging case. Otherwise
    /// clearBackStack decides whether history is dropped, and the visible state is reset before the
    /// request, so a failure leaves an empty list rather than stale results.
    /// </summary>
    private async Task SearchMusicPageAsync(string keyword, int requestedPage, bool allowLastKeyword, bool preserveCurrentInBackStack, bool clearBackStack)
    {
        // Searches are skipped entirely while the local source is selected.
        if (_selectedMusicSource == "local")
        {
            return;
        }

        var kw = (keyword ?? "").Trim();
        // An empty or null keyword falls back to the previous keyword only when allowLastKeyword
        // is set. If that is also empty, the user is prompted.
        if (kw.Length == 0 && allowLastKeyword)
        {
            kw = _lastMusicKeyword;
        }
        if (kw.Length == 0)
        {
            Announce("请输入好听搜索内容。");
            return;
        }
        // A keyword that TryOpenMusicShareLinkAsync accepts is handled there, and no search runs.
        if (await TryOpenMusicShareLinkAsync(kw))
        {
            return;
        }
        // Pages below 1 are clamped, so a request for page 0 or -3 asks for page 1.
        var page = Math.Max(1, requestedPage);
        // The key joins source, search type, page and keyword with newlines, e.g.
        // "x\nsong\n2\nabc". An identical request is ignored while an earlier one with that key
        // still has an uncancelled token.
        var searchKey = _selectedMusicSource + "\n" + _selectedMusicSearchType + "\n" + page + "\n" + kw;
        if (_musicSearchCts is { IsCancellationRequested: false }
            && string.Equals(searchKey, _musicSearchInFlightKey, StringComparison.Ordinal))
        {
            return;
        }
        // The key is recorded before any await, so a second identical call made during the request
        // sees it.
        _musicSearchInFlightKey = searchKey;
        if (preserveCurrentInBackStack)
        {
            PushMusicPageState();
        }
        else if (clearBackStack)
        {
            _musicPageBackStack.Clear();
            _musicHistoryReturnGeneration = -1;
        }

        // Without paging, results, selection, page number and remembered keyword are cleared up
        // front; the success path sets them again from the response.
        if (!preserveCurrentInBackStack)
        {
            _personalPlaylistPageId = "";
            _personalPlaylistPageName = "";
            _musicResults = new List<MusicSong>();
            _currentMusicAlbum = null;
            _selectedMusicIndex = 0;
            _lastHaotingIndex = 0;
            _musicSearchPage = 1;
            _lastMusicKeyword = "";
            _lastMusicResultCount = 0;
        }
        // The album context is cleared on both branches, because keyword results never belong to
        // an opened collection.
        _currentMusicAlbum = null;
        _dataStore.RememberMusicSearchKeyword(kw);
        // A new request id makes any older search or collection load that is still running discard
        // its results when it compares against _musicSearchRequestId.
        var requestId = NextMusicSearchRequest();
        SelectMainPage(_haotingTab);
        _musicHeading.Text = "正在搜索：" + kw;
        RefreshMusicList(false, false);
        // The focus revision is captured before the await and later passed to
        // FocusSearchCompletion, rather than the revision current at completion.
        var focusRequest = _focusRetention.Revision;
        // searchCts is disposed when the method exits. The finally clears the shared field only
        // while it still refers to this source.
        using var searchCts = new CancellationTokenSource();
        try
        {
            _musicSearchCts = searchCts;
            var pageResult = await _musicClient.SearchPageAsync(kw, _selectedMusicSource, _selectedMusicSearchType, page, MusicClient.SearchPageSize, searchCts.Token);
            var found = pageResult.Items;
            // After the await, the response is thrown away if a newer request has started or the
            // form is closing or disposed.
            if (requestId != _musicSearchRequestId || _appClosing || IsDisposed || Disposing)
            {
                return;
            }
            // An empty later page during paging restores the pushed state instead of showing an
            // empty list. For example, asking for page 4 when page 3 was the last gives "no more
            // results" and page 3 stays shown.
            if (page > 1 && found.Count == 0 && preserveCurrentInBackStack)
            {
                RestorePreviousMusicPageState();
                Announce("已经没有更多结果。");
                return;
            }
            _personalPlaylistPageId = "";
            _personalPlaylistPageName = "";
            _musicResults = found.ToList();
            // _musicSearchPageItems refers to the same list instance as _musicResults.
            _musicSearchPageItems = _musicResults;
            _musicSearchHasNext = pageResult.HasNext;
            _selectedMusicIndex = 0;
            _lastHaotingIndex = 0;
            _lastMusicKeyword = kw;
            _musicSearchPage = page;
            _lastMusicResultCount = _musicResults.Count;
            RefreshMusicList(false, true);
            // Focus goes to the result list when something was found, and back to the search box
            // when nothing was.
            if (_musicResults.Count > 0)
            {
                FocusSearchCompletion(focusRequest, _haotingTab, _musicList);
            }
            else
            {
                FocusSearchCompletion(focusRequest, _haotingTab, _musicSearchBox);
            }
            if (_musicResults.Count == 0)
            {
                Announce("没找到" + MusicClient.MusicSearchTypeLabel(_selectedMusicSource, _selectedMusicSearchType) + "。");
            }
        }
        catch (OperationCanceledException) when (searchCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation of this search's own token is swallowed by the filtered catch above.
            // Other failures are reported only while this request is still the current one and the
            // form is alive.
            if (requestId != _musicSearchRequestId || _appClosing || IsDisposed || Disposing)
            {
                return;
            }
            // When paging, the results already on screen are kept after a failure.
            if (!preserveCurrentInBackStack)
            {
                _personalPlaylistPageId = "";
                _personalPlaylistPageName = "";
                _musicResults = new List<MusicSong>();
            }
            RefreshMusicList(false, false);
            FocusSearchCompletion(focusRequest, _haotingTab, _musicSearchBox);
            // The message mentions retained results only when paging and some results are still
            // visible.
            Announce(preserveCurrentInBackStack && _musicResults.Count > 0
                ? "搜索好听失败，当前结果仍然保留：" + ex.Message
                : "搜索好听失败：" + ex.Message);
        }
        finally
        {
            // The field is compared by reference, so a newer search that has already replaced
            // _musicSearchCts keeps its token.
            if (ReferenceEquals(_musicSearchCts, searchCts))
            {
                _musicSearchCts = null;
            }
        }
    }

    /// <summary>
    /// Dispatches the selected row by kind, with the first match winning: previous and next pager
    /// rows, then albums, playlists and radio, artists, MVs, users, and finally playable songs. A
    /// result that counts as both an album and playable therefore opens as an album.
    /// </summary>
    private async Task ActivateMusicSelectionAsync()
    {
        if (IsMusicPreviousPageItemSelected())
        {
            await ShowPreviousMusicPageAsync();
            return;
        }
        if (IsMusicNextPageItemSelected())
        {
            await ShowNextMusicPageAsync();
            return;
        }
        var item = SelectedMusicSong();
        if (item is null)
        {
            // With no row selected, activation returns focus to the search box.
            _musicSearchBox.Focus();
            return;
        }
        if (MusicClient.IsMusicAlbumResult(item)
            || MusicClient.IsMusicPlaylistResult(item)
            || MusicClient.IsMusicRadioResult(item))
        {
            // Radio results are wrapped with CreateDetailCollection(item, "radio", "songs") before
            // opening; albums and playlists open as they are. Every collection opens at page 1
            // with the current page pushed on the back stack.
            await OpenMusicAlbumPageAsync(MusicClient.IsMusicRadioResult(item)
                ? MusicClient.CreateDetailCollection(item, "radio", "songs")
                : item, 1, true);
            return;
        }
        if (MusicClient.NormalizeMusicSearchType(item.Source, item.ResultType) == "artist")
        {
            ShowMusicProfileContentDialog(item, "artist");
            return;
        }
        if (MusicClient.IsMusicMvResult(item))
        {
            await PlaySelectedMusicMvAsync();
            return;
        }
        if (MusicClient.IsMusicUserResult(item))
        {
            ShowMusicUserContentDialog(item);
            return;
        }
        if (!MusicClient.IsPlayableMusicResult(item))
        {
            Announce("当前" + MusicClient.MusicSearchTypeLabel(_selectedMusicSource, item.ResultType) + "不支持直接播放。");
            return;
        }
        await PlaySelectedMusicAsync();
    }

    private async Task PlaySelectedMusicAsync()
    {
        // The selected index is bounds-checked against _musicResults, because playback here starts
        // from the visible list.
        var pos = SelectedMusicListIndex();
        if (pos < 0 || pos >= _musicResults.Count)
        {
            Announce("没有可播放的好听结果。");
            return;
        }
        await PlayMusicSongAsync(pos);
    }

    /// <summary>
    /// Lets the user switch the quality of the online song that is playing. It fetches quality
    /// options, shows them in a modal list and saves the choice as the preference for the song's
    /// source. It then restarts the same queue entry from the last measured position.
    /// </summary>
    private async Task ShowMusicPlaybackQualityAsync()
    {
        // Local files have no quality options, so only the fixed label is announced.
        if (_currentMusicSong?.Source == "local")
        {
            Announce("音质：本地原文件");
            return;
        }
        var song = _currentMusicSong;
        var queue = _musicPlaybackQueueState;
        // Nothing happens without a current song and queue, while a quality fetch is already
        // running, or when the current playback is not music.
        if (song is null || queue is null || _musicQualityLoading || !_currentPlaybackIsMusic)
        {
            return;
        }
        // The account generation and playback request id are captured here.
        // IsCurrentPlaybackRequest compares against them after each await and after the dialog, so
        // a changed login or a newer playback abandons the switch.
        var owner = Volatile.Read(ref _accountLoginGeneration);
        var request = _musicPlaybackRequestId;
        _musicQualityLoading = true;
        RefreshMusicControls();
        // The 35-second limit surfaces as OperationCanceledException, which is reported below as a
        // timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        try
        {
            SetPassiveStatus("正在读取音质选项。");
            // Default entries returned by the client are filtered out, and one "default (auto)"
            // entry pointing at the plain playback URL is inserted first, so index 0 always
            // exists.
            var qualities = (await _musicClient.GetPlaybackQualitiesAsync(song, cts.Token))
                .Where(quality => !MusicQualityPreference.IsDefault(quality))
                .ToList();
            qualities.Insert(0, new MusicQuality(
                "默认（自动）",
                MusicClient.MusicPlaybackUrl(song),
                "",
                ""));
            if (!IsCurrentPlaybackRequest(owner, request))
            {
                return;
            }
            using var dialog = new ThemedForm
            {
                Text = "播放音质，当前：" + _musicPlaybackQualityLabel,
                Width = 480,
                Height = 340,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };
            var list = new ListBox
            {
                Dock = DockStyle.Fill,
                AccessibleName = "播放音质"
            };
            foreach (var quality in qualities)
            {
                // The entry whose label exactly equals the current quality label gets a "current
                // choice" suffix.
                list.Items.Add(quality.Label + (quality.Label == _musicPlaybackQualityLabel ? "，当前选择" : ""));
            }
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
            }
            var play = new Button { Text = "播放所选音质", Dock = DockStyle.Bottom, Height = 40 };
            var cancel = new Button { Text = "取消", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.Cancel };
            // selected stays -1 unless the play button runs with a row selected. A double-click
            // goes through the same handler.
            var selected = -1;
            play.Click += (_, _) =>
            {
                selected = list.SelectedIndex;
                if (selected >= 0)
                {
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
            };
            list.DoubleClick += (_, _) => play.PerformClick();
            dialog.Controls.Add(list);
            dialog.Controls.Add(play);
            dialog.Controls.Add(cancel);
            dialog.AcceptButton = play;
            dialog.CancelButton = cancel;
            ApplyTheme(dialog);
            // Cancel, closing the dialog, or a playback change made while the dialog was open all
            // leave without saving anything.
            if (dialog.ShowDialog(this) != DialogResult.OK || !IsCurrentPlaybackRequest(owner, request) || selected < 0)
            {
                return;
            }
            var selectedQuality = qualities[selected];
            // The preference is written on the thread pool, and the UI thread awaits it.
            await Task.Run(() => MusicQualityPreference.Save(_dataStore.DataDir, song.Source, selectedQuality));
            if (!IsCurrentPlaybackRequest(owner, request))
            {
                return;
            }
            // Replays queue.SelectedIndex from the captured queue with fromPlaybackQueue set,
            // resuming at the last measured position clamped to zero. The chosen quality is passed
            // along, so PlayMusicSongAsync skips its own preference lookup.
            await PlayMusicSongAsync(queue.SelectedIndex, true, Math.Max(0L, _lastMeasuredPlaybackPositionMs),
                false, queue, selectedQuality);
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentPlaybackRequest(owner, request))
            {
                Announce("读取音质超时，请重试。");
            }
        }
        catch (Exception ex)
        {
            if (IsCurrentPlaybackRequest(owner, request))
            {
                Announce("读取音质失败：" + ex.Message);
            }
        }
        finally
        {
            // The loading flag is reset on every exit path, including the early returns, so the
            // quality action becomes available again.
            _musicQualityLoading = false;
            if (!IsDisposed)
            {
                RefreshMusicControls();
            }
        }
    }

    /// <summary>
    /// Resolves and starts one song from a page state. That page is playlistPage if one is given,
    /// else the stored playback queue when playing from the queue, else a snapshot of the visible
    /// list. Queue playback can therefore continue while the list shows something else.
    /// </summary>
    private async Task PlayMusicSongAsync(int position, bool fromPlaybackQueue = false, long resumePositionMs = 0L, bool recoveringUnexpectedExit = false, MusicPageState? playlistPage = null, MusicQuality? selectedQuality = null)
    {
        if (_appClosing || IsDisposed || Disposing)
        {
            return;
        }
        if (playlistPage is not null)
        {
            // Supplying a page implies queue playback, so the visible selection is not moved.
            fromPlaybackQueue = true;
        }
        var page = playlistPage
            ?? (fromPlaybackQueue && _musicPlaybackQueueState is not null
                ? _musicPlaybackQueueState
                : CreateMusicPageState());
        if (position < 0 || position >= page.Results.Count)
        {
            return;
        }
        var song = page.Results[position];
        // Local songs take a separate path, without request ids, the VIP check or URL resolution.
        if (song.Source == "local")
        {
            await PlayLocalMusicAsync(page, position, resumePositionMs);
            return;
        }
        var playlistRevision = PersonalPlaylistRevision(page.PersonalPlaylistId);
        // The key is source plus first id. The retry count resets unless this call is a recovery
        // for the same key. For example, recovering "a/1" after "a/1" exited keeps the count,
        // while any other song starts again at 0.
        var selectionKey = song.Source + "/" + FirstMusicId(song);
        if (!recoveringUnexpectedExit
            || !string.Equals(_musicUnexpectedExitKey, selectionKey, StringComparison.Ordinal))
        {
            _musicUnexpectedExitKey = selectionKey;
            _musicUnexpectedExitRetryCount = 0;
        }
        // A session with a blank token counts as no owner. After the VIP check the session is read
        // again, and playback stops if there is still none.
        var owner = string.IsNullOrWhiteSpace(_userSession?.Token) ? null : _userSession;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        // The request id is bumped and the pending resolve cancelled before the first await, so
        // any earlier play call fails its next IsCurrentMusicPlaybackRequest check.
        var playbackGeneration = BeginPlaybackRequest();
        var requestId = ++_musicPlaybackRequestId;
        CancellationTokenSource? resolving = null;
        CancelPendingMusicPlaybackResolve();
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        // resolving is still null here, matching the field that CancelPendingMusicPlaybackResolve
        // nulled. The check fails once a later play call has incremented the request id.
        if (!IsCurrentMusicPlaybackRequest(requestId, resolving))
        {
            return;
        }
        if (owner is null)
        {
            owner = _userSession;
            accountGeneration = Volatile.Read(ref _accountLoginGeneration);
            if (owner is null)
            {
                return;
            }
        }
        var label = MusicClient.MusicSearchTypeLabel(song.Source, song.ResultType);
        if (!MusicClient.IsPlayableMusicResult(song))
        {
            Announce("当前" + label + "地址为空，请换一个。");
            return;
        }
        // An explicit quality replaces the playback URL with that quality's download URL.
        var playUrl = selectedQuality is null
            ? MusicClient.MusicPlaybackUrl(song)
            : MusicClient.MusicDownloadUrl(song, selectedQuality);
        CancelAutoMusicAnalysis(true);
        if (!fromPlaybackQueue)
        {
            _selectedMusicIndex = position;
            _lastHaotingIndex = position;
            RestoreMusicSongSelection(position);
        }
        RefreshMusicControls();
        SetPassiveStatus("正在解析" + label + "。");
        var cts = new CancellationTokenSource();
        resolving = cts;
        _musicPlaybackResolveCts = cts;
        try
        {
            using var mediaUsage = MediaUsage.Use(await MediaUsage.BeginAsync(_apiClient, _userSession, "play",
                "haoting", "music://" + song.Source + "/" + FirstMusicId(song), cts.Token));
            if (!IsCurrentMusicPlaybackRequest(requestId, cts))
            {
                return;
            }
            if (selectedQuality is null)
            {
                // Without an explicit quality, the saved preference for this song is chosen. A
                // null result keeps the default playback URL.
                selectedQuality = await MusicQualityPreference.ChooseAsync(_dataStore.DataDir, song, _musicClient, cts.Token);
            }
            if (!IsCurrentMusicPlaybackRequest(requestId, cts))
            {
                return;
            }
            if (selectedQuality is not null)
            {
                playUrl = MusicClient.MusicDownloadUrl(song, selectedQuality);
            }
            // Resolution runs through MediaResolveRetry with the same token as the rest of the
            // request.
            var media = await MediaResolveRetry.RunAsync(async () =>
                await _musicClient.ResolveMusicMediaUrlAsync(playUrl, cts.Token, false), cts.Token);
            if (!IsCurrentMusicPlaybackRequest(requestId, cts))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(media))
            {
                Announce("音乐播放地址为空。");
                return;
            }
            // History for the item that was playing is saved before playback state is overwritten.
            SaveCurrentPlayHistory();
            // A stored resume position is looked up only when the caller passed 0 and this is not
            // crash recovery, so 0 means "use history".
            if (resumePositionMs == 0 && !recoveringUnexpectedExit)
            {
                resumePositionMs = AudiobookHistory.FindResume(_dataStore.LoadPlayHistory(), song, page.Album);
            }
            _currentPlaybackHeaders = MusicClient.MusicPlaybackHeaders(song.Source);
            _currentPlaybackIsLive = false;
            _currentPlaybackIsReplay = false;
            _currentPlaybackIsMusic = true;
            _currentPlaybackIsMusicMv = false;
            _currentVideoTitle = MusicClient.MusicSongTitle(song);
            _currentDetailUrl = "music://" + song.Source + "/" + FirstMusicId(song);
            _currentMusicSong = song;
            _musicPlaybackQualityLabel = selectedQuality?.Label ?? "默认（自动）";
            // The queue stores a copy of the page with SelectedIndex set to the played position,
            // and the quality dialog replays that entry.
            _musicPlaybackQueueState = page with { SelectedIndex = position };
            var sourceLine = MusicSourceLineFromCurrentResults();
            var episode = MusicEpisodeFromSong(song);
            // Duration is passed in milliseconds, e.g. 245 seconds becomes 245000.
            StartPlayback(episode, media, "", sourceLine, position, resumePositionMs, song.DurationSec * 1000L);
            if (_musicAutoAnalysisEnabled && _currentPlaybackIsMusic && IsPlayingActiveInternal())
            {
                BeginAutoMusicAnalysisForCurrentSong(song);
            }
            RefreshMusicControls();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (IsCurrentMusicPlaybackRequest(requestId, cts))
            {
                Announce("音乐播放失败：" + ex.Message);
            }
        }
        finally
        {
            // The shared field is cleared only if it still refers to this call's source, and the
            // source is then disposed either way.
            if (ReferenceEquals(_musicPlaybackResolveCts, cts))
            {
                _musicPlaybackResolveCts = null;
            }
            cts.Dispose();
            if (!_appClosing && !IsDisposed && !Disposing)
            {
                RefreshMusicControls();
            }
        }
    }

    private async Task PlaySelectedMusicMvAsync()
    {
        // Bounds-checked against the visible results, as for songs.
        var pos = SelectedMusicListIndex();
        if (pos < 0 || pos >= _musicResults.Count)
        {
            Announce("没有可播放的 MV。");
            return;
        }
        await PlayMusicMvAsync(pos);
    }

    /// <summary>
    /// Plays an MV from the visible results and returns true only when playback started. It follows
    /// the same request-id and token protocol as song playback, but resolves the URL once and
    /// builds a single-episode source line. The optional history arguments let a caller override
    /// the detail URL and source title.
    /// </summary>
    private async Task<bool> PlayMusicMvAsync(int position, long startPositionMs = 0, long durationMs = 0, string? historyDetailUrl = null, string? historySourceTitle = null)
    {
        if (_appClosing || IsDisposed || Disposing || position < 0 || position >= _musicResults.Count)
        {
            return false;
        }
        var results = _musicResults;
        var mv = results[position];
        // An MV needs a non-blank URL, because that URL is what gets resolved.
        if (!MusicClient.IsMusicMvResult(mv) || string.IsNullOrWhiteSpace(mv.Url))
        {
            Announce("当前 MV 没有可播放地址。");
            return false;
        }
        var album = _currentMusicAlbum;
        var browseSource = _selectedMusicSource;
        var searchGeneration = _musicSearchRequestId;
        var owner = string.IsNullOrWhiteSpace(_userSession?.Token) ? null : _userSession;
        CancellationTokenSource? resolving = null;
        var playbackGeneration = BeginPlaybackRequest();
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        var requestId = ++_musicPlaybackRequestId;
        CancelPendingMusicPlaybackResolve();
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return false;
        }
        if (!IsCurrentMusicPlaybackRequest(requestId, resolving))
        {
            return false;
        }
        if (owner is null)
        {
            owner = _userSession;
            accountGeneration = Volatile.Read(ref _accountLoginGeneration);
            if (owner is null)
            {
                return false;
            }
        }
        CancelAutoMusicAnalysis(true);
        _selectedMusicIndex = position;
        _lastHaotingIndex = position;
        RefreshMusicControls();
        RestoreMusicSongSelection(position);
        SetPassiveStatus("正在解析 MV。");
        var cts = new CancellationTokenSource();
        resolving = cts;
        _musicPlaybackResolveCts = cts;
        try
        {
            using var mediaUsage = MediaUsage.Use(await MediaUsage.BeginAsync(_apiClient, _userSession, "play",
                "haoting", "musicmv://" + mv.Source + "/" + FirstNonEmpty(FirstMusicId(mv), mv.Url), cts.Token));
            if (!IsCurrentMusicPlaybackRequest(requestId, cts))
            {
                return false;
            }
            var media = await _musicClient.ResolveMusicMediaUrlAsync(mv.Url, cts.Token, false);
            // Besides the request id, the shared token must still be this one before any playback
            // state changes.
            if (!IsCurrentMusicPlaybackRequest(requestId, cts) || !ReferenceEquals(_musicPlaybackResolveCts, cts))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(media))
            {
                Announce("MV 播放地址为空。");
                return false;
            }
            _currentPlaybackHeaders = MusicClient.MusicPlaybackHeaders(mv.Source);
            _currentPlaybackIsLive = false;
            _currentPlaybackIsReplay = false;
            // The flags mark MV playback and _currentMusicSong is cleared, so the quality dialog
            // refuses to open while an MV plays.
            _currentPlaybackIsMusic = false;
            _currentPlaybackIsMusicMv = true;
            _currentMusicSong = null;
            _currentVideoTitle = MusicClient.MusicSongTitle(mv);
            // The detail URL uses the first music id, or the MV URL when there is no id.
            var mvId = FirstMusicId(mv);
            if (mvId.Length == 0)
            {
                mvId = mv.Url;
            }
            _currentDetailUrl = historyDetailUrl ?? "musicmv://" + mv.Source + "/" + mvId;
            var sourceLine = new SourceLine(historySourceTitle ?? "好听 MV", new[] { new Episode(_currentVideoTitle, mv.Url) });
            var episode = sourceLine.Episodes[0];
            // The MV always plays as episode 0 of its own source line, starting at startPositionMs
            // with the given duration.
            StartPlayback(episode, media, "", sourceLine, 0, startPositionMs, durationMs);
            RefreshMusicControls();
            return true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (IsCurrentMusicPlaybackRequest(requestId, cts))
            {
                Announce("MV 播放失败：" + ex.Message);
            }
            return false;
        }
        finally
        {
            if (ReferenceEquals(_musicPlaybackResolveCts, cts))
            {
                _musicPlaybackResolveCts = null;
            }
            cts.Dispose();
            if (!_appClosing && !IsDisposed && !Disposing)
            {
                RefreshMusicControls();
            }
        }
    }

    /// <summary>
    /// A request is current only while its id is the latest and the shared token is the same
    /// instance, so a replaced resolve fails on either test.
    /// </summary>
    private bool IsCurrentMusicPlaybackRequest(int requestId, CancellationTokenSource? cts)
    {
        return requestId == _musicPlaybackRequestId && ReferenceEquals(_musicPlaybackResolveCts, cts);
    }

    /// <summary>
    /// Cancels any pending auto-advance to the next page and any pending resolve. Each field is
    /// nulled before Cancel is called, so the next request starts from empty fields.
    /// </summary>
    private void CancelPendingMusicPlaybackResolve()
    {
        var advance = _musicPageAdvanceCts;
        _musicPageAdvanceCts = null;
        if (advance is not null)
        {
            advance.Cancel();
            // _autoNextPending is reset only when an advance was actually pending.
            _autoNextPending = false;
        }
        var old = _musicPlaybackResolveCts;
        _musicPlaybackResolveCts = null;
        if (old is not null)
        {
            // Any exception thrown by Cancel is swallowed, so starting a new playback cannot fail
            // at this step.
            try
            {
                old.Cancel();
            }
            catch
            {
            }
        }
    }

    private async Task OpenSelectedMusicAlbumAsync()
    {
        var item = SelectedMusicSong();
        if (item is null)
        {
            return;
        }
        await OpenMusicAlbumFromSongAsync(item);
    }

    /// <summary>
    /// Collection results open directly. Other results open their album, built from the song's
    /// AlbumId and AlbumMid, with a fallback name when the album name is blank.
    /// </summary>
    private async Task OpenMusicAlbumFromSongAsync(MusicSong song)
    {
        if (MusicClient.IsMusicAlbumResult(song)
            || MusicClient.IsMusicPlaylistResult(song)
            || MusicClient.IsMusicRadioResult(song))
        {
            await OpenMusicAlbumPageAsync(song, 1, true);
            return;
        }
        if (!MusicClient.CanOpenMusicAlbum(song))
        {
            Announce("这条结果没有可用的专辑、歌单或播客编号。");
            return;
        }
        // The built album takes the song's album ids as its own Id and Mid, with result type
        // "album".
        var album = new MusicSong
        {
            Source = song.Source,
            ResultType = "album",
            Name = string.IsNullOrWhiteSpace(song.Album) ? "专辑" : song.Album,
            Album = string.IsNullOrWhiteSpace(song.Album) ? "专辑" : song.Album,
            Singer = song.Singer,
            Id = song.AlbumId,
            Mid = song.AlbumMid
        };
        await OpenMusicAlbumPageAsync(album, 1, true);
    }

    /// <summary>
    /// Loads one page of a collection (album, playlist, radio, user works or official audio
    /// catalog) into the music list. It uses the same in-flight key, request id and token fields as
    /// keyword search, so either kind of request supersedes the other.
    /// </summary>
    private async Task OpenMusicAlbumPageAsync(MusicSong album, int requestedPage, bool preserveCurrentInBackStack = true)
    {
        var playlist = MusicClient.IsMusicPlaylistResult(album);
        var radio = MusicClient.IsMusicRadioResult(album);
        var directUser = MusicClient.IsMusicUserResult(album) && MusicClient.SupportsDirectMusicUserSongs(album.Source);
        var isVBusSource = MusicClient.NormalizeMusicSource(album.Source) == "vbus";
        var isVBusProgramList = isVBusSource ? VBusClient.IsProgramListEntry(album.Id) : false;
        var userSection = isVBusSource ? VBusClient.UserSectionLabelFromEntry(album.Id) : "";
        var tuuRecommend = MusicClient.IsTuuRecommendation(album);
        // The page number is left out of the status for Tuu recommendations, for playlists from
        // any source other than "wyy", and for radio without collection support.
        var noPager = tuuRecommend || (playlist && album.Source != "wyy") || (radio && !MusicClient.SupportsMusicRadioCollection(album));
        // The label is picked in this order: playlist, radio, direct user, VBus program list, VBus
        // user section, and otherwise album.
        var collectionLabel = playlist
            ? "歌单"
            : radio
                ? "播客"
                : directUser
                    ? "用户作品"
                    : isVBusProgramList
                        ? "节目列表"
                        : userSection.Length > 0
                            ? userSection
                            : "专辑";
        // Items with a DetailKind skip the support check. Otherwise the source must support the
        // kind of collection being opened.
        if (album.DetailKind.Length == 0
            && !(playlist
                ? MusicClient.SupportsMusicPlaylistSearchSource(album.Source)
                : radio
                    ? MusicClient.SupportsMusicRadioCollection(album)
                    : (directUser || MusicClient.SupportsMusicAlbumListSource(album.Source))))
        {
            Announce("当前来源暂时不支持打开" + collectionLabel + "里的歌曲。");
            return;
        }
        var targetPage = Math.Max(1, requestedPage);
        // The key serializes every value that shapes the request, including page, back-stack flag
        // and login generation, so the same collection opened after a re-login is not treated as a
        // duplicate.
        var collectionKey = "collection:" + JsonSerializer.Serialize(new object[]
        {
            MusicClient.NormalizeMusicSource(_selectedMusicSource),
            MusicClient.NormalizeMusicSource(album.Source),
            album.Id,
            album.Mid,
            album.AlbumId,
            album.AlbumMid,
            album.Url,
            album.ResultType,
            album.DetailKind,
            album.DetailSection,
            album.Name,
            targetPage,
            preserveCurrentInBackStack,
            Volatile.Read(ref _accountLoginGeneration)
        });
        if (_musicSearchCts is { IsCancellationRequested: false } && string.Equals(collectionKey, _musicSearchInFlightKey, StringComparison.Ordinal))
        {
            return;
        }
        var requestId = NextMusicSearchRequest();
        _musicSearchInFlightKey = collectionKey;
        // requestCts is disposed in the outer finally, after the inner finally has released the
        // shared field.
        var requestCts = new CancellationTokenSource();
        try
        {
            _musicSearchCts = requestCts;
            var focusRequest = _focusRetention.Revision;
            var source = _selectedMusicSource;
            // The current state is captured before loading but pushed only on success, whereas
            // keyword paging pushes before the request.
            var previousState = CreateMusicPageState();
            SetPassiveStatus("正在打开" + collectionLabel + "：" + (string.IsNullOrWhiteSpace(album.Name) ? collectionLabel : album.Name) + (noPager ? "。" : "，第 " + targetPage + " 页。"));
            try
            {
                // Official audio directories use a catalog call that also reports HasNext. Other
                // collections fetch user works or album songs.
                var officialCatalogPage = MusicClient.IsOfficialAudioDirectory(album)
                    ? await _musicClient.GetOfficialAudioCatalogPageAsync(album, targetPage, requestCts.Token)
                    : null;
                // The page size is 9999 for radio without collection support, 0 for playlists, and
                // SearchPageSize otherwise.
                var found = officialCatalogPage?.Items ?? (directUser
                    ? await _musicClient.GetMusicUserSongsAsync(album, targetPage, requestCts.Token)
                    : await _musicClient.GetAlbumSongsAsync(album, targetPage, radio && !MusicClient.SupportsMusicRadioCollection(album) ? 9999 : playlist ? 0 : MusicClient.SearchPageSize, requestCts.Token));
                // Results are dropped if superseded or cancelled, if the selected source changed,
                // if the music tab is no longer shown, or if the form is closing.
                if (requestId != _musicSearchRequestId || requestCts.IsCancellationRequested || source != _selectedMusicSource || !ReferenceEquals(CurrentMainPage, _haotingTab) || _appClosing || IsDisposed || Disposing)
                {
                    return;
                }
                // An empty later page leaves the current list and back stack untouched.
                if (targetPage > 1 && found.Count == 0)
                {
                    Announce("这个" + collectionLabel + "已经没有更多内容。");
                    return;
                }
                var allowFocus = _focusRetention.CanApply(focusRequest, _haotingTab);
                if (preserveCurrentInBackStack)
                {
                    _musicPageBackStack.Add(previousState);
                    // The back stack is capped at 20 entries by removing the oldest, so a 21st
                    // push drops index 0.
                    while (_musicPageBackStack.Count > 20)
                    {
                        _musicPageBackStack.RemoveAt(0);
                    }
                }
                _personalPlaylistPageId = "";
                _personalPlaylistPageName = "";
                _musicResults = found.ToList();
                _selectedMusicIndex = 0;
                _lastHaotingIndex = 0;
                _lastMusicKeyword = string.IsNullOrWhiteSpace(album.Name) ? collectionLabel : album.Name;
                _musicSearchPage = targetPage;
                _lastMusicResultCount = _musicResults.Count;
                _currentMusicAlbum = album;
                _officialAudioCatalogHasNext = officialCatalogPage?.HasNext;
                // Opening a collection switches the search type to song and saves the music
                // settings.
                _selectedMusicSearchType = "song";
                SaveMusicSettings(false);
                RefreshMusicControls();
                RefreshMusicList(false, true);
                // Focus moves to the list only if focus retention allows it for the revision
                // captured before the load.
                if (allowFocus && _musicResults.Count > 0)
                {
                    FocusSearchCompletion(_focusRetention.Revision, _haotingTab, _musicList);
                }
                if (_musicResults.Count == 0)
                {
                    Announce("这个" + collectionLabel + "没有找到可播放内容。");
                }
            }
            catch (Exception ex)
            {
                // Failures are silent under the same conditions that drop a successful response.
                if (requestId != _musicSearchRequestId || requestCts.IsCancellationRequested || source != _selectedMusicSource || !ReferenceEquals(CurrentMainPage, _haotingTab) || _appClosing || IsDisposed || Disposing)
                {
                    return;
                }
                Announce("打开" + collectionLabel + "失败：" + ex.Message);
            }
            finally
            {
                if (ReferenceEquals(_musicSearchCts, requestCts))
                {
                    _musicSearchCts = null;
                }
            }
        }
        finally
        {
            requestCts.Dispose();
        }
    }

    private async Task ShowSelectedMusicLyricsAsync()
    {
        // Without a selected row nothing is shown.
        var item = SelectedMusicSong();
        if (item is null)
        {
            return;
        }
        await ShowMusicLyricsAsync(item);
    }
}
