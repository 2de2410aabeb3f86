/*
 * Builds the search-side pages of the main form: a music search dialog with a stored keyword
 * history, pickers for source, search type, loop mode and category, preset playlist and rank
 * pages, and paged video search. The music pickers and combo handlers change the selected source
 * or type, clear the page through ResetMusicPageAfterSelectorChange, save settings and redraw the
 * list. Searches and preset pages call NextMusicSearchRequest or NextVideoSearchRequest first. A
 * result that comes back after an await is shown only if its request id is still current, so a
 * slower old request cannot overwrite a newer page. Video results share one list with optional
 * "上一页" and "下一页" rows, and the index helpers below depend on that row layout.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using IOPath = System.IO.Path;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Shows a modal keyword dialog with the stored search history and runs the music search only
    /// after the dialog has closed. The search runs only if a non-blank keyword was submitted and
    /// CanCompleteSearchLogin allows it, and it always starts at page 1. Closing the dialog any
    /// other way returns without searching.
    /// </summary>
    private async Task ShowMusicSearchDialogAsync()
    {
        // Returns at once while the app is closing or the form is being disposed, so no dialog
        // opens on a dead owner.
        if (_appClosing || IsDisposed || Disposing)
        {
            return;
        }
        TextBox input;
        using var dialog = new CommandKeyForm
        {
            Text = "好听搜索",
            Width = 560,
            Height = 450,
            StartPosition = FormStartPosition.CenterParent,
            KeyPreview = true
        };
        // Pre-fills the box with the last keyword, and the Shown handler selects all of it, so
        // typing replaces it and Enter repeats it.
        input = new TextBox
        {
            Left = 12,
            Top = 12,
            Width = 418,
            TabIndex = 0,
            AccessibleName = "输入关键词",
            Text = _lastMusicKeyword,
            ImeMode = ImeMode.OnHalf
        };
        var searchButton = new Button { Left = 438, Top = 10, Width = 80, Height = 30, TabIndex = 1, Text = "搜索", AccessibleName = "搜索" };
        var clearButton = new Button { Left = 386, Top = 48, Width = 130, Text = "清空搜索记录", AccessibleName = "清空搜索记录" };
        var history = new PresentationListBox { AccessibleName = "搜索记录" };
        var historyMenu = new DialogContextMenu();
        var deleteHistoryItem = new ToolStripMenuItem("删除本条");
        var batchDeleteHistoryItem = new ToolStripMenuItem("批量删除");
        var clearHistoryItem = new ToolStripMenuItem("清空全部");
        historyMenu.Items.Add(deleteHistoryItem);
        historyMenu.Items.Add(batchDeleteHistoryItem);
        historyMenu.Items.Add(clearHistoryItem);
        history.ContextMenuStrip = historyMenu;
        var historyOwner = _userSession?.Username ?? "guest";
        var historyGeneration = Volatile.Read(ref _accountLoginGeneration);
        var historyClosed = false;
        // RefreshRecords is handed to other code through _refreshSearchHistoryView and can run
        // after this dialog is gone; this flag lets it detect that and do nothing.
        dialog.FormClosed += (_, _) => historyClosed = true;
        // Row i of the history list shows records[i]. Every delete path indexes this list with
        // SelectedIndex, so it must be reloaded together with the rows.
        var records = new List<string>();
        string? submittedSearch = null;
        // Reloads history from the data store and rewrites the list rows, which keeps records and
        // the visible rows in step after each change.
        void RefreshRecords()
        {
            if (historyClosed || dialog.IsDisposed || dialog.Disposing) return;
            records = _dataStore.LoadMusicSearchHistory();
            DesktopListRefresh.UpdateRows(history, records);
        }
        // Reads only the text box, so a double-click or Enter on a history row searches with
        // whatever the box holds at that moment.
        void Submit()
        {
            var keyword = input.Text.Trim();
            // A blank keyword sets DialogResult to None, so the dialog stays open; it announces
            // the current search or asks for a keyword and puts focus back in the box.
            if (keyword.Length == 0)
            {
                dialog.DialogResult = DialogResult.None;
                Announce(!string.IsNullOrWhiteSpace(_lastMusicKeyword) ? $"当前搜索：{_lastMusicKeyword}" : "请输入搜索关键词");
                input.Focus();
                return;
            }
            // Stores the keyword for the code after ShowDialog and closes the dialog, so the
            // search runs outside the modal loop.
            submittedSearch = keyword;
            dialog.Close();
        }
        searchButton.Click += (_, _) => Submit();
        // Up moves focus into the history list. Enter submits, and the key press is suppressed so
        // the form does not treat it a second time.
        input.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Up)
            {
                history.Focus();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                Submit();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };
        history.DoubleClick += (_, _) => Submit();
        // In the history list, Enter submits, the Apps key or Shift+F10 opens the row menu, and
        // Delete removes the selected record. Each of these is suppressed once handled.
        history.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Submit();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if ((e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift) && history.SelectedIndex >= 0)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ShowItemContextMenu(historyMenu, history, true, null);
            }
            else if (e.KeyCode == Keys.Delete && history.SelectedIndex >= 0)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Deletes only if the current session still owns the history and the store reports
                // success; otherwise the list is left as it is.
                if (!RequireCurrentMusicSearchHistoryOwner(history) ||
                    !_dataStore.DeleteMusicSearchHistory(records[history.SelectedIndex])) return;
                RefreshRecords();
            }
        };
        // The same Delete action is also handled at the form's command-key level while the list
        // has focus. It returns true even when the delete is refused, so the key is consumed.
        // Ctrl+Delete is passed to CleanSearchHistoryShortcut.
        dialog.SetCommandKeyHandler(keys =>
        {
            if (keys == Keys.Delete && history.Focused && history.SelectedIndex >= 0)
            {
                if (!RequireCurrentMusicSearchHistoryOwner(history) ||
                    !_dataStore.DeleteMusicSearchHistory(records[history.SelectedIndex])) return true;
                RefreshRecords();
                return true;
            }
            return keys == (Keys.Control | Keys.Delete) && history.Focused && CleanSearchHistoryShortcut(history);
        });
        deleteHistoryItem.Click += (_, _) =>
        {
            // The menu can be opened when no row is in range, so the index is checked against
            // records before it is used.
            if (!RequireCurrentMusicSearchHistoryOwner(history) ||
                history.SelectedIndex < 0 || history.SelectedIndex >= records.Count ||
                !_dataStore.DeleteMusicSearchHistory(records[history.SelectedIndex])) return;
            RefreshRecords();
        };
        batchDeleteHistoryItem.Click += (_, _) => ShowMusicSearchBatchDeleteDialog(dialog);
        clearHistoryItem.Click += (_, _) => ClearMusicSearchHistory();
        clearButton.Click += (_, _) => ClearMusicSearchHistory();
        dialog.Font = Font;
        MainPageStyle.SearchDialog(dialog, input, searchButton, clearButton, history);
        ApplyTheme(dialog);
        // Lets the batch-delete dialog and other code redraw this list after they change the
        // stored history.
        _refreshSearchHistoryView = RefreshRecords;
        // The sync is started without being awaited. The local records load on the next line, so
        // the list shows at once and the dialog does not wait for the sync.
        SyncSearchHistoryAsync();
        RefreshRecords();
        dialog.Shown += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
            Announce("请输入好听搜索关键词，上下方向键选择记录，回车搜索。");
        };
        dialog.ShowDialog(this);
        if (submittedSearch != null && CanCompleteSearchLogin())
        {
            await SearchMusicPageAsync(submittedSearch, 1, false, false, true);
        }
    }

    /// <summary>
    /// Shows a checklist of every stored search keyword for deleting several at once. It returns
    /// right away if either form is closing or if there are no records.
    /// </summary>
    private void ShowMusicSearchBatchDeleteDialog(Form owner)
    {
        if (_appClosing || IsDisposed || Disposing || owner.IsDisposed || owner.Disposing) return;
        var historyOwner = _userSession?.Username ?? "guest";
        var historyGeneration = Volatile.Read(ref _accountLoginGeneration);
        // Takes its own copy of the history when it opens, so the checklist does not follow
        // changes made after that.
        var records = _dataStore.LoadMusicSearchHistory();
        if (records.Count == 0)
        {
            Announce("暂无搜索记录。");
            return;
        }
        using var dialog = new ThemedForm { Text = "批量删除搜索记录", Width = 480, Height = 420, StartPosition = FormStartPosition.CenterParent };
        var historyClosed = false;
        dialog.FormClosed += (_, _) => historyClosed = true;
        var list = new AccessibleCheckList { Dock = DockStyle.Fill, AccessibleName = "搜索记录" };
        foreach (var record in records) list.Items.Add(record, false);
        // The right-to-left flow puts the first button added, Cancel, at the far right, then
        // Delete, then Select All.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "取消", Width = 80 };
        var delete = new Button { Text = "删除选中", Width = 100 };
        var all = new Button { Text = "全选", Width = 80 };
        cancel.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel;
        all.Click += (_, _) => { for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true); };
        delete.Click += (_, _) =>
        {
            // Turns the checked rows back into their keyword strings, and does nothing if none are
            // checked.
            var targets = list.CheckedItems.OfType<object>().Select(x => x.ToString()).OfType<string>().ToList();
            if (targets.Count == 0) return;
            if (MessageBox.Show($"确认删除已勾选的 {targets.Count} 条搜索记录？", "批量删除", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // After an owner check and a confirmed delete, invokes the shared refresh so the
            // search dialog below also drops the removed rows, then closes with OK.
            if (!RequireCurrentMusicSearchHistoryOwner(list) || !_dataStore.DeleteMusicSearchHistory(targets)) return;
            _refreshSearchHistoryView?.Invoke();
            if (!dialog.IsDisposed) dialog.DialogResult = DialogResult.OK;
        };
        buttons.Controls.Add(cancel); buttons.Controls.Add(delete); buttons.Controls.Add(all);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        ApplyTheme(dialog);
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Lists music sources in the order OrderedMusicSources gives and selects the row of the
    /// current source. If no source matches, no row is selected.
    /// </summary>
    private void ShowMusicSourceSelectionDialog()
    {
        using var dialog = new ThemedForm { Text = "选择来源", Width = 420, Height = 420, StartPosition = FormStartPosition.CenterParent };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "好听来源" };
        var values = OrderedMusicSources();
        for (var i = 0; i < values.Length; i++)
        {
            list.Items.Add(MusicClient.MusicSourceLabel(values[i]));
            if (values[i] == _selectedMusicSource) list.SelectedIndex = i;
        }
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { dialog.DialogResult = DialogResult.OK; e.Handled = e.SuppressKeyPress = true; }
        };
        dialog.Controls.Add(list);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => list.Focus();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lists the search types of the current source. If the saved type is not among them, FindIndex
    /// gives -1 and Math.Max falls back to row 0.
    /// </summary>
    private void ShowMusicSearchTypeSelectionDialog()
    {
        using var dialog = new ThemedForm { Text = "选择搜索类型", Width = 360, Height = 260, StartPosition = FormStartPosition.CenterParent };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "好听搜索类型" };
        var values = MusicClient.MusicSearchTypeValues(_selectedMusicSource);
        foreach (var item in values) list.Items.Add(MusicClient.MusicSearchTypeLabel(_selectedMusicSource, item));
        var selectedIndex = Array.FindIndex(values, x => x == _selectedMusicSearchType);
        list.SelectedIndex = Math.Max(0, selectedIndex);
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { dialog.DialogResult = DialogResult.OK; e.Handled = e.SuppressKeyPress = true; }
        };
        dialog.Controls.Add(list);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => list.Focus();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lists the loop modes with the current one selected. Besides Enter and double-click, Space
    /// also sets DialogResult to OK, through the form's command-key handler.
    /// </summary>
    private void ShowMusicLoopModeSelectionDialog()
    {
        using var dialog = new CommandKeyForm
        {
            Text = "播放模式",
            Width = 320,
            Height = 240,
            StartPosition = FormStartPosition.CenterParent
        };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "好听播放模式" };
        var values = MusicClient.MusicLoopModeValues;
        foreach (var value in values) list.Items.Add(MusicClient.MusicLoopModeLabel(value));
        var selectedIndex = Array.FindIndex(values, x => x == _selectedMusicLoopMode);
        list.SelectedIndex = Math.Max(0, selectedIndex);
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { dialog.DialogResult = DialogResult.OK; e.Handled = e.SuppressKeyPress = true; }
        };
        dialog.SetCommandKeyHandler(keys =>
        {
            if (keys != Keys.Space) return false;
            dialog.DialogResult = DialogResult.OK;
            return true;
        });
        dialog.Controls.Add(list);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => list.Focus();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Switches the search type when the current source supports it; otherwise it announces the
    /// source's own unsupported message and changes nothing. On success it resets the page, saves,
    /// opens the music tab and focuses the search box.
    /// </summary>
    private void StartMusicTypedSearch(string searchType)
    {
        if (!MusicClient.IsSupportedMusicSearchType(_selectedMusicSource, searchType))
        {
            Announce(MusicClient.MusicSearchUnsupportedMessage(_selectedMusicSource, searchType));
            return;
        }
        _selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, searchType);
        ResetMusicPageAfterSelectorChange();
        SaveMusicSettings(true);
        RefreshMusicList(false);
        SelectMainPage(_haotingTab);
        _musicSearchBox.Focus();
    }

    /// <summary>
    /// Stores the playlist button in _musicRootReturnControl, then shows the source's platform
    /// playlists as a preset results page.
    /// </summary>
    private void ShowMusicPlatformPlaylists()
    {
        _musicRootReturnControl = _musicPlaylistButton;
        ShowMusicPresetPlaylistResults(
            "平台歌单",
            MusicClient.MusicPlatformPlaylistEntries(_selectedMusicSource),
            "当前来源暂无可用的平台歌单。");
    }

    /// <summary>
    /// Same as the playlist page but for rank entries. The "vbus" source uses a program
    /// recommendation title and empty message in place of the rank wording.
    /// </summary>
    private void ShowMusicPlatformRanks()
    {
        _musicRootReturnControl = _musicRankButton;
        var isVbus = _selectedMusicSource == "vbus";
        ShowMusicPresetPlaylistResults(
            isVbus ? "节目推荐" : "排行榜",
            MusicClient.MusicPlatformRankEntries(_selectedMusicSource),
            isVbus ? "当前暂无可用的节目推荐。" : "当前来源暂无可用的排行榜。");
    }

    /// <summary>
    /// Chooses how categories open for the current source, checking in order: official audio
    /// catalog folder, lanren folder, the first "推荐" entry for tuu (nothing if there is none), a
    /// network fetch for fanqie, and otherwise a label dialog.
    /// </summary>
    private async Task ShowMusicCategoryRecommendationsAsync()
    {
        _musicRootReturnControl = _musicCategoryButton;
        if (MusicClient.SupportsOfficialAudioCatalog(_selectedMusicSource))
        {
            await OpenMusicAlbumPageAsync(MusicClient.OfficialAudioFolder(_selectedMusicSource, "oc_categories", "官方分类"), 1);
            return;
        }
        if (_selectedMusicSource == "lanren")
        {
            await OpenMusicAlbumPageAsync(MusicClient.LanrenFolder("lr_categories", "懒人听书分类"), 1);
            return;
        }
        if (_selectedMusicSource == "tuu")
        {
            var rootEntries = MusicClient.MusicPlatformCategoryEntries(_selectedMusicSource, "推荐");
            if (rootEntries.Count > 0)
                await OpenMusicAlbumPageAsync(rootEntries[0], 1);
            return;
        }
        if (_selectedMusicSource == "fanqie")
        {
            // Takes a fresh request id and the current focus revision before the await, so a reply
            // is shown only if nothing newer started and the user is still on fanqie in the music
            // tab.
            var requestId = NextMusicSearchRequest();
            var focusRequest = _focusRetention.Revision;
            SetPassiveStatus("正在读取番茄听书分类。");
            try
            {
                var categories = await _musicClient.GetFanqieCategoriesAsync();
                if (IsCurrentFanqieCategoryRequest(requestId)) ShowFanqieCategoryResults(categories, requestId, focusRequest);
            }
            catch (Exception error)
            {
                // Failures are also reported only for the current request, so a stale error is not
                // announced over a newer page.
                if (IsCurrentFanqieCategoryRequest(requestId))
                    Announce("读取番茄听书分类失败：" + error.Message);
            }
            return;
        }
        // Sources with no category labels get a spoken notice and no dialog.
        var labels = MusicClient.MusicPlatformCategoryLabels(_selectedMusicSource);
        if (labels.Length == 0)
        {
            Announce("当前来源暂无平台分类歌单。");
            return;
        }
        using var dialog = new CommandKeyForm { Text = "分类推荐", Width = 360, Height = 320, StartPosition = FormStartPosition.CenterParent };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "分类推荐" };
        foreach (var label in labels) list.Items.Add(label);
        list.SelectedIndex = 0;
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { dialog.DialogResult = DialogResult.OK; e.Handled = e.SuppressKeyPress = true; }
        };
        dialog.SetCommandKeyHandler(keys =>
        {
            if (keys != Keys.Space) return false;
            dialog.DialogResult = DialogResult.OK;
            return true;
        });
        dialog.Controls.Add(list);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => list.Focus();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// True only if the id is still the latest music request, the source is still fanqie, and the
    /// music tab is the current main page. A change to any of these makes the reply stale.
    /// </summary>
    private bool IsCurrentFanqieCategoryRequest(int requestId)
    {
        return requestId == _musicSearchRequestId && _selectedMusicSource == "fanqie"
            && ReferenceEquals(CurrentMainPage, _haotingTab);
    }

    /// <summary>
    /// Checks the request again before drawing, and passes on the focus revision taken before the
    /// fetch so focus moves only if the user has not moved it since.
    /// </summary>
    private void ShowFanqieCategoryResults(IReadOnlyList<MusicSong> entries, int requestId, long focusRequest)
    {
        if (!IsCurrentFanqieCategoryRequest(requestId)) return;
        ShowMusicPresetPlaylistResults(
            "番茄真人听书分类",
            entries,
            "当前暂无真人听书分类。",
            focusRequest);
    }

    /// <summary>
    /// Turns a fixed list of entries into a music results page that the back stack can undo.
    /// </summary>
    private void ShowMusicPresetPlaylistResults(
        string title,
        IReadOnlyList<MusicSong> entries,
        string emptyMessage,
        long? completionFocus = null)
    {
        // Bumps the request id first, so any music search still in flight is dropped when it
        // returns.
        NextMusicSearchRequest();
        // Uses the revision taken when the caller's request started, if given, or else the current
        // one. The result list gets focus only if the music tab was already showing and that
        // revision is still valid.
        var focusRequest = completionFocus ?? _focusRetention.Revision;
        var shouldFocusResult = ReferenceEquals(CurrentMainPage, _haotingTab)
            && _focusRetention.CanApply(focusRequest, _haotingTab);
        // An empty entry list only announces the message; the current page and its state are left
        // untouched.
        if (entries.Count == 0)
        {
            Announce(emptyMessage);
            return;
        }
        if (!ReferenceEquals(CurrentMainPage, _haotingTab)) SelectMainPage(_haotingTab);
        // Saves the current page before it is overwritten, so back navigation can return to it.
        PushMusicPageState();
        _personalPlaylistPageId = "";
        _personalPlaylistPageName = "";
        _musicResults = entries.ToList();
        _currentMusicAlbum = null;
        _selectedMusicIndex = 0;
        _lastHaotingIndex = 0;
        _musicSearchPage = 1;
        // The title goes into _lastMusicKeyword, and the search type is forced to "song" with the
        // paging counters reset to page 1.
        _lastMusicKeyword = title;
        _lastMusicResultCount = 0;
        _selectedMusicSearchType = "song";
        SaveMusicSettings(false);
        RefreshMusicControls();
        RefreshMusicList(false);
        // Focus is requested with the revision as it stands after the refresh.
        if (shouldFocusResult) FocusSearchCompletion(_focusRetention.Revision, _haotingTab, _musicList);
    }

    /// <summary>
    /// Applies a source picked in the combo box. It does nothing while combos are being filled by
    /// code, on a personal playlist page, for an out-of-range index, or when the normalized choice
    /// equals the current source.
    /// </summary>
    private void ChangeMusicSourceFromCombo()
    {
        if (_updatingMusicCombos || IsPersonalPlaylistPage()) return;
        // Reads the source list stored in the combo's Tag so the index maps to the same order the
        // combo shows, and falls back to OrderedMusicSources when the Tag holds no string array.
        var values = _musicSourceCombo.Tag as string[] ?? OrderedMusicSources();
        var index = _musicSourceCombo.SelectedIndex;
        if (index < 0 || index >= values.Length) return;
        var selected = MusicClient.NormalizeSelectableMusicSource(values[index]);
        if (selected == _selectedMusicSource) return;
        _selectedMusicSource = selected;
        // The old search type may not exist for the new source, so it is normalized against the
        // new source before the page is reset.
        _selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, _selectedMusicSearchType);
        ResetMusicPageAfterSelectorChange();
        SaveMusicSettings(true);
        RefreshMusicList(false);
    }

    /// <summary>
    /// Same guards as the source combo, with the index mapped into the search types of the current
    /// source; it also redraws the controls before the list.
    /// </summary>
    private void ChangeMusicSearchTypeFromCombo()
    {
        if (_updatingMusicCombos || IsPersonalPlaylistPage()) return;
        var values = MusicClient.MusicSearchTypeValues(_selectedMusicSource);
        var index = _musicSearchTypeCombo.SelectedIndex;
        if (index < 0 || index >= values.Length) return;
        var selected = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, values[index]);
        if (selected == _selectedMusicSearchType) return;
        _selectedMusicSearchType = selected;
        ResetMusicPageAfterSelectorChange();
        SaveMusicSettings(false);
        RefreshMusicControls();
        RefreshMusicList(false);
    }

    /// <summary>
    /// A true flag adds the saved-mode prefix to the announcement; false passes an empty prefix,
    /// which the other overload reads as "stay silent".
    /// </summary>
    private void SetMusicLoopMode(string mode, bool announce = true)
    {
        SetMusicLoopMode(mode, announce ? "播放模式已保存：" : "");
    }

    /// <summary>
    /// Normalizes the mode and clears the shuffle order and its signature, so any shuffle sequence
    /// is built again for the new mode before settings are saved and controls redrawn.
    /// </summary>
    private void SetMusicLoopMode(string mode, string announcePrefix)
    {
        _selectedMusicLoopMode = MusicClient.NormalizeMusicLoopMode(mode);
        MusicLoopModeChangedDuringPageLoad();
        _musicShuffleOrder = new List<int>();
        _musicShuffleSignature = "";
        SaveMusicSettings(false);
        RefreshMusicControls();
        if (!string.IsNullOrWhiteSpace(announcePrefix)) Announce(announcePrefix + MusicClient.MusicLoopModeLabel(_selectedMusicLoopMode));
    }

    /// <summary>
    /// Invalidates in-flight music requests and clears results, album, paging, keyword, shuffle
    /// state and the page back stack. It sets the history return generation to -1, so back
    /// navigation starts fresh under the new selector.
    /// </summary>
    private void ResetMusicPageAfterSelectorChange()
    {
        NextMusicSearchRequest();
        _personalPlaylistPageId = "";
        _personalPlaylistPageName = "";
        _musicResults = new List<MusicSong>();
        _currentMusicAlbum = null;
        _selectedMusicIndex = 0;
        _lastHaotingIndex = 0;
        _musicSearchPage = 1;
        _lastMusicKeyword = "";
        _lastMusicResultCount = 0;
        _musicShuffleOrder = new List<int>();
        _musicShuffleSignature = "";
        _musicPageBackStack.Clear();
        _musicHistoryReturnGeneration = -1;
    }

    /// <summary>
    /// A non-blank keyword clears the catalog path, so it becomes a keyword search. A blank keyword
    /// keeps the path, so the current catalog is browsed again from page 1 with a fresh view.
    /// </summary>
    private async Task SearchAsync(string keyword)
    {
        if (!string.IsNullOrWhiteSpace(keyword)) _videoCatalogPath = "";
        await SearchVideoPageAsync(keyword, 1, false);
    }

    private async Task SearchVideoPageAsync(string keyword, int page) => await SearchVideoPageAsync(keyword, page, true);

    /// <summary>
    /// Fetches one page of video results for a keyword or a catalog path. With preserveCurrentPage,
    /// an empty or failed later page keeps the results already shown.
    /// </summary>
    private async Task SearchVideoPageAsync(string keyword, int page, bool preserveCurrentPage)
    {
        if (_selectedVideoSearchSource == "local") return;
        // Key for duplicate detection: source, catalog path, page and trimmed keyword joined by
        // newlines. The same request while an uncancelled search is running is ignored.
        var requestKey = _selectedVideoSearchSource + "\n" + _videoCatalogPath + "\n" + page + "\n" + (keyword ?? "").Trim();
        if (_videoSearchCts is { IsCancellationRequested: false } && requestKey == _videoSearchInFlightKey) return;
        _videoSearchInFlightKey = requestKey;
        var previousSelection = _list.SelectedIndex;
        var requestId = NextVideoSearchRequest();
        var searchSource = _selectedVideoSearchSource;
        // The catalog path is used only if the client accepts it for this source; otherwise the
        // search falls back to the keyword.
        var catalogPath = HHKanClient.IsVideoCatalogPath(searchSource, _videoCatalogPath) ? _videoCatalogPath : "";
        CancelResourceSearch();
        var cleanKeyword = (keyword ?? "").Trim();
        // 首次搜索清空旧视图；翻页失败保留已成功的页面
        if (cleanKeyword.Length == 0 && catalogPath.Length == 0) return;
        // The "all" source has no paging and always asks for page 1; others clamp to at least 1,
        // so a request for page 0 becomes page 1.
        var targetPage = searchSource == "all" ? 1 : Math.Max(1, page);
        if (!preserveCurrentPage)
        {
            _hongguoResultViewportSaved = false;
            _results = new List<VideoResult>();
            _sources = new List<SourceLine>();
            _currentSource = null;
            _currentEpisode = null;
            _currentDetailUrl = "";
            _selectedResultIndex = 0;
            _selectedSourceIndex = 0;
            _lastVideoSearchKeyword = "";
            _videoSearchPage = 1;
            _lastVideoSearchHasNext = false;
        }
        // Only keyword searches are remembered; catalog browsing does not enter the keyword
        // history.
        if (catalogPath.Length == 0) _dataStore.RememberSearchKeyword(cleanKeyword);
        _mode = PageMode.Results;
        var searchSourceName = HHKanClient.VideoSearchSourceLabel(searchSource);
        FillList("正在搜索，来源：" + searchSourceName + "，第" + targetPage + "页", Array.Empty<string>(), false);
        var focusRequest = _focusRetention.Revision;
        // The "all" source searches progressively through its own path and never sets
        // _videoSearchCts here.
        if (searchSource == "all")
        {
            await SearchResourcesProgressivelyAsync(cleanKeyword, requestId, focusRequest);
            return;
        }
        using var searchCts = new CancellationTokenSource();
        // Published so the duplicate check above can see this search while it runs; the finally
        // block clears it.
        _videoSearchCts = searchCts;
        try
        {
            // 有目录路径时浏览该目录分类，否则按关键词搜索
            VideoSearchPageResult pageResult;
            if (catalogPath.Length > 0)
            {
                pageResult = await _client.VideoCatalogPageAsync(searchSource, catalogPath, targetPage, searchCts.Token);
            }
            else
            {
                pageResult = await _client.SearchPageAsync(cleanKeyword, searchSource, targetPage, 20, searchCts.Token);
            }
            // After the await, a newer request, app shutdown, leaving results mode or a source
            // change all make this reply stale, and it is dropped unchanged.
            if (requestId != _videoSearchRequestId || _appClosing || IsDisposed || Disposing || _mode != PageMode.Results || searchSource != _selectedVideoSearchSource) return;
            // A later page that comes back empty keeps the current results. If it was past the
            // current page, "next" is turned off, so for example page 4 returning nothing while on
            // page 3 removes the "下一页" row.
            if (preserveCurrentPage && targetPage > 1 && pageResult.Items.Count == 0 && _results.Count > 0)
            {
                if (targetPage > _videoSearchPage) _lastVideoSearchHasNext = false;
                RefreshVideoSearchResultList();
                // Restores the old selection, clamped into the new row count.
                if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(previousSelection, 0, _list.Items.Count - 1);
                FocusSearchCompletion(focusRequest, _haozhuiTab, _list);
                Announce("已经没有更多结果，当前结果仍然保留。");
                return;
            }
            _results = pageResult.Items.ToList();
            _sources = new List<SourceLine>();
            _currentSource = null;
            _currentEpisode = null;
            _currentDetailUrl = "";
            _lastVideoSearchKeyword = cleanKeyword;
            _videoSearchPage = pageResult.Page;
            _lastVideoSearchHasNext = pageResult.HasNext;
            RefreshVideoSearchResultList();
            // On pages after the first, row 0 is "上一页", so row 1 is the first result. Page 2 with
            // 20 results and a next page gives 22 rows, and row 1 is selected.
            var selection = _videoSearchPage > 1 ? 1 : 0;
            if (_results.Count > 0 && selection < _list.Items.Count)
            {
                _list.SelectedIndex = selection;
                FocusSearchCompletion(focusRequest, _haozhuiTab, _list);
            }
            else FocusSearchCompletion(focusRequest, _haozhuiTab, _videoSearchBox);
            if (_results.Count == 0) Announce("没有找到结果。");
        }
        catch (OperationCanceledException) when (searchCts.IsCancellationRequested) { }
        catch (Exception error)
        {
            if (requestId != _videoSearchRequestId || _appClosing || IsDisposed || Disposing || _mode != PageMode.Results || searchSource != _selectedVideoSearchSource) return;
            // A failed page turn keeps the shown results and says so; a failed first search clears
            // the list. Either way focus goes to the search box.
            if (preserveCurrentPage && _results.Count > 0)
            {
                RefreshVideoSearchResultList();
                if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(previousSelection, 0, _list.Items.Count - 1);
                Announce("搜索失败，当前结果仍然保留：" + error.Message);
            }
            else
            {
                _results = new List<VideoResult>();
                RefreshVideoSearchResultList();
                Announce("搜索失败：" + error.Message);
            }
            FocusSearchCompletion(focusRequest, _haozhuiTab, _videoSearchBox);
        }
        finally
        {
            // Clears the field only if it still holds this search's source, so it does not clear
            // one set by a newer search.
            if (ReferenceEquals(_videoSearchCts, searchCts)) _videoSearchCts = null;
        }
    }

    /// <summary>
    /// Row layout: an optional "上一页" row when past page 1, then one row per result, then an
    /// optional "下一页" row when the last reply said more pages exist.
    /// </summary>
    private void RefreshVideoSearchResultList(bool focusList = false)
    {
        var items = new List<string>();
        if (_videoSearchPage > 1) items.Add("上一页");
        items.AddRange(_results.Select(result => result.DisplayText));
        if (_lastVideoSearchHasNext) items.Add("下一页");
        FillList(
            "搜索结果，来源：" + HHKanClient.VideoSearchSourceLabel(_selectedVideoSearchSource)
            + "，第" + _videoSearchPage + "页",
            items,
            focusList);
    }

    /// <summary>
    /// The previous-page row exists only past page 1 and is always row 0.
    /// </summary>
    private bool IsVideoPreviousPageItemSelected()
    {
        return _mode == PageMode.Results && _videoSearchPage > 1 && _list.SelectedIndex == 0;
    }

    /// <summary>
    /// The next-page row sits after the results, shifted by one when the previous row exists. Page
    /// 2 with 20 results puts it at index 21.
    /// </summary>
    private bool IsVideoNextPageItemSelected()
    {
        var index = (_videoSearchPage > 1 ? 1 : 0) + _results.Count;
        return _mode == PageMode.Results && _lastVideoSearchHasNext && _list.SelectedIndex == index;
    }

    /// <summary>
    /// Never asks for a page below 1, and keeps the current results if the fetch fails.
    /// </summary>
    private async Task ShowPreviousVideoPageAsync()
    {
        await SearchVideoPageAsync(_lastVideoSearchKeyword, Math.Max(1, _videoSearchPage - 1), true);
    }

    /// <summary>
    /// Asks for the next page without checking HasNext; an empty reply is handled by the
    /// keep-results branch above.
    /// </summary>
    private async Task ShowNextVideoPageAsync()
    {
        await SearchVideoPageAsync(_lastVideoSearchKeyword, _videoSearchPage + 1, true);
    }

    /// <summary>
    /// Apps or Shift+F10 opens the item menu, Enter activates the selected row, and Backspace or
    /// Escape goes back. Other keys are left for default handling.
    /// </summary>
    private async Task HandleVideoListKeyAsync(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift))
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            TryOpenCurrentMenu();
            return;
        }

        switch (e.KeyCode)
        {
            case Keys.Enter:
                e.Handled = true;
                e.SuppressKeyPress = true;
                await ActivateSelectionAsync();
                break;
            case Keys.Back:
            case Keys.Escape:
                e.Handled = true;
                e.SuppressKeyPress = true;
                GoBack();
                break;
        }
    }
}
