/*
 * Handles several main-form tasks: favorites, search history, voice settings and a subtitle frame
 * capture. Video and music favorites open by saving the current play history and bumping request
 * counters. They rebuild the result or music page around the favorite, then resume from stored
 * play history. A local `Current()` check drops the result after each await if a newer request or
 * an account change has superseded it. Search-history browsing and its context menu share the
 * browse index, draft text and a guard flag, so programmatic text changes do not reset browsing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private static async Task CleanupLateSubtitleFrameAsync(string file)
    {
        // Retries up to five times, a second apart, because the player may write
        // the frame after the capture gave up; reparse points are left alone so a link is never
        // followed to delete its target, and every failure is swallowed since this is best-effort
        // cleanup.
        for (int attempt = 0; attempt < 5; attempt++) { await Task.Delay(1000).ConfigureAwait(false); try { if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) File.Delete(file); } catch { } }
    }
    /// <summary>
    /// Connects to the named pipe, whose name has its `\\.\pipe\` prefix stripped because the
    /// client stream wants the bare name. It sends one newline-terminated JSON command and reads
    /// reply lines until one carries the same request id. Lines without that id are skipped. The
    /// result is true only for an "error" value of "success" with the file present. It is false if
    /// the pipe ends first, and the linked 2.5-second deadline or the caller's token cancels the
    /// wait.
    /// </summary>
    internal static async Task<bool> CaptureSubtitleFrameAsync(string pipePath, string file, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(2500);
        using var pipe = new NamedPipeClientStream(".", pipePath.Replace(@"\\.\pipe\", ""), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false); var request = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { command = new[] { "screenshot-to-file", file, "video" }, request_id = 9173 }) + "\n");
        await pipe.WriteAsync(request, deadline.Token).ConfigureAwait(false); await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        while (await reader.ReadLineAsync(deadline.Token).ConfigureAwait(false) is { } line)
        {
            using var document = JsonDocument.Parse(line); var root = document.RootElement;
            if (root.TryGetProperty("request_id", out var id) && id.GetInt32() == 9173) return root.TryGetProperty("error", out var error) && error.GetString() == "success" && File.Exists(file);
        }
        return false;
    }
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions MusicHistoryContextJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each entry holds an id, a display label, a default key combination and a flag. Entries with
    /// `Keys.None` have no default binding.
    /// </summary>
    private static readonly ShortcutDefinition[] ShortcutDefinitions =
    [
        new("help", "软件帮助", Keys.F1, true),
        new("switch_audio", "切换声卡", Keys.F3, true),
        new("pause", "暂停或继续播放", Keys.Space, true),
        new("playback_progress", "查看当前播放进度", Keys.F4, true),
        new("seek_backward", "快退", Keys.Left, true),
        new("seek_forward", "快进", Keys.Right, true),
        new("volume_up", "音量加", Keys.Up, true),
        new("volume_down", "音量减", Keys.Down, true),
        new("next", "下一集或下一曲", Keys.Control | Keys.PageDown, true),
        new("previous", "上一集或上一曲", Keys.Control | Keys.PageUp, true),
        new("back", "返回上一级", Keys.Back, true),
        new("context_menu", "打开操作菜单", Keys.Apps, false),
        new("music_analysis", "AI分析", Keys.Control | Keys.I, true),
        new("haozhui_clock", "好追时钟立即报时", Keys.Control | Keys.Alt | Keys.T, true),
        new("novel_read_toggle", "小说朗读／暂停", Keys.None, true),
        new("clock_timer_start", "开始所选计时项目", Keys.None, true),
        new("clock_timer_stop", "停止计时并保留记录", Keys.None, true),
        new("clock_timer_report", "播报剩余时间", Keys.None, true)
    ];
    /// <summary>
    /// Serializes runtime preparation, so two callers never prepare the same runtime directory at
    /// once.
    /// </summary>
    private static readonly object SpeechRuntimeLock=new();
    /// <summary>
    /// Runs on a thread-pool thread via `Task.Run` from the voice settings flow.
    /// </summary>
    private static string PrepareZheYinSpeechRuntime()
    {
        lock (SpeechRuntimeLock) return SpeechRuntimePreparation.Prepare(Path.Combine(AppContext.BaseDirectory, "Speech"), ZheYinSpeechRuntimeDir());
    }
    private async Task ShowVoiceSettingsAsync(Form owner)
    {
        // The open flag blocks re-entry while the dialog or its preparation is pending.
        if (_subtitleVoiceSettingsOpen) return;
        _novelReader?.Deactivate();
        _subtitleVoiceSettingsOpen = true; ResetSubtitleReading(false);
        try
        {
            // Both speech engines are reset before the runtime is prepared, so none of them is
            // speaking while the settings dialog runs.
            await (_resetXiangqiSpeech?.Invoke() ?? Task.CompletedTask); CloseZheYinSpeech(); _zheYinSpeechUnavailable = false;
            var runtime = await Task.Run<string>(PrepareZheYinSpeechRuntime);
            // After the background await the form or owner may be gone, so the dialog is skipped.
            if (_appClosing || owner.IsDisposed) return;
            // The engine is closed again after the dialog and its unavailable flag cleared, so
            // later speech does not reuse the instance from before the settings changed.
            using var settings = new SpeechSettingsForm(runtime); settings.ShowDialog(owner); CloseZheYinSpeech(); _zheYinSpeechUnavailable = false;
        }
        catch (Exception ex) { LogDiagnostic("speech_settings_failed", "type=" + ex.GetType().Name); if (!_appClosing && !owner.IsDisposed) MessageBox.Show(owner, "语音设置暂时无法打开，请稍后重试。若持续失败，请提交诊断日志。", "语音设置"); }
        finally { _subtitleVoiceSettingsOpen = false; _subtitleFailed = false; }
    }
    /// <summary>
    /// Returns the favorite for the current selection only on the haozhui tab.
    /// </summary>
    private VideoFavorite? SelectedVideoFavorite()
    {
        if (!ReferenceEquals(CurrentMainPage, _haozhuiTab)) return null;
        if (_mode == PageMode.Results)
        {
            // From page 2 on the list has one extra entry before the results. For example, on page
            // 2 a selected index of 3 maps to `_results[2]`.
            int index = _list.SelectedIndex - (_videoSearchPage > 1 ? 1 : 0);
            return index >= 0 && index < _results.Count ? VideoFavorite.Create(_results[index].Title, _results[index].Url) : null;
        }
        return _mode is PageMode.Episodes or PageMode.Sources ? VideoFavorite.Create(_currentVideoTitle, _currentDetailUrl) : null;
    }
    private VideoFavorite? ActiveVideoFavorite()
    {
        // Live and replay history items cannot become favorites.
        if (_activeHistoryItem is null || _activeHistoryIsLive || _activeHistoryIsReplay) return null;
        return VideoFavorite.Create(_activeHistoryItem.VideoTitle, _activeHistoryItem.DetailUrl);
    }
    /// <summary>
    /// Rebuilds the result page as a one-item list holding the favorite, then either opens it or
    /// resumes its stored play history.
    /// </summary>
    private async Task OpenVideoFavoriteAsync(VideoFavorite item)
    {
        var favorite = VideoFavorite.Create(item.Title, item.DetailUrl); if (favorite is null) return; SaveCurrentPlayHistory();
        // Incrementing the favorite request and search ids invalidates any earlier favorite open
        // or running search still awaiting.
        var history = FavoriteResume.Video(favorite.DetailUrl, _dataStore.LoadPlayHistory()); var request = ++_favoriteResumeRequest; int account = Volatile.Read(ref _accountLoginGeneration);
        _videoSearchRequestId++; CancelResourceSearch(); _videoCatalogPath = ""; _hongguoResultViewportSaved = false;
        _favoriteVideoResult = new VideoResult(favorite.Title, favorite.DetailUrl);
        _results = [_favoriteVideoResult]; _selectedResultIndex = 0; _videoSearchPage = 1; _lastVideoSearchHasNext = false; _lastVideoSearchKeyword = ""; _mode = PageMode.Results;
        SelectMainPage(_haozhuiTab); RefreshVideoSearchResultList(false); _list.SelectedIndex = 0;
        // With no saved history the favorite is opened like a normal selection.
        if (history is null) { await ActivateSelectionAsync(); return; }
        var searchRequest = _videoSearchRequestId; VideoResult target = _favoriteVideoResult;
        bool Current() => IsCurrentAccountLoginGeneration(account) && request == _favoriteResumeRequest && searchRequest == _videoSearchRequestId;
        await PlayHistoryItemAsync(history, this, Current);
        // Playback may replace the result list, so the single favorite is put back.
        // `ReturnToVideoFavorites` recognizes the page only while `_results[0]` is this exact
        // object.
        if (Current()) RestoreFavoriteVideoResult(target);
    }
    private void RestoreFavoriteVideoResult(VideoResult target)
    {
        _favoriteVideoResult = target; _results = [target]; _selectedResultIndex = 0; _videoSearchPage = 1; _lastVideoSearchHasNext = false; _lastVideoSearchKeyword = ""; _videoCatalogPath = ""; _hongguoResultViewportSaved = false;
    }
    /// <summary>
    /// Builds a music page from local history alone, before any network call. A saved song is
    /// looked up in the stored context and falls back to one rebuilt from the history fields.
    /// </summary>
    private void PrepareMusicFavoritePage(MusicSong album, PlayHistoryItem? history)
    {
        var context = history == null ? null : ParseMusicHistoryContext(history.MusicContextJson);
        var saved = history == null ? null : context == null ? null : FavoriteResume.SavedSong(history!, context.Results);
        if (history != null && saved == null) saved = MusicHistoryFallbackSong(album.Source, MusicHistoryProgramId(history.DetailUrl), history.VideoTitle, history.PlayUrl);
        // The stored song list is reused only when the context's album matches and the saved song
        // is actually in it. Otherwise the page holds just the saved song, or is empty without
        // history.
        bool sameAlbum = context != null && FavoriteResume.Collection(album, context.Album) && saved != null && FavoriteResume.SongIndex(context.Results, saved) >= 0;
        var songs = sameAlbum ? context!.Results : (saved is null ? [] : (IReadOnlyList<MusicSong>)[saved]);
        int targetIndex = saved == null ? 0 : Math.Max(0, FavoriteResume.SongIndex(songs, saved));
        ApplyMusicPageState(new MusicPageState(songs, targetIndex, album.Source, "song", album.Name, sameAlbum ? Math.Max(1, context!.Page) : 1, songs.Count, album));
        _favoriteReturnAlbum = album; SelectMainPage(_haotingTab);
    }
    /// <summary>
    /// Shows the page from local history first, then syncs listen progress and reloads history,
    /// since the sync can change it. After the VIP check it fetches the album page and plays the
    /// song at its resume position.
    /// </summary>
    private async Task OpenMusicFavoriteAsync(MusicSong album)
    {
        if (IsDisposed || Disposing || _appClosing) return;
        SaveCurrentPlayHistory(); var entry = BeginPlaybackRequest(); var request = ++_favoriteResumeRequest; var search = ++_musicSearchRequestId; int playbackRequest = _musicPlaybackRequestId; int account = Volatile.Read(ref _accountLoginGeneration);
        bool Current() => request == _favoriteResumeRequest && search == _musicSearchRequestId && playbackRequest == _musicPlaybackRequestId && IsCurrentAccountLoginGeneration(account);
        _musicPageBackStack.Clear(); _musicHistoryReturnGeneration = -1;
        PrepareMusicFavoritePage(album, FavoriteResume.Music(album, _dataStore.LoadPlayHistory()));
        SetPassiveStatus("正在同步收藏播放进度。"); await SyncListenProgressAsync(); if (!Current()) return;
        var history = FavoriteResume.Music(album, _dataStore.LoadPlayHistory()); if (history is null) { await OpenMusicAlbumPageAsync(album, 1); return; }
        PrepareMusicFavoritePage(album, history); SetPassiveStatus("正在验证播放权限。"); if (!await EnsureVipForPlaybackOrDownloadAsync(this) || !Current()) return;
        var context = ParseMusicHistoryContext(history.MusicContextJson); bool sameAlbum = context is not null && FavoriteResume.Collection(album, context.Album); int targetPage = sameAlbum ? Math.Max(1, context!.Page) : 1;
        var song = MusicHistoryFallbackSong(album.Source, MusicHistoryProgramId(history.DetailUrl), history.VideoTitle, history.PlayUrl); if (context is not null && FavoriteResume.SavedSong(history, context.Results) is { } saved) song = saved;
        // A song with neither id nor mid cannot be played, so the album's first page is opened
        // instead.
        if (string.IsNullOrWhiteSpace(song.Id) && string.IsNullOrWhiteSpace(song.Mid)) { Announce("上次的歌曲信息不完整，请从收藏目录选择播放。"); await OpenMusicAlbumPageAsync(album, 1); return; }
        int savedIndex = context is null ? -1 : FavoriteResume.SongIndex(context.Results, song); search = ++_musicSearchRequestId; playbackRequest = _musicPlaybackRequestId; SetPassiveStatus("正在恢复收藏目录。");
        var songs = (IReadOnlyList<MusicSong>)Array.Empty<MusicSong>(); bool failed = false;
        // A limit of 0 is passed for playlists and 30 for albums. Any fetch error is recorded
        // instead of thrown.
        try { songs = await _musicClient.GetAlbumSongsAsync(album, targetPage, MusicClient.IsMusicPlaylistResult(album) ? 0 : 30); } catch { failed = true; }
        if (!Current() || !ReferenceEquals(CurrentMainPage, _haotingTab) || search != _musicSearchRequestId || playbackRequest != _musicPlaybackRequestId) return;
        int index = FavoriteResume.SongIndex(songs, song);
        // The fetch worked but the song is no longer in this album, so the list is shown for the
        // user to choose from without starting playback.
        if (!failed && index < 0 && sameAlbum)
        {
            ApplyMusicPageState(new MusicPageState(songs, 0, album.Source, "song", album.Name, targetPage, songs.Count, album));
            RefreshMusicList(focusList: true); Announce("最新目录中未找到上次的歌曲，请选择要播放的内容。"); return;
        }
        if (index < 0)
        {
            // On a failed fetch inside the same album, the saved list and index are used. In every
            // other miss the page falls back to just the song on page 1.
            if (failed && sameAlbum && savedIndex >= 0) { songs = context!.Results; index = savedIndex; Announce("目录暂时读取失败，使用已保存的播放记录继续。"); }
            else { songs = [song]; index = 0; targetPage = 1; }
        }
        // The album name is hidden only when the page is the single-song fallback outside the
        // album.
        string display = !sameAlbum && songs.Count == 1 && ReferenceEquals(songs[0], song) ? "" : album.Name;
        ApplyMusicPageState(new MusicPageState(songs, index, album.Source, "song", display, targetPage, songs.Count, album));
        // Auto-playing through the page is turned on only when there is more than one song.
        _favoriteReturnAlbum = album; _musicAutoPlayPage = songs.Count > 1; RefreshMusicList(focusList: true);
        await PlayMusicSongAsync(index, false, PlayHistoryHelper.ResumePositionMs(history.PositionMs, history.DurationMs));
    }
    /// <summary>
    /// Goes back from a favorite to the personal playlists only while the result list is still that
    /// one favorite.
    /// </summary>
    private bool ReturnToVideoFavorites()
    {
        if (_favoriteVideoResult is null || _results.Count != 1 || !ReferenceEquals(_results[0], _favoriteVideoResult)) return false;
        if (_mode is not PageMode.Results and not PageMode.Sources and not PageMode.Episodes) return false;
        // In episode mode with several sources, back is left to the normal handling.
        if (_mode == PageMode.Episodes && _sources.Count > 1) return false;
        // The playlist load runs without being awaited.
        _favoriteVideoResult = null; SelectMainPage(_mineTab); _ = ShowPersonalPlaylistsAsync(); return true;
    }
    private void InitializeVideoSearchHistory()
    {
        InitializeVideoSearchHistoryMenu();
        _videoSearchBox.KeyDown += (_, e) =>
        {
            // Up and Down without modifiers browse history and are swallowed so the caret does not
            // move.
            if (e.Modifiers == Keys.None && e.KeyCode is Keys.Up or Keys.Down)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BrowseVideoSearchHistory(e.KeyCode == Keys.Up ? -1 : 1);
            }
            else if (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                TryOpenVideoSearchHistoryMenu();
            }
        };
        _videoSearchBox.TextChanged += (_, _) =>
        {
            // Only typing by the user ends browsing. Text set from history is passed over through
            // the guard flag.
            if (!_settingVideoSearchHistoryText) ResetVideoSearchHistoryBrowse();
        };
    }
    private void InitializeVideoSearchHistoryMenu()
    {
        string historyOwner = "";
        int historyGeneration = -1;
        var deleteItem = new ToolStripMenuItem("删除本条");
        var clearItem = new ToolStripMenuItem("清空所有历史");
        _videoSearchHistoryMenu.Items.Add(deleteItem);
        _videoSearchHistoryMenu.Items.Add(clearItem);
        // Opening snapshots the account and its binding generation. The click handlers use this
        // snapshot, so a delete or clear hits the account that was shown even if the account
        // changes meanwhile.
        _videoSearchHistoryMenu.Opening += (_, _) =>
        {
            string owner = ClockAccount;
            var history = _dataStore.LoadSearchHistory();
            historyOwner = owner;
            historyGeneration = _dataStore.BindingGenerationFor(owner);
            string keyword = CurrentVideoSearchBoxKeyword();
            // Delete is enabled only when the box text matches a stored record.
            deleteItem.Enabled = FindVideoSearchHistoryRecord(history, keyword).Length > 0;
            clearItem.Enabled = history.Count > 0;
        };
        deleteItem.Click += async (_, _) =>
        {
            string owner = historyOwner;
            int generation = historyGeneration;
            var history = _dataStore.LoadSearchHistory(owner, generation);
            string record = FindVideoSearchHistoryRecord(history, CurrentVideoSearchBoxKeyword());
            if (record.Length == 0) return;
            SetVideoSearchBoxTextFromHistory("");
            await _dataStore.DeleteSearchHistoryAsync(record, owner, generation);
            // After the await, UI updates are skipped if the app is closing or another account is
            // now active.
            if (_appClosing || !SameAccount(ClockAccount, owner)) return;
            ResetVideoSearchHistoryBrowse();
            if (_mode == PageMode.Search) ResetSearchInput(false);
            Announce("当前搜索词已删除。");
            await SyncSearchHistoryAsync();
        };
        clearItem.Click += async (_, _) =>
        {
            string owner = historyOwner;
            int generation = historyGeneration;
            if (_dataStore.LoadSearchHistory(owner, generation).Count == 0) return;
            // The default button is Cancel, so pressing Enter does not clear history.
            DialogResult choice = MessageBox.Show(this, "确定清空当前账号的搜索历史吗？", "清空搜索历史", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (choice != DialogResult.OK) return;
            SetVideoSearchBoxTextFromHistory("");
            await _dataStore.RemoveSearchHistoryAsync("", owner, generation);
            if (_appClosing || !SameAccount(ClockAccount, owner)) return;
            ResetVideoSearchHistoryBrowse();
            if (_mode == PageMode.Search) ResetSearchInput(false);
            Announce("搜索历史已清空。");
            await SyncSearchHistoryAsync("");
        };
        _videoSearchBox.ContextMenuStrip = _videoSearchHistoryMenu;
    }
    private bool TryOpenVideoSearchHistoryMenu()
    {
        if (!_videoSearchBox.Visible) return false;
        _videoSearchBox.Focus();
        // The menu appears at the box's bottom-left corner.
        _videoSearchHistoryMenu.Show(_videoSearchBox, new Point(0, _videoSearchBox.Height));
        return true;
    }
    /// <summary>
    /// An index of -1 means the user is not browsing. The first press in either direction saves the
    /// typed draft and shows record 0. Up moves to higher indexes, capped at the last record. Down
    /// moves back, and going below 0 restores the draft. With 3 records, four Up presses give 0, 1,
    /// 2, 2, and three Down presses then give 1, 0 and the draft.
    /// </summary>
    private bool BrowseVideoSearchHistory(int direction)
    {
        var history = _dataStore.LoadSearchHistory();
        if (history.Count == 0) { Announce("暂无搜索历史。"); return false; }
        if (_videoSearchHistoryIndex < 0)
        {
            _videoSearchHistoryDraftText = _videoSearchBox.Text;
            _videoSearchHistoryIndex = 0;
        }
        else if (direction < 0) _videoSearchHistoryIndex = Math.Min(history.Count - 1, _videoSearchHistoryIndex + 1);
        else
        {
            _videoSearchHistoryIndex--;
            if (_videoSearchHistoryIndex < 0)
            {
                SetVideoSearchBoxTextFromHistory(_videoSearchHistoryDraftText);
                _videoSearchHistoryDraftText = "";
                return true;
            }
        }
        // The history can shrink between presses, so the index is clamped again.
        if (_videoSearchHistoryIndex >= history.Count) _videoSearchHistoryIndex = history.Count - 1;
        string text = history[_videoSearchHistoryIndex];
        SetVideoSearchBoxTextFromHistory(text);
        return true;
    }
    private void SetVideoSearchBoxTextFromHistory(string text)
    {
        // The flag stops the `TextChanged` handler from resetting browsing, and `finally` clears
        // it even if setting the text throws.
        _settingVideoSearchHistoryText = true;
        try
        {
            _videoSearchBox.Text = text;
            // Puts the caret at the end with no selection.
            _videoSearchBox.SelectionStart = _videoSearchBox.TextLength;
            _videoSearchBox.SelectionLength = 0;
        }
        finally
        {
            _settingVideoSearchHistoryText = false;
        }
    }
    private void ResetVideoSearchHistoryBrowse()
    {
        _videoSearchHistoryIndex = -1;
        _videoSearchHistoryDraftText = "";
    }
    private string CurrentVideoSearchBoxKeyword()
    {
        return _videoSearchBox.Text.Trim();
    }
    /// <summary>
    /// Returns the stored record exactly as written, so deletion uses its own spelling. Matching is
    /// trimmed and case-insensitive, null records count as empty, and a blank keyword always gives
    /// "".
    /// </summary>
    private static string FindVideoSearchHistoryRecord(IEnumerable<string> records, string keyword)
    {
        string clean = (keyword ?? "").Trim();
        if (clean.Length == 0) return "";
        return records.FirstOrDefault(item => clean.Equals((item ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
    }
}
