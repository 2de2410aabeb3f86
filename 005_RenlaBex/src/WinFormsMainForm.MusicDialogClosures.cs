using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows.Forms;
using WinFormsKeys = System.Windows.Forms.Keys;

namespace RenlaBex
{
    public sealed partial class WinFormsMainForm : ThemedForm
    {
        // Repeat: closures of the music search dialogs; built: .SearchPages ShowMusicSearchDialogAsync (history), ShowMusicSearchBatchDeleteDialog, ShowMusicCategoryRecommendationsAsync, and the source/type/loop choice as ChangeMusicSourceFromCombo, ChangeMusicSearchTypeFromCombo and SetMusicLoopMode (.SearchPages).
#if NEVER_DEFINED_REPEAT
        private sealed partial class MusicSearchHistoryDialog
        {
            internal void OnDeleteClick(object a, EventArgs b)
            {
                if (!IsCurrent()) return;
                // SelectedIndex is -1 when nothing is selected. It can also point past records if
                // the list and records fall out of step, so both bounds are checked before
                // indexing.
                if (history.SelectedIndex < 0 || history.SelectedIndex >= records.Count) return;
                var keyword = records[history.SelectedIndex];
                form._dataStore.DeleteMusicSearchKeyword(keyword);
                // RefreshHistory runs after the delete so the list shows the store's new contents. Removing
                // the item locally would not do that.
                RefreshHistory();
                form.Announce("已删除搜索记录：" + keyword);
            }
            internal void OnBatchDeleteClick(object a, EventArgs b)
            {
                if (!IsCurrent()) return;
                form.ShowMusicSearchBatchDeleteDialog(dialog);
                RefreshHistory();
            }
            internal void OnClearWithConfirmationClick(object a, EventArgs b)
            {
                if (!IsCurrent()) return;
                // The confirmation box is modal, so the history owner or the dialog can change
                // while it is open. IsCurrent() is checked again after Yes before the history is
                // cleared.
                if (ThemedMessageBox.Show(dialog, "确定要清空搜索记录吗？", "清空搜索记录", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) == DialogResult.Yes && IsCurrent())
                {
                    form._dataStore.ClearMusicSearchHistory();
                    RefreshHistory();
                    form.Announce("搜索记录已清空。");
                }
            }
            internal void OnClearWithoutConfirmationClick(object a, EventArgs b)
            {
                if (!IsCurrent()) return;
                // This clears without asking. The guarded variant with a Yes/No prompt is OnClearWithConfirmationClick.
                form._dataStore.ClearMusicSearchHistory();
                RefreshHistory();
                form.Announce("搜索记录已清空。");
            }
            internal void OnShown(object a, EventArgs b)
            {
                input.Focus();
                input.SelectAll();
            }
        }

