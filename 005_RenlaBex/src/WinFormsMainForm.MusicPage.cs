using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

/// <summary>
/// The 好听 page's selectors and buttons, its saved settings, the search box history menu, and
/// the checks that tell a late music result or playback step whether its page is still current.
/// </summary>
public sealed partial class WinFormsMainForm
{
    private int _musicSearchHistoryGeneration;
    private bool _musicSearchHistoryMenuLoadStarted;

    /// <summary>
    /// Brings every music control in line with the selected source, type, loop mode and playback:
    /// the combos, the discovery buttons, the playback status line and the quality button.
    /// </summary>
    private void RefreshMusicControls()
    {
        RefreshMusicComboControls();
        RefreshMusicDiscoveryButtons();
        var loopMode = "播放模式：" + MusicClient.MusicLoopModeLabel(_selectedMusicLoopMode);
        var playing = _currentPlaybackIsMusic && _currentMusicSong is not null;
        _musicNowPlaying.Text = playing ? "正在播放：" + MusicClient.MusicSongTitle(_currentMusicSong) + "，" + loopMode : loopMode;
        _musicPlaybackQuality.Visible = playing && !_currentPlaybackIsMusicMv;
        _musicPlaybackQuality.Enabled = !_musicQualityLoading;
        _musicPlaybackQuality.Text = _musicQualityLoading
            ? "音质：正在读取"
            : "音质：" + (string.IsNullOrWhiteSpace(_musicPlaybackQualityLabel) ? "默认（自动）" : _musicPlaybackQualityLabel);
        _musicPlaybackQuality.AccessibleName = _musicPlaybackQuality.Text;
        // Runs last: the local source hides the search controls and names its own quality.
        UpdateLocalMediaSources();
    }

    /// <summary>
    /// Refills the source combo in the stored source order and selects the current source, then the
    /// type combo. The combos' change handlers ignore what happens under _updatingMusicCombos.
    /// </summary>
    private void RefreshMusicComboControls()
    {
        var wasUpdating = _updatingMusicCombos;
        _updatingMusicCombos = true;
        try
        {
            var sources = OrderedMusicSources();
            // Items are rebuilt only when the order changed, so a screen reader keeps its place.
            if (_musicSourceCombo.Tag is not string[] shown || !shown.SequenceEqual(sources, StringComparer.Ordinal))
            {
                _musicSourceCombo.BeginUpdate();
                _musicSourceCombo.Items.Clear();
                foreach (var source in sources) _musicSourceCombo.Items.Add(MusicClient.MusicSourceLabel(source));
                _musicSourceCombo.EndUpdate();
                _musicSourceCombo.Tag = sources;
            }
            var index = Array.IndexOf(sources, _selectedMusicSource);
            if (_musicSourceCombo.SelectedIndex != index) _musicSourceCombo.SelectedIndex = index;
            RefreshMusicTypeCombo();
        }
        finally
        {
            _updatingMusicCombos = wasUpdating;
        }
    }

    /// <summary>
    /// Lists the search types the selected source offers (MusicClient.MusicSearchTypeValues, the
    /// order ChangeMusicSearchTypeFromCombo reads back) and selects the current type.
    /// </summary>
    private void RefreshMusicTypeCombo()
    {
        var wasUpdating = _updatingMusicCombos;
        _updatingMusicCombos = true;
        try
        {
            var values = MusicClient.MusicSearchTypeValues(_selectedMusicSource);
            var labels = values.Select(value => MusicClient.MusicSearchTypeLabel(_selectedMusicSource, value)).ToArray();
            if (_musicSearchTypeCombo.Tag is not string[] shown || !shown.SequenceEqual(labels, StringComparer.Ordinal))
            {
                _musicSearchTypeCombo.BeginUpdate();
                _musicSearchTypeCombo.Items.Clear();
                foreach (var label in labels) _musicSearchTypeCombo.Items.Add(label);
                _musicSearchTypeCombo.EndUpdate();
                _musicSearchTypeCombo.Tag = labels;
            }
            var index = Array.IndexOf(values, _selectedMusicSearchType);
            if (_musicSearchTypeCombo.SelectedIndex != index) _musicSearchTypeCombo.SelectedIndex = index;
        }
        finally
        {
            _updatingMusicCombos = wasUpdating;
        }
    }

