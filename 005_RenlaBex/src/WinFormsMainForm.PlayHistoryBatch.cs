using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Pipes;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    private sealed partial class PlayHistoryBatchOperations
    {
        internal void ShowBatchDialog()
        {
            // Flattens every displayed row, so an artist group adds all of its items. With two
            // groups of 3 and 2 items, the dialog lists 5 entries.
            var batchHistory = (from row in displayRows from item in row.Items select item).ToList();

            if (batchHistory.Count == 0)
            {
                _ = ThemedMessageBox.Show(dialog, "当前没有可管理的播放记录。", "批量管理");
                return;
            }

            using var batchDialog = new ThemedForm { Text = "批量管理播放记录", Width = 620, Height = 480, StartPosition = FormStartPosition.CenterParent };
            var checkedList = new AccessibleCheckList { Dock = DockStyle.Fill, AccessibleName = "播放记录" };
            // Mono's Show(control, point) leaves SourceControl unset: the batch dialog is the menu's owner.
            var batchMenu = new DialogContextMenu { DialogOwner = batchDialog };
            var allBatch = new ToolStripMenuItem("全选");
            var clearBatch = new ToolStripMenuItem("取消全选");
            var deleteBatch = new ToolStripMenuItem("删除选中") { ShortcutKeyDisplayString = "Delete" };
            var closeBatch = new ToolStripMenuItem("关闭");
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
            var closeAction = new Button { Text = "取消", Width = 80, TabIndex = 2 };
            var deleteAction = new Button { Text = "清空选中", Width = 100, TabIndex = 1 };
            var allAction = new Button { Text = "全选", Width = 80, TabIndex = 0 };
            actions.Controls.Add(closeAction);
            actions.Controls.Add(deleteAction);
            actions.Controls.Add(allAction);

            _ = batchMenu.Items.Add(allBatch);
            _ = batchMenu.Items.Add(clearBatch);
            _ = batchMenu.Items.Add(deleteBatch);
            _ = batchMenu.Items.Add(closeBatch);
            checkedList.ContextMenuStrip = batchMenu;

            foreach (var item in batchHistory)
            {
                checkedList.Items.Add(PlayHistoryHelper.FormatHistoryListRow(item), false);
            }

            allBatch.Click += (_, _) =>
            {
                for (var index = 0; index < checkedList.Items.Count; index++)
                {
                    checkedList.SetItemChecked(index, true);
                }
            };
            allAction.Click += (_, _) => allBatch.PerformClick();
            clearBatch.Click += (_, _) =>
            {
                for (var index = 0; index < checkedList.Items.Count; index++)
                {
                    checkedList.SetItemChecked(index, false);
                }
            };
            deleteBatch.Click += (_, _) =>
            {
                // Checked before the confirmation so that no prompt appears for a dialog that is
                // closed or belongs to an account that is no longer signed in.
                if (dialog.IsDisposed || historyOwnerGeneration != Volatile.Read(ref form._accountLoginGeneration))
                {
                    return;
                }

                // Ordinal set, so a key that appears in several rows is removed once, and the
                // count shown to the user is the number of distinct keys.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (int index in checkedList.CheckedIndices)
                {
                    // Checked indices map straight onto batchHistory because rows were added in
                    // the same order. The range test drops any index that falls outside it.
                    if (index is >= 0 && index < batchHistory.Count)
                    {
                        _ = keys.Add(batchHistory[index].Key);
                    }
                }

                if (keys.Count == 0)
                {
                    _ = ThemedMessageBox.Show(batchDialog, "请先选择要删除的播放记录。", "提示");
                    return;
                }

                if (ThemedMessageBox.Show(batchDialog, $"确定删除选中的 {keys.Count} 条播放记录吗？", "删除播放记录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                // Checked again after the confirmation returns. The sign-in generation can change
                // while the prompt is modal, and the keys must not be removed from a different
                // account's store.
                if (dialog.IsDisposed || historyOwnerGeneration != Volatile.Read(ref form._accountLoginGeneration))
                {
                    return;
                }

                try
                {
                    // Only an IOException is reported here and the dialog stays open. Any other
                    // exception propagates out of the click handler.
                    form._dataStore.RemoveHistoryItems(keys);
                }
                catch (IOException fileException)
                {
                    _ = ThemedMessageBox.Show(batchDialog, fileException.Message, "删除失败");
                    return;
                }

                // The batch dialog closes before the list is rebuilt, so PopulateHistory runs with
                // the history dialog as the active window.
                batchDialog.Close();
                PopulateHistory();
                form.Announce($"已删除 {keys.Count} 条播放记录。");
            };
            deleteAction.Click += (_, _) => deleteBatch.PerformClick();
            closeBatch.Click += (_, _) => batchDialog.Close();
            closeAction.Click += (_, _) => batchDialog.Close();

            checkedList.KeyDown += (_, e) =>
            {
                // Compares KeyData, so only a plain Delete with no modifiers triggers deletion.
                if (e.KeyData == Keys.Delete)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    deleteBatch.PerformClick();
                    return;
                }

                // Shift+F10 and the Apps key both open the context menu. Suppressing the key stops
                // F10 from also activating the form's menu.
                if (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;

                    if (checkedList.Items.Count == 0)
                    {
                        return;
                    }

                    // With no selected row, a 1×1 rectangle at the origin anchors the menu at the
                    // list's top-left corner.
                    var rowRectangle = checkedList.SelectedIndex >= 0 ? checkedList.GetItemRectangle(checkedList.SelectedIndex) : new Rectangle(0, 0, 1, 1);
                    batchMenu.Show(checkedList, new Point(Math.Max(0, rowRectangle.Left), Math.Max(0, rowRectangle.Bottom)));
                    return;
                }

                if (e.KeyCode is Keys.Escape or Keys.Back)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    batchDialog.Close();
                }
            };
            // KeyPreview lets Escape or Backspace close the dialog even when a button has focus.
            batchDialog.KeyPreview = true;
            batchDialog.KeyDown += (_, e) =>
            {
                if (e.KeyCode is Keys.Escape or Keys.Back)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    batchDialog.Close();
                }
            };

            batchDialog.Controls.Add(checkedList);
            batchDialog.Controls.Add(actions);
            batchDialog.Shown += (_, _) => checkedList.Focus();
            _ = batchDialog.ShowDialog(dialog);
        }

        // Repeat: the play history dialog's own handlers; built: _PlaybackMaintenance ShowPlayHistoryDialog and its local functions.
