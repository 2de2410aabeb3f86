/*
 * Builds the episode-list and music-search-history context menus, lets the user step through
 * stored search history in the search box, and shows work info for a selected song. The episode
 * menu's items are created once, and its Opening handler recomputes their visibility, text,
 * enabled state and copy address from the current source and selection on each open. The history
 * menu's Opening handler snapshots a generation counter and owner key, applies stored state at
 * once, and starts one background refresh. History browsing keeps a shared index and the draft
 * text that was typed. The work-info lookup uses a request id so that stale results are dropped.
 */
namespace RenlaBex;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class WinFormsMainForm
{
    private void InitializeEpisodeMenu()
    {
        // CommandContext is set only when the menu is a DialogContextMenu. Its lambda yields the
        // current source and selected episode, or null whenever the episode menu cannot open.
        if (_episodeMenu is DialogContextMenu dialogMenu)
        {
            dialogMenu.CommandContext = () => CanOpenEpisodeMenu()
                ? (_currentSource!, SelectedEpisode())
                : null;
        }

        var orderMenuItem = new ToolStripMenuItem("切换倒序");
        var jumpMenuItem = new ToolStripMenuItem("跳转集数");
        var downloadMenuItem = new ToolStripMenuItem("下载");
        var batchMenuItem = new ToolStripMenuItem("批量操作");
        var favoriteMenuItem = new ToolStripMenuItem("收藏视频");
        var copyAddressMenuItem = new ToolStripMenuItem("复制地址")
        {
            AccessibleName = "复制地址"
        };
        // Tag carries the address computed during Opening, so a null or empty Tag makes the click
        // do nothing.
        copyAddressMenuItem.Click += (_, _) =>
        {
            if (copyAddressMenuItem.Tag is string text && text.Length > 0)
            {
                CopyTextToClipboard(text, "剧集地址已复制。");
            }
        };
        // A right-click first selects the item under the pointer, so Opening reads that item. A
        // click on blank space gives a negative index and leaves the selection unchanged.
        _list.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || !CanOpenEpisodeMenu())
            {
                return;
            }
            var index = _list.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                _list.SelectedIndex = index;
            }
        };
        favoriteMenuItem.Click += async (_, _) =>
        {
            var favorite = SelectedVideoFavorite();
            if (favorite is not null)
            {
                await ShowPersonalPlaylistsAsync(favorites: true, videoAdding: favorite);
            }
        };
        orderMenuItem.AccessibleName = "切换倒序";
        jumpMenuItem.AccessibleName = "跳转集数";
        downloadMenuItem.AccessibleName = "下载";
        batchMenuItem.AccessibleName = "批量操作";
        orderMenuItem.Click += (_, _) => ToggleEpisodeOrder();
        jumpMenuItem.Click += (_, _) => ShowEpisodeJumpDialog();
        downloadMenuItem.Click += async (_, _) => await DownloadSelectedEpisodeAsync();
        batchMenuItem.Click += (_, _) => ShowEpisodeBatchDialog();
        _episodeMenu.Items.Add(orderMenuItem);
        _episodeMenu.Items.Add(jumpMenuItem);
        var channelSeparator = new ToolStripSeparator();
        _episodeMenu.Items.Add(channelSeparator);
        _episodeMenu.Items.Add(downloadMenuItem);
        _episodeMenu.Items.Add(batchMenuItem);
        _episodeMenu.Items.Add(copyAddressMenuItem);
        _episodeMenu.Items.Add(favoriteMenuItem);
        // Runs on every open, so each state below reflects the list and selection at that moment
        // rather than the previous open.
        _episodeMenu.Opening += (_, eventArgs) =>
        {
            var hasList = CanOpenEpisodeMenu();
            favoriteMenuItem.Visible = SelectedVideoFavorite() is not null;
            copyAddressMenuItem.Visible = channelSeparator.Visible = batchMenuItem.Visible = downloadMenuItem.Visible = jumpMenuItem.Visible = orderMenuItem.Visible = hasList;
            // The address is cleared before any early return, so a cancelled open cannot leave the
            // previous episode's address copyable.
            copyAddressMenuItem.Tag = null;
            copyAddressMenuItem.Enabled = false;
            // The open is cancelled only when neither the list items nor the favorite item would
            // be visible.
            if (!hasList && !favoriteMenuItem.Visible)
            {
                eventArgs.Cancel = true;
                return;
            }
            EnsureSelectedIndex();
            orderMenuItem.Text = _episodeListReversed ? "切换正序" : "切换倒序";
            orderMenuItem.AccessibleName = orderMenuItem.Text;
            var selectedEpisode = SelectedEpisode();
            // Without a list or a selected episode, the address is empty, which disables the copy
            // item below.
            var copyAddress = hasList && selectedEpisode is not null
                ? HHKanClient.EpisodeCopyAddress(selectedEpisode.Url)
                : "";
            copyAddressMenuItem.Tag = copyAddress;
            copyAddressMenuItem.Enabled = copyAddress.Length > 0;
            downloadMenuItem.Enabled = selectedEpisode is not null &&
                !string.IsNullOrWhiteSpace(selectedEpisode.Url);
            // Batch enablement depends only on the source having episodes, not on the selection.
            batchMenuItem.Enabled = (_currentSource?.Episodes.Count ?? 0) > 0;
        };
    }

    /// <summary>
    /// Opens the menu without a mouse. It returns false when there is nothing to show. Otherwise it
    /// anchors the menu at the selected item's bottom-left corner, or near the origin when nothing
    /// is selected. Math.Max clamps negative coordinates, for example when the item is scrolled
    /// above the visible area.
    /// </summary>
    private bool TryOpenCurrentMenu()
    {
        if (!CanOpenEpisodeMenu() && SelectedVideoFavorite() is null)
        {
            return false;
        }
        EnsureSelectedIndex();
        var itemRect = _list.SelectedIndex >= 0
            ? _list.GetItemRectangle(_list.SelectedIndex)
            : new Rectangle(0, 0, 1, 1);
        _episodeMenu.Show(_list, new Point(Math.Max(0, itemRect.Left), Math.Max(0, itemRect.Bottom)));
        return true;
    }

    private void InitializeMusicSearchHistoryMenu()
    {
        var historyOwner = "";
        var historyGeneration = -1;
        var deleteItem = new ToolStripMenuItem("删除本条");
        var clearItem = new ToolStripMenuItem("清空所有历史");
        _musicSearchHistoryMenu.Items.Add(deleteItem);
        _musicSearchHistoryMenu.Items.Add(clearItem);
        _musicSearchHistoryMenu.Opening += (_, args) =>
        {
            var text = CurrentMusicSearchBoxKeyword();
            // The keyword is trimmed, so a box holding only spaces cancels the menu, as does a
            // hidden box.
            if (text.Length == 0 || _musicSearchBox.Visible == false)
            {
                args.Cancel = true;
                return;
            }

            // The generation and owner are captured together, so the immediate state and the async
            // refresh both describe the same snapshot.
            historyGeneration = _musicSearchHistoryGeneration;
            historyOwner = MusicSearchHistoryOwnerKey(_selectedMusicSource);
            ApplyMusicSearchHistoryState(
                _dataStore.MusicSearchHistoryState(historyOwner, text, historyGeneration),
                text,
                historyGeneration,
                deleteItem,
                clearItem);
            // The field is set and never cleared in this method, so the async refresh starts only
            // on the first open.
            if (!_musicSearchHistoryMenuLoadStarted)
            {
                _musicSearchHistoryMenuLoadStarted = true;
                _ = RefreshMusicSearchHistoryMenuStateAsync(
                    historyOwner,
                    text,
                    historyGeneration,
                    deleteItem,
                    clearItem);
            }
        };
        deleteItem.Click += (_, _) => _ = DeleteCurrentMusicSearchHistoryAsync();
        // Clear passes allMusicSources false, so it covers the current music source only.
        clearItem.Click += (_, _) => _ = ClearMusicSearchHistoriesAsync(allMusicSources: false);
        _musicSearchBox.ContextMenuStrip = _musicSearchHistoryMenu;
    }

    private bool TryOpenMusicSearchHistoryMenu()
    {
        if (!_musicSearchBox.Visible)
        {
            return false;
        }
        _musicSearchBox.Focus();
        _musicSearchHistoryMenu.Show(_musicSearchBox, new Point(0, _musicSearchBox.Height));
        return true;
    }

    /// <summary>
    /// Index 0 is the first stored entry, and -1 means not browsing. The first call ignores
    /// direction: it saves the typed draft and shows entry 0. After that, a negative direction
    /// moves to higher indexes and stops at the last one. Any other direction moves back toward 0,
    /// and stepping below 0 restores the draft. Example with 3 entries: -1, then 0, 1, 2, 2 for
    /// negative steps; from 2, positive steps give 1, 0, then the draft.
    /// </summary>
    private bool BrowseMusicSearchHistory(int direction)
    {
        var history = _dataStore.LoadMusicSearchHistory();
        if (history.Count == 0)
        {
            Announce("暂无搜索历史。");
            return false;
        }
        if (_musicSearchHistoryIndex < 0)
        {
            _musicSearchHistoryDraftText = _musicSearchBox.Text;
            _musicSearchHistoryIndex = 0;
        }
        else if (direction < 0)
        {
            _musicSearchHistoryIndex = Math.Min(history.Count - 1, _musicSearchHistoryIndex + 1);
        }
        else
        {
            _musicSearchHistoryIndex--;
            if (_musicSearchHistoryIndex < 0)
            {
                SetMusicSearchBoxTextFromHistory(_musicSearchHistoryDraftText);
                _musicSearchHistoryDraftText = "";
                return true;
            }
        }
        // Clamps the index in case the stored history shrank while browsing.
        if (_musicSearchHistoryIndex >= history.Count)
        {
            _musicSearchHistoryIndex = history.Count - 1;
        }
        SetMusicSearchBoxTextFromHistory(history[_musicSearchHistoryIndex]);
        return true;
    }

    private void SetMusicSearchBoxTextFromHistory(string text)
    {
        // The flag stays raised only while the text is assigned, and finally clears it even if the
        // assignment throws. The caret is then placed at the end with no selection.
        _settingMusicSearchHistoryText = true;
        try
        {
            _musicSearchBox.Text = text;
            _musicSearchBox.SelectionStart = _musicSearchBox.TextLength;
            _musicSearchBox.SelectionLength = 0;
        }
        finally
        {
            _settingMusicSearchHistoryText = false;
        }
    }

    private void ResetMusicSearchHistoryBrowse()
    {
        // Resetting to -1 makes the next browse call save a fresh draft.
        _musicSearchHistoryIndex = -1;
        _musicSearchHistoryDraftText = "";
    }

    private string CurrentMusicSearchBoxKeyword() => _musicSearchBox.Text.Trim();

    /// <summary>
    /// Compares trimmed values ordinal-ignoring-case and returns the matching record exactly as
    /// stored, with null records read as empty. The result is an empty string for a blank keyword
    /// or when nothing matches.
    /// </summary>
    private static string FindMusicSearchHistoryRecord(IEnumerable<string> records, string keyword)
    {
        var clean = (keyword ?? "").Trim();
        if (clean.Length == 0)
        {
            return "";
        }
        return records.FirstOrDefault(item =>
            clean.Equals((item ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Returns early when no song is selected or the song has no work id. Taking a new request id
    /// lets the checks after the await drop the result or error if another search started, the
    /// source left "lanren", or the form was disposed.
    /// </summary>
    private async Task ShowLanrenWorkInfoAsync()
    {
        var song = SelectedMusicSong();
        if (song is null || MusicClient.LanrenWorkId(song).Length == 0)
        {
            return;
        }

        var requestId = NextMusicSearchRequest();
        try
        {
            var info = await _musicClient.GetLanrenWorkInfoAsync(song);
            if (requestId != _musicSearchRequestId ||
                _selectedMusicSource != "lanren" ||
                IsDisposed)
            {
                return;
            }
            _ = ThemedMessageBox.Show(this, info, "作品资料", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (requestId == _musicSearchRequestId &&
                _selectedMusicSource == "lanren" &&
                !IsDisposed)
            {
                Announce($"读取作品资料失败：{ex.Message}");
            }
        }
    }
}