    /// <summary>
    /// Shows only the discovery buttons the selected source can serve. The account button belongs
    /// to 声音巴士 alone and carries the signed-in nickname.
    /// </summary>
    private void RefreshMusicDiscoveryButtons()
    {
        var source = _selectedMusicSource;
        var vbus = source == MusicClient.SourceVbus;
        var session = _vbusAccountSession;
        var vbusLoggedIn = session is not null && !string.IsNullOrWhiteSpace(session.Token);
        var accountDisplayName = vbusLoggedIn ? VBusClient.AccountDisplayName(session) : "";
        var playlists = MusicClient.MusicPlatformPlaylistEntries(source).Count > 0;
        var mv = MusicClient.SupportsMusicMvSearchSource(source);
        var categories = MusicClient.MusicPlatformCategoryLabels(source).Length > 0;
        var ranks = MusicClient.MusicPlatformRankEntries(source).Count > 0;
        var albumDownload = MusicClient.DownloadCollectionFor(_currentMusicAlbum) is not null;
        _musicPlaylistButton.Visible = playlists;
        _musicMvButton.Visible = mv;
        _musicCategoryButton.Visible = categories;
        _musicRankButton.Visible = ranks;
        _musicRankButton.Text = _musicRankButton.AccessibleName = vbus ? "节目推荐" : "排行榜";
        _musicAccountButton.Visible = vbus;
        _musicAccountButton.Text = vbusLoggedIn && accountDisplayName.Length > 0 ? accountDisplayName : "账号";
        _musicAccountButton.AccessibleName = _musicAccountButton.Text;
        _musicAccountButton.AccessibleDescription = vbusLoggedIn ? "点击进入我的页面" : "点击登录声音巴士账号";
        _musicDownloadAlbumButton.Visible = albumDownload;
        _musicDiscoveryPanel.Visible = source != "local" && (playlists || mv || categories || ranks || vbus || albumDownload);
    }

    /// <summary>
    /// Writes the source, type, loop mode and automatic analysis choice into the settings and
    /// saves them. rebuildUi also refreshes the controls for the new choice.
    /// </summary>
    private void SaveMusicSettings(bool rebuildUi)
    {
        _settings = _settings with
        {
            MusicSource = _selectedMusicSource,
            MusicSearchType = _selectedMusicSearchType,
            MusicLoopMode = _selectedMusicLoopMode,
            MusicAutoAnalysisEnabled = _musicAutoAnalysisEnabled
        };
        _dataStore.SaveSettings(_settings);
        if (rebuildUi) RefreshMusicControls();
    }

    /// <summary>
    /// The sources in the account's chosen order (the source order store, else the order kept in
    /// the settings), followed by any source the order does not name.
    /// </summary>
    private string[] OrderedMusicSources() =>
        SourceOrder.Merge(MusicClient.SourceValues, _sourceOrderStore?.List("music") ?? _settings.MusicSourceOrder);

    private async Task SearchMusicFromInlineBoxAsync()
    {
        var keyword = CurrentMusicSearchBoxKeyword();
        ResetMusicSearchHistoryBrowse();
        await SearchMusicPageAsync(keyword, 1, false, false, true);
    }

    /// <summary>
    /// Music search needs no sign-in, so a search submitted from the dialog runs as long as the
    /// window is still open.
    /// </summary>
    private bool CanCompleteSearchLogin() => !_appClosing && !IsDisposed && !Disposing;

    /// <summary>
    /// Starts a new music page request and returns its id, which later work compares with
    /// _musicSearchRequestId. clear also drops the old results, paging and back history.
    /// </summary>
    private int RequestPage(bool clear)
    {
        if (!clear) return NextMusicSearchRequest();
        ResetMusicPageAfterSelectorChange();
        return _musicSearchRequestId;
    }

    /// <summary>
    /// Opens the source's hot list (for 声音巴士 its hot programs) unless a newer request came first.
    /// A source without one shows its empty page.
    /// </summary>
    private async Task LoadHotMusicSongsAsync(int generation, bool focusList)
    {
        if (generation != _musicSearchRequestId || _appClosing || IsDisposed) return;
        var hot = MusicClient.MusicPlatformRankEntries(_selectedMusicSource)
            .FirstOrDefault(entry => VBusClient.ProgramListTypeFromEntry(entry.Id) == VBusClient.ProgramListHot);
        if (hot is null)
        {
            RefreshMusicList(focusList);
            return;
        }
        await OpenMusicAlbumPageAsync(hot, 1, false);
    }