#if NEVER_DEFINED_REPEAT
        internal bool ShowContextMenu()
        {
            if (history.Count == 0)
            {
                return false;
            }

            if (!historyPanel.Visible)
            {
                return false;
            }

            if (list.SelectedIndex < 0)
            {
                // With nothing selected, the menu is anchored to the first row and that row
                // becomes selected.
                list.SelectedIndex = 0;
            }

            var rectangle = list.GetItemRectangle(list.SelectedIndex);
            menu.Show(list, new Point(rectangle.Left, rectangle.Bottom));
            return true;
        }

        internal void GoBackOrClose()
        {
            // Inside an artist group, Escape returns to the top level and restores the row and
            // scroll position saved on entry. Only at the top level does it close the dialog.
            if (artistScope.Length > 0)
            {
                artistScope = "";
                PopulateHistory();
                var rootIndex = displayRows.FindIndex(row => row.Key == rootSelectedKey);
                if (rootIndex >= 0)
                {
                    list.SelectedIndex = rootIndex;
                }

                if (list.Items.Count > 0)
                {
                    list.TopIndex = Math.Min(rootTop, list.Items.Count - 1);
                }

                _ = list.Focus();
                return;
            }

            dialog.Close();
        }

        internal async Task ActivateSelectedAsync()
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < displayRows.Count)
            {
                var row = displayRows[list.SelectedIndex];
                if (row.Artist.Length > 0)
                {
                    // Saves the root selection and scroll before narrowing to the artist, so that
                    // leaving the group can restore them.
                    rootSelectedKey = row.Key;
                    rootTop = list.TopIndex;
                    artistScope = row.Key;
                    PopulateHistory();
                    _ = list.Focus();
                    return;
                }

                // A non-artist row plays its first item.
                var item = row.Items[0];
                await form.PlayHistoryItemAsync(item, dialog);
            }
        }

        internal bool HandleDialogKey(Keys keys)
        {
            if (keys == Keys.Apps || keys == (Keys.F10 | Keys.Shift))
            {
                return ShowContextMenu();
            }

            if (keys == Keys.Delete && historyPanel.Visible && list.ContainsFocus)
            {
                DeleteSelected();
                return true;
            }

            if (keys is Keys.Escape or Keys.Back)
            {
                GoBackOrClose();
                return true;
            }

            return false;
        }

        internal void SwitchCategory(PlayHistoryCategory selectedCategory)
        {
            category = selectedCategory;
            dialog.Close();
            // Reopens through BeginInvoke so that the new dialog is shown only after the current
            // one has finished closing.
            _ = form.BeginInvoke(() => form.ShowPlayHistoryDialog(selectedCategory));
        }

        internal void DeleteSelected()
        {
            // The index is checked against displayRows, and the row is read from displayRows. Artist
            // rows are group headers and are never deleted one at a time here.
            if (historyOwnerGeneration != Volatile.Read(in form._accountLoginGeneration) || list.SelectedIndex < 0 || list.SelectedIndex >= displayRows.Count)
            {
                return;
            }

            if (displayRows[list.SelectedIndex].Artist.Length > 0)
            {
                return;
            }

            var item = displayRows[list.SelectedIndex].Items[0];
            if (ThemedMessageBox.Show(dialog, "确定删除这条播放记录吗？", "删除播放记录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Re-checked after the modal prompt for the same reason as the batch delete: the
            // dialog or the sign-in may have changed while it was open.
            if (dialog.IsDisposed || historyOwnerGeneration != Volatile.Read(in form._accountLoginGeneration))
            {
                return;
            }

            try
            {
                form._dataStore.RemoveHistoryItem(item.Key);
            }
            catch (IOException error)
            {
                _ = ThemedMessageBox.Show(dialog, error.Message, "删除失败");
                return;
            }

            PopulateHistory();
            form.Announce("已删除这条播放记录。");
        }

        internal void OnDeleteClick(object? _, EventArgs __) => DeleteSelected();

        internal async void OnListDoubleClick(object? _, EventArgs __)
        {
            // Ignores activation when the selection is outside the history range.
            if (list.SelectedIndex >= 0 && list.SelectedIndex < history.Count)
            {
                await ActivateSelectedAsync();
            }
        }

        internal async void OnListKeyDown(object? _, KeyEventArgs e)
        {
            var openContextMenu = e.KeyCode == Keys.Apps
                || (e.KeyCode == Keys.F10 && e.Shift);
            if (openContextMenu)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                _ = ShowContextMenu();
                return;
            }

            if (e.KeyCode == Keys.Enter && list.SelectedIndex >= 0 && list.SelectedIndex < history.Count)
            {
                e.Handled = true;
                await ActivateSelectedAsync();
                return;
            }

            if (e.KeyCode is Keys.Escape or Keys.Back)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                GoBackOrClose();
            }
        }

        internal void OnBatchClick(object? _, EventArgs __) => ShowBatchDialog();

        internal void OnChooseVideoClick(object? _, EventArgs __) => SwitchCategory(PlayHistoryCategory.Video);

        internal void OnChooseMusicClick(object? _, EventArgs __) => SwitchCategory(PlayHistoryCategory.Music);

        internal void OnBackClick(object? _, EventArgs __) => GoBackOrClose();

        internal void OnShown(object? _, EventArgs __)
        {
            // When a category was supplied at opening, the category chooser is hidden and the list
            // is shown directly. Otherwise focus starts on the music choice.
            if (initialCategory is { } selectedCategory)
            {
                chooser.Visible = false;
                category = selectedCategory;
                PopulateHistory();
                _ = list.Focus();
                return;
            }

            _ = chooseMusic.Focus();
        }

        internal void ApplyRefresh(List<PlayHistoryItem> items, bool readFailed)
        {
            // Drops a refresh that arrives after the dialog closed or after the account changed.
            // Both the generation and the username must still match the ones the dialog was opened
            // for.
            if (dialog.IsDisposed || !dialog.Visible
                || historyOwnerGeneration != Volatile.Read(in form._accountLoginGeneration)
                || historyOwner != (form._userSession?.Username ?? ""))
            {
                return;
            }

            // Selection is remembered by row key, not position, because rows can shift when
            // records are added or removed. An empty key matches no row, so nothing is selected
            // then.
            var selected = list.SelectedIndex >= 0 && list.SelectedIndex < displayRows.Count
                ? displayRows[list.SelectedIndex].Key
                : "";
            var top = list.TopIndex;
            PopulateHistory(items, readFailed);
            var index = displayRows.FindIndex(row => row.Key == selected);
            if (index >= 0)
            {
                list.SelectedIndex = index;
            }

            if (list.Items.Count > 0)
            {
                // Clamps the restored scroll position to the new length. A TopIndex of 12 with 5
                // rows becomes 4.
                list.TopIndex = Math.Min(top, list.Items.Count - 1);
            }
        }