        private sealed class MusicSearchHistoryBatchDelete
        {
            public bool historyClosed;
            public WinFormsMainForm form;
            public string historyOwner;
            public int historyGeneration;
            public Form owner;
            public ThemedForm dialog;
            public AccessibleCheckList list;
            public List<string> records;
            public Func<int, bool> recordIndexFilter;
            public Func<int, string> recordSelector;
            internal void OnFormClosed(object a, FormClosedEventArgs b)
            {
                historyClosed = true;
            }
            /// <summary>
            /// This is true only while this history dialog is still open, still belongs to the
            /// current history owner and generation, and neither it nor its owner form is disposed
            /// or being disposed. Every action that writes to the store checks it first.
            /// </summary>
            internal bool IsCurrent()
            {
                return !historyClosed
                && form.IsSearchHistoryOwnerCurrent(historyOwner, historyGeneration)
                && !owner.IsDisposed
                && !owner.Disposing
                && !dialog.IsDisposed
                && !dialog.Disposing;
            }
            internal void OnCancelClick(object a, EventArgs b)
            {
                dialog.Close();
            }
            internal void OnSelectAllClick(object a, EventArgs b)
            {
                for (var index = 0; index < list.Items.Count; index++)
                    list.SetItemChecked(index, true);
            }
            internal void OnDeleteClick(object a, EventArgs b)
            {
                if (!IsCurrent()) return;
                // Only checked indices that fall inside records are kept. The ordinal hash set
                // merges duplicate keywords, so two equal checked rows count and delete as one.
                // For example, checking "a", "a" and "b" gives Count 2.
                var selected = list.CheckedIndices.Cast<int>().Where(recordIndexFilter ?? (recordIndexFilter = IsRecordIndex)).Select(recordSelector ?? (recordSelector = RecordAt)).ToHashSet(StringComparer.Ordinal);
                // When nothing valid is checked, the dialog stays open and the store is not
                // touched.
                if (selected.Count == 0)
                {
                    ThemedMessageBox.Show(dialog, "请先选择要删除的记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                    return;
                }
                // The dialog closes only after a successful delete. An empty selection returns
                // early and leaves the dialog open.
                form._dataStore.DeleteSearchRecords("music", selected);
                form.Announce("已删除 " + selected.Count + " 条搜索记录。");
                dialog.Close();
            }
            internal bool IsRecordIndex(int i)
            {
                return i >= 0 && i < records.Count;
            }
            internal string RecordAt(int i)
            {
                return records[i];
            }
        }

        private sealed class MusicSourceChooser
        {
            public ListBox list;
            public string[] values;
            public WinFormsMainForm form;
            public ThemedForm dialog;
            internal void ApplySelection()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= values.Length) return;
                // The source is normalized first, and then the search type is normalized against
                // the new source. Reversing these two lines would check the type against the old
                // source.
                form._selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(values[list.SelectedIndex]);
                form._selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(form._selectedMusicSource, form._selectedMusicSearchType);
                // The page is reset before saving and refreshing, so the refreshed list starts
                // from the reset page instead of the old page number.
                form.ResetMusicPageAfterSelectorChange();
                form.SaveMusicSettings(false);
                form.RefreshMusicControls();
                form.RefreshMusicList(false, false);
                dialog.Close();
            }
            internal void OnListDoubleClick(object a, EventArgs b)
            {
                ApplySelection();
            }
            internal void OnListKeyDown(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    ApplySelection();
                }
            }
            internal void OnShown(object a, EventArgs b)
            {
                list.Focus();
            }
        }

        private sealed class MusicSearchTypeChooser
        {
            public WinFormsMainForm form;
            public ListBox list;
            public string[] values;
            public ThemedForm dialog;
            internal bool IsCurrentType(string item)
            {
                // The list marks as current whichever item equals the normalized search type. A
                // raw stored value that normalizes to something else still matches the right row.
                return item == MusicClient.NormalizeSelectableMusicSearchType(form._selectedMusicSource, form._selectedMusicSearchType);
            }
            internal void ApplySelection()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= values.Length) return;
                form._selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(form._selectedMusicSource, values[list.SelectedIndex]);
                form.ResetMusicPageAfterSelectorChange();
                form.SaveMusicSettings(false);
                form.RefreshMusicControls();
                form.RefreshMusicList(false, false);
                dialog.Close();
            }
            internal void OnListDoubleClick(object a, EventArgs b)
            {
                ApplySelection();
            }
            internal void OnListKeyDown(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    ApplySelection();
                }
            }
            internal void OnShown(object a, EventArgs b)
            {
                list.Focus();
            }
        }

        private sealed class MusicLoopModeChooser
        {
            public WinFormsMainForm form;
            public ListBox list;
            public string[] values;
            public CommandKeyForm dialog;
            internal bool IsCurrentMode(string item)
            {
                return item == MusicClient.NormalizeMusicLoopMode(form._selectedMusicLoopMode);
            }
            internal void ApplySelection()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= values.Length) return;
                form.SetMusicLoopMode(values[list.SelectedIndex], "播放模式已保存：");
                dialog.Close();
            }
            internal void OnListDoubleClick(object a, EventArgs b)
            {
                ApplySelection();
            }
            internal void OnListKeyDown(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    ApplySelection();
                }
            }
            internal bool HandleDialogKey(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }
            internal void OnShown(object a, EventArgs b)
            {
                list.Focus();
            }
        }

        private sealed class MusicCategoryChooser
        {
            public ListBox list;
            public string[] labels;
            public CommandKeyForm dialog;
            public WinFormsMainForm form;
            internal void OpenSelected()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= labels.Length) return;
                var label = labels[list.SelectedIndex];
                // The chooser closes before the results are shown, so the results view does not
                // open underneath this modal dialog.
                dialog.Close();
                form.ShowMusicPresetPlaylistResults(
                    "分类推荐：" + label,
                    MusicClient.MusicPlatformCategoryEntries(form._selectedMusicSource, label),
                    "当前分类暂无可用的平台歌单。");
            }
            internal void OnListDoubleClick(object a, EventArgs b)
            {
                OpenSelected();
            }
            internal void OnListKeyDown(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    OpenSelected();
                }
            }
            internal bool HandleDialogKey(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }
            internal void OnShown(object a, EventArgs b)
            {
                list.Focus();
            }
        }