    /// <summary>
    /// True while the result page a flow started from is still on screen: same sign-in, same
    /// request, same collection and same source.
    /// </summary>
    private bool IsMusicResultPageCurrent(int accountGeneration, int requestId, MusicSong? album, string source) =>
        !_appClosing && !IsDisposed && !Disposing
        && accountGeneration == Volatile.Read(ref _accountLoginGeneration)
        && requestId == _musicSearchRequestId
        && ReferenceEquals(album, _currentMusicAlbum)
        && string.Equals(source, _selectedMusicSource, StringComparison.Ordinal);

    private bool IsCurrentMusicContentExecution(int requestId, string source, MusicSong? collection, int accountGeneration) =>
        IsMusicResultPageCurrent(accountGeneration, requestId, collection, source);

    /// <summary>
    /// True while the music playback a page load started for is still the one playing.
    /// </summary>
    private bool PlaybackStillVisitingMusic(int request, CancellationToken token) =>
        !token.IsCancellationRequested && request == _musicPlaybackRequestId && _currentPlaybackIsMusic
        && !_appClosing && !IsDisposed && !Disposing;

    /// <summary>
    /// One tick of the music playback watch: reads the position the player itself reports (mpv,
    /// VLC or the native player, never the wall-clock estimate) and records it, which also applies
    /// the remembered opening and ending skip. Called off the UI thread; the work runs on it.
    /// </summary>
    private void MeasureMusicPlaybackNetworkHealth()
    {
        RunOnUi(async () =>
        {
            if (!_currentPlaybackIsMusic || _paused) return;
            var request = _musicPlaybackRequestId;
            long position;
            if (_playerBackend == "mpv")
            {
                var ipc = _mpvIpcPath;
                var timePos = await QueryMpvNumberPropertyAsync(ipc, "time-pos", CancellationToken.None);
                if (timePos is null || request != _musicPlaybackRequestId || ipc != _mpvIpcPath) return;
                position = (long)Math.Max(0d, timePos.Value * 1000d);
            }
            else if (_playerBackend == "vlc" && _vlcProgress?.Latest.Position is { } seconds)
                position = (long)(seconds * 1000);
            else if (_playerBackend == "native" && !string.IsNullOrWhiteSpace(_nativeMediaAlias))
                position = MciStatusInt(_nativeMediaAlias, "position");
            else
                return;
            RecordMeasuredMusicProgress(position, CurrentPlaybackDurationMs());
        });
    }

    /// <summary>
    /// The next-page answer the search gave for a page loaded during one page advance (recorded in
    /// boundaries by the advance's loader), or null when that page's answer is unknown.
    /// </summary>
    private static bool? RecordedSearchMayHaveNextPage(Dictionary<int, bool?> boundaries, MusicPageState page, int loadedPage) =>
        page.Album is null && boundaries.TryGetValue(loadedPage, out var hasNext) ? hasNext : null;

    /// <summary>
    /// A song ended: the loop mode picks the next song of the queue, else a neighbouring page,
    /// else the queue is finished. The next song starts after a short pause (MusicAutoNextScheduler
    /// checks that no other playback started and decides again if the loop mode changed).
    /// </summary>
    private void HandleMusicPlaybackFinished()
    {
        var nextIndex = MusicTargetIndexForLoopMode(1, true);
        if (nextIndex < 0)
        {
            if (!TryAdvanceMusicPage(1, true)) FinishMusicQueue();
            return;
        }
        _autoNextPending = true;
        _ = new MusicAutoNextScheduler
        {
            form = this,
            nextIndex = nextIndex,
            playbackRequestId = _musicPlaybackRequestId,
            loopMode = _selectedMusicLoopMode
        }.ScheduleAsync();
    }