#endif
    }

    // Repeat: closures of the history dialog reopen and of the download manager; built: _PlaybackMaintenance ShowPlayHistoryDialog, .DownloadManager ShowDownloadManagerAsync.
#if NEVER_DEFINED_REPEAT
    private sealed class PlayHistoryReopen
    {
        public PlayHistoryCategory selectedCategory;
        public PlayHistoryBatchOperations operations = null!;

        internal void Reopen() => operations.form.ShowPlayHistoryDialog(selectedCategory);
    }

    private sealed partial class DownloadManagerDialog
    {
        public bool dialogClosed;
        public CommandKeyForm dialog = null!;
        public WinFormsMainForm form = null!;
        public ListBox list = null!;
        public bool refreshing;
        public bool refreshAgain;
        public string category = "";
        public List<EpisodeDownloadRecord> records = [];
        public Button pending = null!;
        public Button close = null!;
        public Button details = null!;
        public Button open = null!;
        public Button delete = null!;
        public Button clear = null!;
        public DialogContextMenu menu = null!;
        public ToolStripMenuItem menuDetails = null!;
        public ToolStripMenuItem menuOpen = null!;
        public ToolStripMenuItem menuCopyPath = null!;
        public ToolStripMenuItem menuCopyFailure = null!;
        public ToolStripMenuItem menuDelete = null!;
        public ToolStripMenuItem menuClear = null!;
        public System.Windows.Forms.Timer refreshTimer = null!;

        internal bool IsOpen()
        {
            // The dialog is usable only while it is open, not being disposed, and the app itself
            // is not shutting down.
            return !dialogClosed
                && !dialog.IsDisposed
                && !dialog.Disposing
                && !form._appClosing;
        }

        internal void SetListItems(IEnumerable<string> values, int selected)
        {
            var itemValues = values.ToArray();
            list.BeginUpdate();
            try
            {
                // Trims surplus rows from the end first, then overwrites only rows whose text
                // changed. The list is never cleared, so unchanged rows and the scroll position
                // stay put. For example, 5 rows and 3 values remove rows 4 and 3.
                while (list.Items.Count > itemValues.Length)
                {
                    list.Items.RemoveAt(list.Items.Count - 1);
                }

                for (var index = 0; index < itemValues.Length; index++)
                {
                    if (index >= list.Items.Count)
                    {
                        _ = list.Items.Add(itemValues[index]);
                    }
                    else if (!string.Equals(
                        list.Items[index]?.ToString(),
                        itemValues[index],
                        StringComparison.Ordinal))
                    {
                        list.Items[index] = itemValues[index];
                    }
                }

                // Keeps the requested selection inside the new range. A selection of 7 with 4
                // values becomes 3, and no values gives -1 (no selection).
                var nextSelected = itemValues.Length == 0
                    ? -1
                    : Math.Min(selected, itemValues.Length - 1);
                if (list.SelectedIndex != nextSelected)
                {
                    // Assigned only when it differs, so SelectedIndexChanged does not fire on
                    // every refresh.
                    list.SelectedIndex = nextSelected;
                }
            }
            finally
            {
                list.EndUpdate();
            }
        }
    }
#endif

    private sealed partial class PlayHistoryBatchOperations
    {
        internal WinFormsMainForm form = null!;
        internal CommandKeyForm dialog = null!;
        internal int historyOwnerGeneration;
        internal List<ListenArtistGroup> displayRows = [];
        // The history dialog reloads its rows itself when the batch dialog returns.
        internal Action PopulateHistory = static () => { };
    }

    /// <summary>
    /// Lets the user check and delete play history records of one category.
    /// </summary>
    private void ShowPlayHistoryBatchOperations(CommandKeyForm dialog, List<PlayHistoryItem> history, PlayHistoryCategory category) =>
        new PlayHistoryBatchOperations
        {
            form = this,
            dialog = dialog,
            historyOwnerGeneration = Volatile.Read(ref _accountLoginGeneration),
            displayRows = [new ListenArtistGroup("", "", history.Where(item => PlayHistoryHelper.IsMusicPlayHistoryItem(item) == (category == PlayHistoryCategory.Music)).ToList())]
        }.ShowBatchDialog();
}
