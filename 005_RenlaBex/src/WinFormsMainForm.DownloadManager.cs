using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IDataObject = System.Windows.Forms.IDataObject;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using ComboBox = System.Windows.Forms.ComboBox;
using Control = System.Windows.Forms.Control;
using DataFormats = System.Windows.Forms.DataFormats;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;
using MessageBox = System.Windows.Forms.MessageBox;
using Keys = System.Windows.Forms.Keys;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private async Task ShowDownloadManagerAsync(string preferredCategory = "")
    {
        using var dialog = new CommandKeyForm { ClientSize = new Size(876, 380) };
        var dialogClosed = false;
        await ShowNextPendingDownloadResultAsync(dialog);
        if (dialogClosed || IsDisposed) return;
        dialog.Text = "下载管理";
        var list = new ListBox
        {
            Left = 12,
            Top = 12,
            Width = 730,
            Height = 320,
            TabIndex = 0,
            AccessibleName = "下载分类"
        };
        string category = NormalizePendingDownloadCategory(preferredCategory);
        List<EpisodeDownloadRecord> records = [];
        var pending = new Button
        {
            Left = 734,
            Top = 12,
            Width = 130,
            TabIndex = 1,
            Text = "查看下载结果",
            Visible = false
        };
        var close = new Button { Left = 614, Top = 344, Width = 128, TabIndex = 6, Text = "关闭" };
        var details = new Button { Left = 398, Top = 344, Width = 100, TabIndex = 4, Text = "详情", Enabled = false };
        var open = new Button { Left = 504, Top = 344, Width = 100, TabIndex = 5, Text = "打开位置", Enabled = false };
        var delete = new Button { Left = 12, Top = 344, Width = 100, TabIndex = 3, Text = "删除记录", Enabled = false };
        var clear = new Button { Left = 118, Top = 344, Width = 118, TabIndex = 2, Text = "清空当前分类" };
        // Mono's Show(control, point) leaves SourceControl unset: the manager dialog is the menu's owner.
        var menu = new DialogContextMenu { DialogOwner = dialog };
        var menuDetails = menu.Item("查看详情...");
        var menuOpen = menu.Item("打开位置");
        var menuCopyPath = menu.Item("复制下载路径");
        var menuCopyFailure = menu.Item("复制失败报告");
        var menuDelete = menu.Item("删除记录");
        var menuClear = menu.Item("清空当前分类");

        var refreshTimer = new Timer { Interval = 1500 };
        bool refreshing = false;
        bool refreshAgain = false;

        bool CanContinueDownloadManager() => !dialogClosed && !IsDisposed && !dialog.IsDisposed;

        void SetListWithAnnouncement(IEnumerable<string> items, int selectedIndex)
        {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (string item in items) list.Items.Add(item);
            list.EndUpdate();
            if (list.Items.Count > 0) list.SelectedIndex = Math.Min(selectedIndex, list.Items.Count - 1);
        }

        async Task RefreshList()
        {
            if (!CanContinueDownloadManager()) return;
            if (refreshing)
            {
                refreshAgain = true;
                return;
            }
            refreshing = true;
            try
            {
                List<EpisodeDownloadRecord> current;
                try
                {
                    current = await Task.Run(ReconcileDownloadRecordFiles);
                    if (!CanContinueDownloadManager()) return;
                    string selectedKey = category.Length > 0 && list.SelectedIndex >= 0 && list.SelectedIndex < records.Count
                        ? records[list.SelectedIndex].Key
                        : "";
                    int selectedCategory = category.Length == 0 ? Math.Max(0, list.SelectedIndex) : 0;
                    var running = current.Where(IsRunningDownloadRecord).ToList();
                    var successful = current.Where(record => record.Status.Equals("success", StringComparison.OrdinalIgnoreCase)).ToList();
                    var failed = current.Where(record => !IsRunningDownloadRecord(record) && !record.Status.Equals("success", StringComparison.OrdinalIgnoreCase)).ToList();
                    pending.Visible = _pendingDownloadResults.Count > 0;
                    pending.Text = "查看下载结果（" + _pendingDownloadResults.Count + "）";
                    dialog.Text = "下载管理";
                    list.Enabled = true;
                    if (category.Length == 0)
                    {
                        records = [];
                        list.AccessibleName = "下载分类";
                        string[] categories =
                        [
                            "正在下载（" + running.Count + "）",
                            "已下载（" + successful.Count + "）",
                            "下载失败（" + failed.Count + "）"
                        ];
                        SetListWithAnnouncement(categories, Math.Max(0, Math.Min(selectedCategory, categories.Length - 1)));
                        close.Text = "关闭";
                        details.Visible = open.Visible = delete.Visible = clear.Visible = false;
                        return;
                    }
                    records = (category == "running" ? running : category == "success" ? successful : failed)
                        .OrderByDescending(record => record.UpdatedAt)
                        .ToList();
                    string name = category == "running" ? "正在下载" : category == "success" ? "已下载" : "下载失败";
                    list.AccessibleName = name + "记录";
                    int selectedRecordIndex = records.FindIndex(record => record.Key == selectedKey);
                    SetListWithAnnouncement(records.Count > 0 ? records.Select(record => record.DisplayText) : [category == "running" ? "还没有正在下载的任务。" : category == "success" ? "还没有下载成功的任务。" : "还没有下载失败的任务。"], selectedRecordIndex >= 0 ? selectedRecordIndex : 0);
                    list.Enabled = records.Count > 0;
                    close.Text = "返回";
                    details.Visible = open.Visible = delete.Visible = clear.Visible = true;
                    details.Enabled = open.Enabled = delete.Enabled = records.Count > 0;
                    clear.Enabled = records.Count > 0;
                }
                catch (Exception)
                {
                    if (!CanContinueDownloadManager()) return;
                    dialog.Text = "下载管理（记录读取失败，请稍后重试）";
                    if (list.Items.Count == 0)
                    {
                        SetListWithAnnouncement(["下载记录读取失败，请稍后重试。"], 0);
                        list.Enabled = false;
                    }
                }
            }
            finally
            {
                refreshing = false;
                if (refreshAgain && CanContinueDownloadManager())
                {
                    refreshAgain = false;
                    _ = RefreshList();
                }
            }
        }

        EpisodeDownloadRecord? SelectedManagerRecord()
        {
            int index = list.SelectedIndex;
            return index >= 0 && index < records.Count ? records[index] : null;
        }

        bool ShowRecordMenu()
        {
            if (category.Length == 0 || records.Count == 0) return false;
            if (list.SelectedIndex < 0) list.SelectedIndex = 0;
            var rect = list.GetItemRectangle(list.SelectedIndex);
            menu.Show(list, new Point(Math.Max(0, rect.Left), Math.Max(0, rect.Bottom)));
            return true;
        }

        void ShowSelectedDetails()
        {
            var record = SelectedManagerRecord();
            if (record == null) return;
            string text = "标题：" + record.VideoTitle + Environment.NewLine
                          + "内容：" + record.EpisodeTitle + Environment.NewLine
                          + "进度：" + Math.Max(0, Math.Min(100, record.Percent)) + "%" + Environment.NewLine
                          + "路径：" + (string.IsNullOrWhiteSpace(record.FilePath) ? record.SaveDir : record.FilePath);
            if (!string.IsNullOrWhiteSpace(record.FailureReason)) text += Environment.NewLine + "失败原因：" + record.FailureReason;
            ThemedMessageBox.Show(dialog, text, "下载详情", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void OpenSelectedLocation()
        {
            var record = SelectedManagerRecord();
            if (record == null) return;
            string target = File.Exists(record.FilePath) ? record.FilePath : record.SaveDir;
            if (File.Exists(target))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{target}\"") { UseShellExecute = true });
            else if (Directory.Exists(target))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{target}\"") { UseShellExecute = true });
        }

        void CopySelectedPath()
        {
            var record = SelectedManagerRecord();
            if (record == null) return;
            string path = string.IsNullOrWhiteSpace(record.FilePath) ? record.SaveDir : record.FilePath;
            CopyTextToClipboard(path, "下载路径已复制。", dialog);
        }

        void CopySelectedFailure()
        {
            var record = SelectedManagerRecord();
            if (record == null) return;
            string report = record.VideoTitle + " - " + record.EpisodeTitle + Environment.NewLine
                            + (string.IsNullOrWhiteSpace(record.FailureReason) ? record.StatusMessage : record.FailureReason);
            CopyTextToClipboard(report, "失败报告已复制。", dialog);
        }

        async Task ModifyDownloadRecordsAsync(HashSet<string> keys, string message = "")
        {
            if (!CanContinueDownloadManager() || keys.Count == 0) return;
            try
            {
                await Task.Run(() => _dataStore.UpdateDownloadRecords(current => current.Where(record => !keys.Contains(record.Key))));
                if (!CanContinueDownloadManager()) return;
                await RefreshList();
                if (CanContinueDownloadManager()) Announce(message);
            }
            catch (Exception ex)
            {
                if (CanContinueDownloadManager()) Announce("下载记录修改失败：" + ex.Message);
            }
        }

        Task DeleteSelectedAsync()
        {
            var record = SelectedManagerRecord();
            return record == null ? Task.CompletedTask : ModifyDownloadRecordsAsync(new HashSet<string>(StringComparer.Ordinal) { record.Key }, "已删除这条下载记录。");
        }

        async Task ClearCurrentCategoryAsync()
        {
            var keys = new HashSet<string>(records.Select(record => record.Key), StringComparer.Ordinal);
            if (keys.Count == 0 || !CanContinueDownloadManager()) return;
            if (ThemedMessageBox.Show(dialog,
                  "是否清空当前分类的" + keys.Count + "条记录？不会删除媒体文件。",
                  "清空当前分类",
                  MessageBoxButtons.YesNo,
                  MessageBoxIcon.None) != DialogResult.Yes) return;
            await ModifyDownloadRecordsAsync(keys);
        }

        void EnterSelectedCategory()
        {
            if (category.Length > 0)
            {
                ShowSelectedDetails();
                return;
            }
            category = list.SelectedIndex switch
            {
                0 => "running",
                1 => "success",
                2 => "failed",
                _ => ""
            };
            _ = RefreshList();
            list.Focus();
        }

        bool ReturnToCategoryMenu()
        {
            if (category.Length == 0) return false;
            category = "";
            list.Enabled = true;
            _ = RefreshList();
            list.Focus();
            return true;
        }

        close.Click += (_, _) =>
        {
            if (!ReturnToCategoryMenu()) dialog.Close();
        };
        details.Click += (_, _) => ShowSelectedDetails();
        open.Click += (_, _) => OpenSelectedLocation();
        delete.Click += async (_, _) => await DeleteSelectedAsync();
        clear.Click += async (_, _) => await ClearCurrentCategoryAsync();
        pending.Click += async (_, _) =>
        {
            await ShowNextPendingDownloadResultAsync(dialog);
            if (!CanContinueDownloadManager()) return;
            await RefreshList();
            if (CanContinueDownloadManager()) list.Focus();
        };
        menuDetails.Click += (_, _) => ShowSelectedDetails();
        menuOpen.Click += (_, _) => OpenSelectedLocation();
        menuCopyPath.Click += (_, _) => CopySelectedPath();
        menuCopyFailure.Click += (_, _) => CopySelectedFailure();
        menuDelete.Click += async (_, _) => await DeleteSelectedAsync();
        menuClear.Click += async (_, _) => await ClearCurrentCategoryAsync();
        menu.Opening += (_, e) =>
        {
            bool hasRecords = records.Count > 0;
            if (!hasRecords)
            {
                e.Cancel = true;
                return;
            }
            menuDetails.Enabled = SelectedManagerRecord() != null;
            menuOpen.Enabled = SelectedManagerRecord() != null;
            menuCopyPath.Enabled = SelectedManagerRecord() != null;
            menuCopyFailure.Enabled = !string.IsNullOrWhiteSpace(SelectedManagerRecord()?.FailureReason) || !string.IsNullOrWhiteSpace(SelectedManagerRecord()?.StatusMessage);
            menuDelete.Enabled = SelectedManagerRecord() != null;
            menuClear.Enabled = hasRecords;
        };
        list.DoubleClick += (_, _) => EnterSelectedCategory();
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                EnterSelectedCategory();
            }
            else if (e.KeyCode is Keys.Back or Keys.Escape && ReturnToCategoryMenu())
            {
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift)
            {
                e.Handled = e.SuppressKeyPress = true;
                ShowRecordMenu();
            }
        };
        dialog.SetCommandKeyHandler(keys =>
        {
            if ((keys == Keys.Apps || keys == (Keys.Shift | Keys.F10)) && list.Focused) return ShowRecordMenu();
            if (keys != Keys.Escape) return false;
            if (!ReturnToCategoryMenu()) dialog.Close();
            return true;
        });
        dialog.Shown += async (_, _) =>
        {
            list.Focus();
            refreshTimer.Start();
            if (_pendingDownloadResults.Count > 0)
            {
                await ShowNextPendingDownloadResultAsync(dialog);
                if (CanContinueDownloadManager()) await RefreshList();
                if (CanContinueDownloadManager()) list.Focus();
            }
        };
        dialog.FormClosed += (_, _) =>
        {
            dialogClosed = true;
            refreshTimer.Stop();
        };
        refreshTimer.Tick += async (_, _) => await RefreshList();
        dialog.Controls.AddRange([pending, list, clear, details, open, delete, close]);
        dialog.CancelButton = close;
        Hide();
        dialog.ShowDialog(this);
        if (!IsDisposed) BeginInvoke(new Action(Show));
    }

    // Repeat: a radio-only search presented through tab methods nothing has, called by nothing; built: .LiveCatalog SearchHaokanFromInlineBoxAsync.