#endif

        // Repeat: closures of the single episode download; built: .EpisodeActions DownloadSelectedEpisodeAsync.
#if NEVER_DEFINED_REPEAT
        private sealed class EpisodeDownload
        {
            internal WinFormsMainForm form;
            internal UserSession owner;
            internal int accountGeneration;
            internal int searchGeneration;
            internal SourceLine source;
            internal string detailUrl;
            internal string videoTitle;
            internal int episodeIndex;
            internal Episode episode;
            internal ThemedForm progressDialog;
            internal Label state;
            internal System.Windows.Forms.ProgressBar progress;
            internal Label detail;
            internal CancellationTokenSource downloadCancellation;
            internal bool backgrounded;
            internal int lastAnnouncedPercent;
            internal EpisodeDownloadRequest downloadRequest;
            internal List<(Episode Episode, string Id)> downloadCandidates;
            internal bool finished;
            internal Button close;
            internal bool started;
            internal Action markBackgroundedAction;
            internal Action startAction;
            internal bool IsAccountCurrent()
            {
                // This is false once the app is closing or the form is gone. When a user started
                // the download, it is also false after any re-login, seen through a changed login
                // generation, or a change of user name, compared case-insensitively. A null owner
                // skips the account check.
                return !form._appClosing && !form.IsDisposed && !form.Disposing && (owner is null || accountGeneration == Volatile.Read(in form._accountLoginGeneration) && string.Equals(owner.Username, form._userSession?.Username, StringComparison.OrdinalIgnoreCase));
            }
            internal bool IsEpisodeCurrent()
            {
                // Beyond the account check, the episode must still be the one on screen: the same
                // search request, the same source object, the same detail URL and title, and the
                // same episode at the same in-range index.
                return IsAccountCurrent()
                    && searchGeneration == form._videoSearchRequestId
                    && ReferenceEquals(source, form._currentSource)
                    && string.Equals(detailUrl, form._currentDetailUrl, StringComparison.Ordinal)
                    && string.Equals(videoTitle, form._currentVideoTitle, StringComparison.Ordinal)
                    && episodeIndex >= 0 && episodeIndex < source.Episodes.Count && source.Episodes[episodeIndex] == episode;
            }
            internal void ReportProgress(string message, int percent, long downloaded, long total, long speed, long remaining)
            {
                // The percent is clamped to 0..100 before it reaches the ProgressBar, whose Value
                // setter throws outside its range. For example, 130 shows as 100 and -5 shows as
                // 0.
                var value = Math.Max(0, Math.Min(100, percent));
                if (progressDialog.IsDisposed) return;
                state.Text = message;
                progress.Value = value;
                // With a known total the text reads "downloaded / total". With only a byte count
                // it shows that count alone. With neither it is empty and the separator is
                // dropped.
                var size = total > 0 ? Utils.FormatBytes(downloaded) + " / " + Utils.FormatBytes(total) : downloaded > 0 ? Utils.FormatBytes(downloaded) : "";
                var speedText = speed > 0 ? "，速度 " + Utils.FormatBytes(speed) + "/秒" : "";
                // The remaining time is in milliseconds and shown as minutes:seconds. For example,
                // 125000 ms becomes "02:05".
                var remainingText = remaining > 0 ? "，剩余约 " + TimeSpan.FromMilliseconds(remaining).ToString("mm\\:ss", CultureInfo.InvariantCulture) : "";
                var summary = value + "%" + (size.Length > 0 ? "，" + size : "") + speedText + remainingText;
                detail.Text = summary;
                detail.AccessibleName = "下载明细：" + summary;
                progress.AccessibleName = "下载进度 " + value + "%";
            }

            internal async Task RunDownloadAsync()
            {
                var keepOpen = false;
                try
                {
                    if (IsAccountCurrent() && !downloadCancellation.IsCancellationRequested)
                    {
                        ReportProgress("正在解析下载地址：" + episode.Name, 0, 0, 0, 0, 0);
                        // The VIP prompt is owned by the main form when the dialog was sent to the
                        // background or already disposed. Otherwise the progress dialog owns it.
                        var vip = await form.EnsureVipForPlaybackOrDownloadAsync(backgrounded || progressDialog.IsDisposed ? form : progressDialog);
                        if (IsAccountCurrent() && !downloadCancellation.IsCancellationRequested)
                        {
                            if (!vip)
                            {
                                // keepOpen stops the finally block from closing the dialog, so the
                                // VIP message stays readable.
                                keepOpen = true;
                                ReportProgress("下载失败：" + episode.Name, 0, 0, 0, 0, 0);
                                detail.Text = "您还未开通 VIP，请联系开发者。";
                                form.Announce(detail.Text);
                            }
                            else
                            {
                                var result = await form.DownloadEpisodeItemWithFallbackAsync(episode, episodeIndex, OnDownloadProgress, downloadCancellation.Token, downloadRequest, downloadCandidates);
                                if (IsAccountCurrent())
                                {
                                    if (backgrounded || progressDialog.IsDisposed)
                                    {
                                        // A canceled download is not reported. Other background
                                        // results are queued for later display instead of shown as
                                        // a dialog.
                                        if (!WinFormsMainForm.IsCanceledDownloadResult(result))
                                            form.QueueBackgroundDownloadResult(result.Success ? "下载成功" : "下载失败", WinFormsMainForm.BuildSingleDownloadResultMessage("剧集", episode.Name, result), result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning, null);
                                    }
                                    else if (result.Success)
                                    {
                                        var info = new FileInfo(result.FilePath);
                                        ReportProgress("下载完成：" + episode.Name, 100, info.Exists ? info.Length : 0, info.Exists ? info.Length : 0, 0, 0);
                                        form.Announce("下载完成：" + result.FilePath);
                                        WinFormsMainForm.ShowSingleDownloadResult(progressDialog, "剧集", episode.Name, result);
                                    }
                                    else if (!WinFormsMainForm.IsCanceledDownloadResult(result))
                                    {
                                        // On failure the bar keeps its last value rather than
                                        // dropping to zero.
                                        ReportProgress("下载失败：" + episode.Name, progress.Value, 0, 0, 0, 0);
                                        detail.Text = WinFormsMainForm.SanitizeDownloadFailureReason(result.ErrorMessage);
                                        form.Announce("下载失败：" + detail.Text);
                                        WinFormsMainForm.ShowSingleDownloadResult(progressDialog, "剧集", episode.Name, result);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested || !IsAccountCurrent())
                {
                }
                finally
                {
                    // finished is set before the dialog is closed, so the FormClosing handler OnFormClosing
                    // lets this close through instead of cancelling it.
                    finished = true;
                    form._downloadRunning = false;
                    // The shared cancellation slot is cleared before this source is disposed, so
                    // no other code reaches a disposed source through the form.
                    form.ClearActiveDownloadCancellation(downloadCancellation);
                    downloadCancellation.Dispose();
                    if (!progressDialog.IsDisposed)
                    {
                        close.Enabled = true;
                        if (IsAccountCurrent())
                            close.Focus();
                        // The dialog closes itself unless it was backgrounded, or unless a message
                        // must stay visible and the download is still current.
                        if (!backgrounded && (!keepOpen || !IsAccountCurrent()))
                            progressDialog.Close();
                    }
                }
            }
            internal void OnDownloadProgress(int percent, long downloaded, long total, long speed, long remaining)
            {
                // Progress callbacks can arrive off the UI thread, so the controls are updated
                // through RunOnUi.
                form.RunOnUi(() =>
                {
                    if (!IsAccountCurrent() || downloadCancellation.IsCancellationRequested) return;
                    ReportProgress("正在下载：" + episode.Name, percent, downloaded, total, speed, remaining);
                    // The passive status is set only when the percent changes. Many callbacks at
                    // the same percent then produce one announcement.
                    if (percent != lastAnnouncedPercent)
                    {
                        lastAnnouncedPercent = percent;
                        form.SetPassiveStatus("正在下载 " + episode.Name + " " + percent + "%");
                    }
                });
            }
            internal void OnCloseClick(object a, EventArgs b)
            {
                progressDialog.Close();
            }
            internal void OnBackgroundClick(object a, EventArgs b)
            {
                form.MoveDownloadToBackground(progressDialog, markBackgroundedAction ?? (markBackgroundedAction = MarkBackgrounded));
            }
            internal void MarkBackgrounded()
            {
                backgrounded = true;
            }
            internal void OnFormClosing(object a, FormClosingEventArgs e)
            {
                // While running in the foreground, a user close is refused. Only an application
                // shutdown cancels the download, and it lets the close proceed.
                if (!finished && !backgrounded)
                {
                    if (form.IsApplicationShutdownClose(e.CloseReason))
                    {
                        // Cancel can throw if the source has already been disposed. That is
                        // ignored here because the form is closing anyway.
                        try { downloadCancellation.Cancel(); }
                        catch { }
                    }
                    else
                    {
                        e.Cancel = true;
                        form.Announce("正在下载，请等待完成。");
                    }
                }
            }
            internal void OnShown(object a, EventArgs b)
            {
                // The Shown handler can run again, so started makes sure the download begins only
                // once.
                if (started) return;
                started = true;
                progressDialog.Activate();
                progressDialog.Refresh();
                // The start is deferred with BeginInvoke so the dialog can finish painting before
                // work begins.
                progressDialog.BeginInvoke(startAction ?? (startAction = StartAfterDelay));
            }
            internal async void StartAfterDelay()
            {
                // The short delay gives the screen reader time to read the new dialog before the
                // first progress update.
                await Task.Delay(100);
                await RunDownloadAsync();
            }
        }

        private sealed class EpisodeDownloadProgressUpdate
        {
            internal int percent;
            internal long downloaded;
            internal long total;
            internal long speed;
            internal long remaining;
            internal EpisodeDownload download;
            internal void Apply()
            {
                // This repeats the guard and announcement logic of the lambda in OnDownloadProgress, for the same
                // progress values held in fields.
                if (!download.IsAccountCurrent() || download.downloadCancellation.IsCancellationRequested) return;
                download.ReportProgress("正在下载：" + download.episode.Name, percent, downloaded, total, speed, remaining);
                if (percent != download.lastAnnouncedPercent)
                {
                    download.lastAnnouncedPercent = percent;
                    download.form.SetPassiveStatus("正在下载 " + download.episode.Name + " " + percent + "%");
                }
            }
        }
#endif

        private sealed class MusicPlaybackRequestScope
        {
            internal WinFormsMainForm form;
            internal int owner;
            internal int request;
            internal MusicSong song;
            internal bool IsCurrent()
            {
                // The quality choice counts only while the same login generation, the same
                // playback request and the same song object are current and music is playing.
                return !form.IsDisposed && !form._appClosing && owner == Volatile.Read(ref form._accountLoginGeneration) && request == form._musicPlaybackRequestId && ReferenceEquals(song, form._currentMusicSong) && form._currentPlaybackIsMusic;
            }
        }

        // Repeat: closures of the music quality dialog, playback resolve, lyrics and AI analysis submit; built: .MusicSongs ShowMusicPlaybackQualityAsync and PlayMusicSongAsync, .MusicLyricsDownload ShowMusicLyricsAsync and ShowMusicAnalysisSubmitDialog.
#if NEVER_DEFINED_REPEAT
        private sealed class MusicQualityDialog
        {
            internal ListBox list;
            internal int selected;
            internal ThemedForm dialog;
            internal List<MusicQuality> qualities;
            internal MusicPlaybackRequestScope request;
            internal void AcceptSelection()
            {
                // Selection is ignored once the playback is stale, or when nothing is selected.
                // That keeps selected unset, and SavePreference indexes qualities with it.
                if (!request.IsCurrent() || list.SelectedIndex < 0) return;
                selected = list.SelectedIndex;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            internal void OnPlayClick(object a, EventArgs b)
            {
                AcceptSelection();
            }
            internal void OnListDoubleClick(object a, EventArgs b)
            {
                AcceptSelection();
            }
            internal void SavePreference()
            {
                // This must run only after AcceptSelection has stored a valid index. The preference is saved
                // per song source.
                MusicQualityPreference.Save(request.form._dataStore.DataDir, request.song.Source, qualities[selected]);
            }
        }

        private sealed class MusicPlaybackResolve
        {
            internal WinFormsMainForm form;
            internal int playbackGeneration;
            internal int requestId;
            internal long playlistRevision;
            internal MusicPageState page;
            internal UserSession owner;
            internal int accountGeneration;
            internal CancellationTokenSource resolving;
            internal string playUrl;
            internal CancellationTokenSource cts;
            internal MusicQuality selectedQuality;
            internal bool IsCurrent()
            {
                // The request is stale if the playback generation or request id has moved on, or
                // the personal playlist has been edited since the request started.
                if (!form.IsCurrentPlaybackRequest(playbackGeneration) || form.IsDisposed || form.Disposing || requestId != form._musicPlaybackRequestId || playlistRevision != form.PersonalPlaylistRevision(page.PersonalPlaylistId))
                    return false;
                if (owner is not null && (accountGeneration != Volatile.Read(in form._accountLoginGeneration) || !string.Equals(owner.Username, form._userSession?.Username, StringComparison.OrdinalIgnoreCase)))
                    return false;
                // When a resolve token exists, it must still be the form's active one and not
                // canceled. A newer resolve replaces it.
                return resolving is null || (!resolving.IsCancellationRequested && ReferenceEquals(form._musicPlaybackResolveCts, resolving));
            }
            internal Task<string> ResolveMediaUrlAsync()
            {
                // The last argument tells the resolver whether an explicit quality was chosen.
                return form._musicClient.ResolveMusicMediaUrlAsync(playUrl, cts.Token, selectedQuality is not null);
            }
        }

        private sealed class MusicLyricsDialog
        {
            internal bool lyricsRequestActive;
            internal CancellationTokenSource lyricsCts;
            internal CommandKeyForm dialog;
            internal TextBox text;
            internal WinFormsMainForm form;
            internal MusicSong song;
            internal void CancelRequest()
            {
                // The flag is cleared before cancelling, so a result that arrives late is dropped
                // even if cancellation does not stop the request.
                lyricsRequestActive = false;
                try { lyricsCts.Cancel(); }
                catch { }
            }
            internal void OnCloseClick(object a, EventArgs b)
            {
                dialog.Close();
            }
            internal void OnCopyClick(object a, EventArgs b)
            {
                // The placeholder text is not copied. Copying is refused until real lyrics or an
                // error message are present.
                if (string.IsNullOrWhiteSpace(text.Text) || text.Text == "正在读取歌词")
                {
                    form.Announce("歌词还在读取，请稍后再复制。");
                    return;
                }
                form.CopyTextToClipboard(text.Text, "歌词已复制。", dialog);
            }
            internal bool HandleDialogKey(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }
            internal void OnFormClosed(object a, FormClosedEventArgs b)
            {
                CancelRequest();
            }
            internal async void OnShown(object a, EventArgs b)
            {
                text.Focus();
                try
                {
                    var lyrics = await form._musicClient.GetLyricsAsync(song, lyricsCts.Token);
                    // The dialog may have closed while the request was awaited, so state is
                    // checked again before the text box is touched.
                    if (!lyricsRequestActive || lyricsCts.IsCancellationRequested || dialog.IsDisposed || dialog.Disposing) return;
                    text.Text = string.IsNullOrWhiteSpace(lyrics) ? "没找到这首歌的歌词。" : lyrics;
                    text.SelectionStart = 0;
                }
                catch (OperationCanceledException) when (lyricsCts.IsCancellationRequested || !lyricsRequestActive)
                {
                }
                catch (Exception ex)
                {
                    // The error is shown only when the dialog is still open and the request was
                    // not cancelled.
                    if (!lyricsRequestActive || lyricsCts.IsCancellationRequested || dialog.IsDisposed || dialog.Disposing) return;
                    text.Text = "读取歌词失败：" + ex.Message;
                    text.SelectionStart = 0;
                }
            }
        }

        private sealed partial class MusicAnalysisSubmitDialog
        {
            internal System.Windows.Forms.Timer autoCloseTimer;
            internal CommandKeyForm dialog;
            internal Label state;
            internal Button ok;
            internal WinFormsMainForm form;
            internal MusicSong song;
            internal TaskCompletionSource<bool> submitDialogClosed;
            internal bool submitStarted;
            internal Action startSubmitAction;
            internal void OnAutoCloseTick(object a, EventArgs b)
            {
                // The timer is stopped first so it cannot tick again and call Close on a dialog
                // that is closing.
                autoCloseTimer.Stop();
                if (!dialog.IsDisposed)
                    dialog.Close();
            }
            internal void SetState(string message, bool allowClose)
            {
                if (dialog.IsDisposed) return;
                state.Text = message;
                state.AccessibleName = "AI分析提交，" + message;
                // The OK button is enabled only when closing is allowed, and it takes focus then
                // so the result can be dismissed at once.
                ok.Enabled = allowClose;
                if (allowClose)
                    ok.Focus();
            }
            internal void OnOkClick(object a, EventArgs b)
            {
                dialog.Close();
            }
            internal void OnShown(object a, EventArgs b)
            {
                // This guard makes the submission start once even if the handler fires again. The
                // start is deferred with BeginInvoke until the dialog is shown.
                if (submitStarted) return;
                submitStarted = true;
                dialog.BeginInvoke(startSubmitAction ?? (startSubmitAction = StartSubmit));
            }

            internal async void StartSubmit() => await RunSubmitAsync();
        }
#endif

        /// <summary>
        /// True while the login and the music playback request a caller captured are still current
        /// and music is playing.
        /// </summary>
        private bool IsCurrentPlaybackRequest(int owner, int request) =>
            new MusicPlaybackRequestScope { form = this, owner = owner, request = request, song = _currentMusicSong }.IsCurrent();
    }
}