    /// <summary>
    /// On a personal playlist page: reorderMode saves a custom song order; otherwise the ticked
    /// songs are moved out of the playlist, one "remove" each. The page then shows the playlist as
    /// the server returns it. Downloaded files stay.
    /// </summary>
    private async Task EditPersonalPlaylistSongsAsync(bool reorderMode)
    {
        if (_personalPlaylistRemoving || !IsPersonalPlaylistPage() || _personalPlaylistRequest is not { } request
            || _personalPlaylistContent is not { } content) return;
        var current = _personalPlaylistCurrent;
        var requestId = _musicSearchRequestId;
        var items = content.Keys.Select((key, index) => new PlaylistOrderForm.Item(key, MusicClient.MusicSongTitle(content.Songs[index]))).ToArray();
        string[] keys;
        if (reorderMode)
        {
            using var page = new PlaylistOrderForm("歌曲自定义排序", items, current);
            ApplyTheme(page);
            if (page.ShowDialog(this) != DialogResult.OK) return;
            keys = page.Order;
        }
        else
        {
            using var dialog = new CommandKeyForm { Text = "批量移出歌单", Width = 560, Height = 480, StartPosition = FormStartPosition.CenterParent };
            var list = new AccessibleCheckList { Dock = DockStyle.Fill, AccessibleName = "选择要移出本歌单的歌曲" };
            foreach (var item in items) list.Items.Add(item.Label);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            var remove = new Button { Text = "移出选中", AutoSize = true, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(remove);
            buttons.Controls.Add(cancel);
            dialog.Controls.Add(list);
            dialog.Controls.Add(buttons);
            dialog.CancelButton = cancel;
            ApplyTheme(dialog);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            keys = list.CheckedIndices.Select(index => items[index].Key).ToArray();
            if (keys.Length == 0) return;
        }
        // The dialog awaited the user; a page, request or content change meanwhile makes the keys
        // stale.
        if (!current() || requestId != _musicSearchRequestId || !ReferenceEquals(content, _personalPlaylistContent)) return;
        _personalPlaylistRemoving = true;
        try
        {
            var data = default(JsonElement);
            if (reorderMode)
                data = await request("POST", content.Id, new { action = "reorder", keys, revision = content.Revision }, CancellationToken.None);
            else
                foreach (var key in keys)
                {
                    data = await request("POST", content.Id, new { action = "remove", key }, CancellationToken.None);
                    if (!current()) return;
                }
            if (!current()) return;
            var playlist = data.GetProperty("playlist");
            var songs = new List<MusicSong>();
            var songKeys = new List<string>();
            foreach (var item in playlist.GetProperty("songs").EnumerateArray())
            {
                songs.Add(PersonalPlaylists.ReadSong(item.GetProperty("song")));
                songKeys.Add(item.GetProperty("key").GetString()!);
            }
            PersonalPlaylistChanged(content.Id, songs);
            if (requestId == _musicSearchRequestId && _personalPlaylistPageId == content.Id)
                OpenPersonalPlaylistSongs(new PersonalPlaylistContent(content.Id, playlist.GetProperty("name").GetString()!, songs, songKeys,
                    data.TryGetProperty("revision", out var revision) ? revision.GetInt64() : 0));
            Announce(reorderMode ? "歌曲排序已保存。" : "已移出 " + keys.Length + " 首。");
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (current()) Announce((reorderMode ? "排序失败，请刷新后重试：" : "移出失败，请刷新后重试：") + error.Message); }
        finally { _personalPlaylistRemoving = false; }
    }

    /// <summary>
    /// History is kept per signed-in account (LocalDataStore.SearchRecords) as one list for all
    /// music sources, so the key names the account; the source does not change it.
    /// </summary>
    private string MusicSearchHistoryOwnerKey(string source) => _userSession?.Username.Trim() ?? "guest";

    /// <summary>
    /// Enables the search box menu's items from a history state, unless the history, the account
    /// or the typed text changed since the state was read.
    /// </summary>
    private void ApplyMusicSearchHistoryState(LocalDataStore.MusicSearchHistoryMenuState state, string text, int generation,
        ToolStripMenuItem deleteItem, ToolStripMenuItem clearItem)
    {
        if (generation != _musicSearchHistoryGeneration || state.Generation != generation
            || state.Owner != MusicSearchHistoryOwnerKey(_selectedMusicSource)
            || !string.Equals(text, CurrentMusicSearchBoxKeyword(), StringComparison.Ordinal)) return;
        deleteItem.Enabled = state.CanDelete;
        clearItem.Enabled = state.CanClear;
    }

    /// <summary>
    /// Reads the history again off the UI thread and applies it to the open menu.
    /// </summary>
    private async Task RefreshMusicSearchHistoryMenuStateAsync(string owner, string text, int generation,
        ToolStripMenuItem deleteItem, ToolStripMenuItem clearItem)
    {
        var state = await Task.Run(() => _dataStore.MusicSearchHistoryState(owner, text, generation));
        if (_appClosing || IsDisposed) return;
        ApplyMusicSearchHistoryState(state, text, generation, deleteItem, clearItem);
    }

    /// <summary>
    /// Deletes the history record that matches the search box text.
    /// </summary>
    private async Task DeleteCurrentMusicSearchHistoryAsync()
    {
        var owner = MusicSearchHistoryOwnerKey(_selectedMusicSource);
        var generation = _musicSearchHistoryGeneration;
        var record = FindMusicSearchHistoryRecord(_dataStore.SearchRecords(owner).List("music"), CurrentMusicSearchBoxKeyword());
        if (record.Length == 0) return;
        var deleted = await Task.Run(() => _dataStore.DeleteMusicSearchHistory(record));
        // Nothing on screen changes when the account or the history moved on meanwhile.
        if (!deleted || _appClosing || IsDisposed || generation != _musicSearchHistoryGeneration
            || owner != MusicSearchHistoryOwnerKey(_selectedMusicSource)) return;
        _musicSearchHistoryGeneration++;
        SetMusicSearchBoxTextFromHistory("");
        ResetMusicSearchHistoryBrowse();
        Announce("当前搜索词已删除。");
    }

    /// <summary>
    /// Clears the account's music search history after a confirmation. The history is one list for
    /// all music sources, so allMusicSources either way clears that list.
    /// </summary>
    private async Task ClearMusicSearchHistoriesAsync(bool allMusicSources)
    {
        var owner = MusicSearchHistoryOwnerKey(_selectedMusicSource);
        var records = _dataStore.SearchRecords(owner).List("music");
        if (records.Count == 0) return;
        // Cancel is the default button so a stray Enter does not clear history.
        if (MessageBox.Show(this, "确定清空当前账号的好听搜索历史吗？", "清空搜索历史", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        var cleared = await Task.Run(() => _dataStore.DeleteMusicSearchHistory(records));
        if (!cleared || _appClosing || IsDisposed || owner != MusicSearchHistoryOwnerKey(_selectedMusicSource)) return;
        _musicSearchHistoryGeneration++;
        SetMusicSearchBoxTextFromHistory("");
        ResetMusicSearchHistoryBrowse();
        _refreshSearchHistoryView?.Invoke();
        Announce("搜索历史已清空。");
    }

    /// <summary>
    /// The search dialog's "clear": empties the music search history after a confirmation and
    /// redraws the dialog's list.
    /// </summary>
    private void ClearMusicSearchHistory()
    {
        if (_dataStore.LoadMusicSearchHistory().Count == 0)
        {
            Announce("暂无搜索记录。");
            return;
        }
        if (MessageBox.Show(this, "确定清空搜索记录吗？", "清空搜索记录", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        _dataStore.ClearMusicSearchHistory();
        _musicSearchHistoryGeneration++;
        _refreshSearchHistoryView?.Invoke();
        Announce("搜索记录已清空。");
    }

    /// <summary>
    /// Ctrl+Delete in the search dialog's history list: clears the whole music search history, as
    /// the dialog's clear button does.
    /// </summary>
    private bool CleanSearchHistoryShortcut(Control history)
    {
        if (RequireCurrentMusicSearchHistoryOwner(history)) ClearMusicSearchHistory();
        return true;
    }

    /// <summary>
    /// The store files history under the account its saved session names. A history dialog kept
    /// open across a sign-in change would delete another account's records, so it is closed
    /// instead and false returned.
    /// </summary>
    private bool RequireCurrentMusicSearchHistoryOwner(Control control)
    {
        var stored = _dataStore.LoadSession()?.Username.Trim() ?? "guest";
        if (string.Equals(stored, MusicSearchHistoryOwnerKey(_selectedMusicSource), StringComparison.Ordinal)) return true;
        Announce("账号已变化，请重新打开搜索记录。");
        control.FindForm()?.Close();
        return false;
    }
}