#if NEVER_DEFINED_REPEAT
    private async Task HandleHaokanSearchAsync(string keyword)
    {
        keyword = keyword.Trim();
        if (keyword.Length == 0)
        {
            _haokanMode = HaokanBrowseMode.Search;
            _haokanTab.PresentBrowse();
            return;
        }
        int request = Interlocked.Increment(ref _haokanSearchRequestId);
        int login = Volatile.Read(ref _accountLoginGeneration);
        Task<LiveChannel[]> searchTask = Task.Run(() => RadioStationCatalog.Search(keyword,
            () => request != Volatile.Read(ref _haokanSearchRequestId) || login != Volatile.Read(ref _accountLoginGeneration) || _appClosing)
            .Select(RadioStationCatalog.Channel).ToArray());
        _haokanMode = HaokanBrowseMode.SearchResults;
        _haokanTab.BeginLoadingBrowse(presentVideoList: false);
        LiveChannel[] channels = await searchTask;
        if (request != Volatile.Read(ref _haokanSearchRequestId) || login != Volatile.Read(ref _accountLoginGeneration) || _appClosing
            || IsDisposed || Disposing || _haokanMode != HaokanBrowseMode.SearchResults) return;
        _haokanTab.PresentVideos(channels, categoryEnabled: false);
        Announce(channels.Length == 0 ? "没有搜索到" + keyword + "的内容。" : "已搜索到" + channels.Length + "个" + keyword + "相关结果。");
        if (channels.Length > 0) _haokanTab.FocusSearchResults(0);
    }
#endif
}
