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
        private sealed partial class na
        {
            internal void frv(object a, EventArgs b)
            {
                if (!frm()) return;
                // SelectedIndex is -1 when nothing is selected. It can also point past records if
                // the list and records fall out of step, so both bounds are checked before
                // indexing.
                if (history.SelectedIndex < 0 || history.SelectedIndex >= records.Count) return;
                var keyword = records[history.SelectedIndex];
                frj._dataStore.DeleteMusicSearchKeyword(keyword);
                // frn runs after the delete so the list shows the store's new contents. Removing
                // the item locally would not do that.
                frn();
                frj.Announce("已删除搜索记录：" + keyword);
            }
            internal void frw(object a, EventArgs b)
            {
                if (!frm()) return;
                frj.ShowMusicSearchBatchDeleteDialog(dialog);
                frn();
            }
            internal void frx(object a, EventArgs b)
            {
                if (!frm()) return;
                // The confirmation box is modal, so the history owner or the dialog can change
                // while it is open. frm() is checked again after Yes before the history is
                // cleared.
                if (ThemedMessageBox.Show(dialog, "确定要清空搜索记录吗？", "清空搜索记录", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) == DialogResult.Yes && frm())
                {
                    frj._dataStore.ClearMusicSearchHistory();
                    frn();
                    frj.Announce("搜索记录已清空。");
                }
            }
            internal void fry(object a, EventArgs b)
            {
                if (!frm()) return;
                // This clears without asking. The guarded variant with a Yes/No prompt is frx.
                frj._dataStore.ClearMusicSearchHistory();
                frn();
                frj.Announce("搜索记录已清空。");
            }
            internal void frz(object a, EventArgs b)
            {
                input.Focus();
                input.SelectAll();
            }
        }

        private sealed class nb
        {
            public bool historyClosed;
            public WinFormsMainForm fsa;
            public string historyOwner;
            public int historyGeneration;
            public Form owner;
            public ThemedForm dialog;
            public AccessibleCheckList list;
            public List<string> records;
            public Func<int, bool> fsb;
            public Func<int, string> fsc;
            internal void fsd(object a, FormClosedEventArgs b)
            {
                historyClosed = true;
            }
            /// <summary>
            /// This is true only while this history dialog is still open, still belongs to the
            /// current history owner and generation, and neither it nor its owner form is disposed
            /// or being disposed. Every action that writes to the store checks it first.
            /// </summary>
            internal bool fse()
            {
                return !historyClosed
                && fsa.IsSearchHistoryOwnerCurrent(historyOwner, historyGeneration)
                && !owner.IsDisposed
                && !owner.Disposing
                && !dialog.IsDisposed
                && !dialog.Disposing;
            }
            internal void fsf(object a, EventArgs b)
            {
                dialog.Close();
            }
            internal void fsg(object a, EventArgs b)
            {
                for (var index = 0; index < list.Items.Count; index++)
                    list.SetItemChecked(index, true);
            }
            internal void fsh(object a, EventArgs b)
            {
                if (!fse()) return;
                // Only checked indices that fall inside records are kept. The ordinal hash set
                // merges duplicate keywords, so two equal checked rows count and delete as one.
                // For example, checking "a", "a" and "b" gives Count 2.
                var selected = list.CheckedIndices.Cast<int>().Where(fsb ?? (fsb = fsi)).Select(fsc ?? (fsc = fsj)).ToHashSet(StringComparer.Ordinal);
                // When nothing valid is checked, the dialog stays open and the store is not
                // touched.
                if (selected.Count == 0)
                {
                    ThemedMessageBox.Show(dialog, "请先选择要删除的记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                    return;
                }
                // The dialog closes only after a successful delete. An empty selection returns
                // early and leaves the dialog open.
                fsa._dataStore.DeleteSearchRecords("music", selected);
                fsa.Announce("已删除 " + selected.Count + " 条搜索记录。");
                dialog.Close();
            }
            internal bool fsi(int i)
            {
                return i >= 0 && i < records.Count;
            }
            internal string fsj(int i)
            {
                return records[i];
            }
        }

        private sealed class nc
        {
            public ListBox list;
            public string[] values;
            public WinFormsMainForm fsk;
            public ThemedForm dialog;
            internal void fsl()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= values.Length) return;
                // The source is normalized first, and then the search type is normalized against
                // the new source. Reversing these two lines would check the type against the old
                // source.
                fsk._selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(values[list.SelectedIndex]);
                fsk._selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(fsk._selectedMusicSource, fsk._selectedMusicSearchType);
                // The page is reset before saving and refreshing, so the refreshed list starts
                // from the reset page instead of the old page number.
                fsk.ResetMusicPageAfterSelectorChange();
                fsk.SaveMusicSettings(false);
                fsk.RefreshMusicControls();
                fsk.RefreshMusicList(false, false);
                dialog.Close();
            }
            internal void fsm(object a, EventArgs b)
            {
                fsl();
            }
            internal void fsn(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    fsl();
                }
            }
            internal void fso(object a, EventArgs b)
            {
                list.Focus();
            }
        }

        private sealed class nd
        {
            public WinFormsMainForm fsp;
            public ListBox list;
            public string[] values;
            public ThemedForm dialog;
            internal bool fsq(string item)
            {
                // The list marks as current whichever item equals the normalized search type. A
                // raw stored value that normalizes to something else still matches the right row.
                return item == MusicClient.NormalizeSelectableMusicSearchType(fsp._selectedMusicSource, fsp._selectedMusicSearchType);
            }
            internal void fsr()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= values.Length) return;
                fsp._selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(fsp._selectedMusicSource, values[list.SelectedIndex]);
                fsp.ResetMusicPageAfterSelectorChange();
                fsp.SaveMusicSettings(false);
                fsp.RefreshMusicControls();
                fsp.RefreshMusicList(false, false);
                dialog.Close();
            }
            internal void fss(object a, EventArgs b)
            {
                fsr();
            }
            internal void fst(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    fsr();
                }
            }
            internal void fsu(object a, EventArgs b)
            {
                list.Focus();
            }
        }

        private sealed class ne
        {
            public WinFormsMainForm fsv;
            public ListBox list;
            public string[] values;
            public CommandKeyForm dialog;
            internal bool fsw(string item)
            {
                return item == MusicClient.NormalizeMusicLoopMode(fsv._selectedMusicLoopMode);
            }
            internal void fsx()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= values.Length) return;
                fsv.SetMusicLoopMode(values[list.SelectedIndex], "播放模式已保存：");
                dialog.Close();
            }
            internal void fsy(object a, EventArgs b)
            {
                fsx();
            }
            internal void fsz(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    fsx();
                }
            }
            internal bool fta(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }
            internal void ftb(object a, EventArgs b)
            {
                list.Focus();
            }
        }

        private sealed class nf
        {
            public ListBox list;
            public string[] labels;
            public CommandKeyForm dialog;
            public WinFormsMainForm ftc;
            internal void ftd()
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= labels.Length) return;
                var label = labels[list.SelectedIndex];
                // The chooser closes before the results are shown, so the results view does not
                // open underneath this modal dialog.
                dialog.Close();
                ftc.ShowMusicPresetPlaylistResults(
                    "分类推荐：" + label,
                    MusicClient.MusicPlatformCategoryEntries(ftc._selectedMusicSource, label),
                    "当前分类暂无可用的平台歌单。");
            }
            internal void fte(object a, EventArgs b)
            {
                ftd();
            }
            internal void ftf(object a, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    ftd();
                }
            }
            internal bool ftg(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }
            internal void fth(object a, EventArgs b)
            {
                list.Focus();
            }
        }
#endif

        // Repeat: closures of the single episode download; built: .EpisodeActions DownloadSelectedEpisodeAsync.
#if NEVER_DEFINED_REPEAT
        private sealed class nh
        {
            internal WinFormsMainForm ftj;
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
            internal Action ftk;
            internal Action ftl;
            internal bool ftm()
            {
                // This is false once the app is closing or the form is gone. When a user started
                // the download, it is also false after any re-login, seen through a changed login
                // generation, or a change of user name, compared case-insensitively. A null owner
                // skips the account check.
                return !ftj._appClosing && !ftj.IsDisposed && !ftj.Disposing && (owner is null || accountGeneration == Volatile.Read(in ftj._accountLoginGeneration) && string.Equals(owner.Username, ftj._userSession?.Username, StringComparison.OrdinalIgnoreCase));
            }
            internal bool ftn()
            {
                // Beyond the account check, the episode must still be the one on screen: the same
                // search request, the same source object, the same detail URL and title, and the
                // same episode at the same in-range index.
                return ftm()
                    && searchGeneration == ftj._videoSearchRequestId
                    && ReferenceEquals(source, ftj._currentSource)
                    && string.Equals(detailUrl, ftj._currentDetailUrl, StringComparison.Ordinal)
                    && string.Equals(videoTitle, ftj._currentVideoTitle, StringComparison.Ordinal)
                    && episodeIndex >= 0 && episodeIndex < source.Episodes.Count && source.Episodes[episodeIndex] == episode;
            }
            internal void fto(string message, int percent, long downloaded, long total, long speed, long remaining)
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

            internal async Task ftp()
            {
                var keepOpen = false;
                try
                {
                    if (ftm() && !downloadCancellation.IsCancellationRequested)
                    {
                        fto("正在解析下载地址：" + episode.Name, 0, 0, 0, 0, 0);
                        // The VIP prompt is owned by the main form when the dialog was sent to the
                        // background or already disposed. Otherwise the progress dialog owns it.
                        var vip = await ftj.EnsureVipForPlaybackOrDownloadAsync(backgrounded || progressDialog.IsDisposed ? ftj : progressDialog);
                        if (ftm() && !downloadCancellation.IsCancellationRequested)
                        {
                            if (!vip)
                            {
                                // keepOpen stops the finally block from closing the dialog, so the
                                // VIP message stays readable.
                                keepOpen = true;
                                fto("下载失败：" + episode.Name, 0, 0, 0, 0, 0);
                                detail.Text = "您还未开通 VIP，请联系开发者。";
                                ftj.Announce(detail.Text);
                            }
                            else
                            {
                                var result = await ftj.DownloadEpisodeItemWithFallbackAsync(episode, episodeIndex, ftq, downloadCancellation.Token, downloadRequest, downloadCandidates);
                                if (ftm())
                                {
                                    if (backgrounded || progressDialog.IsDisposed)
                                    {
                                        // A canceled download is not reported. Other background
                                        // results are queued for later display instead of shown as
                                        // a dialog.
                                        if (!WinFormsMainForm.IsCanceledDownloadResult(result))
                                            ftj.QueueBackgroundDownloadResult(result.Success ? "下载成功" : "下载失败", WinFormsMainForm.BuildSingleDownloadResultMessage("剧集", episode.Name, result), result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning, null);
                                    }
                                    else if (result.Success)
                                    {
                                        var info = new FileInfo(result.FilePath);
                                        fto("下载完成：" + episode.Name, 100, info.Exists ? info.Length : 0, info.Exists ? info.Length : 0, 0, 0);
                                        ftj.Announce("下载完成：" + result.FilePath);
                                        WinFormsMainForm.ShowSingleDownloadResult(progressDialog, "剧集", episode.Name, result);
                                    }
                                    else if (!WinFormsMainForm.IsCanceledDownloadResult(result))
                                    {
                                        // On failure the bar keeps its last value rather than
                                        // dropping to zero.
                                        fto("下载失败：" + episode.Name, progress.Value, 0, 0, 0, 0);
                                        detail.Text = WinFormsMainForm.SanitizeDownloadFailureReason(result.ErrorMessage);
                                        ftj.Announce("下载失败：" + detail.Text);
                                        WinFormsMainForm.ShowSingleDownloadResult(progressDialog, "剧集", episode.Name, result);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested || !ftm())
                {
                }
                finally
                {
                    // finished is set before the dialog is closed, so the FormClosing handler ftu
                    // lets this close through instead of cancelling it.
                    finished = true;
                    ftj._downloadRunning = false;
                    // The shared cancellation slot is cleared before this source is disposed, so
                    // no other code reaches a disposed source through the form.
                    ftj.ClearActiveDownloadCancellation(downloadCancellation);
                    downloadCancellation.Dispose();
                    if (!progressDialog.IsDisposed)
                    {
                        close.Enabled = true;
                        if (ftm())
                            close.Focus();
                        // The dialog closes itself unless it was backgrounded, or unless a message
                        // must stay visible and the download is still current.
                        if (!backgrounded && (!keepOpen || !ftm()))
                            progressDialog.Close();
                    }
                }
            }
            internal void ftq(int percent, long downloaded, long total, long speed, long remaining)
            {
                // Progress callbacks can arrive off the UI thread, so the controls are updated
                // through RunOnUi.
                ftj.RunOnUi(() =>
                {
                    if (!ftm() || downloadCancellation.IsCancellationRequested) return;
                    fto("正在下载：" + episode.Name, percent, downloaded, total, speed, remaining);
                    // The passive status is set only when the percent changes. Many callbacks at
                    // the same percent then produce one announcement.
                    if (percent != lastAnnouncedPercent)
                    {
                        lastAnnouncedPercent = percent;
                        ftj.SetPassiveStatus("正在下载 " + episode.Name + " " + percent + "%");
                    }
                });
            }
            internal void ftr(object a, EventArgs b)
            {
                progressDialog.Close();
            }
            internal void fts(object a, EventArgs b)
            {
                ftj.MoveDownloadToBackground(progressDialog, ftk ?? (ftk = ftt));
            }
            internal void ftt()
            {
                backgrounded = true;
            }
            internal void ftu(object a, FormClosingEventArgs e)
            {
                // While running in the foreground, a user close is refused. Only an application
                // shutdown cancels the download, and it lets the close proceed.
                if (!finished && !backgrounded)
                {
                    if (ftj.IsApplicationShutdownClose(e.CloseReason))
                    {
                        // Cancel can throw if the source has already been disposed. That is
                        // ignored here because the form is closing anyway.
                        try { downloadCancellation.Cancel(); }
                        catch { }
                    }
                    else
                    {
                        e.Cancel = true;
                        ftj.Announce("正在下载，请等待完成。");
                    }
                }
            }
            internal void ftv(object a, EventArgs b)
            {
                // The Shown handler can run again, so started makes sure the download begins only
                // once.
                if (started) return;
                started = true;
                progressDialog.Activate();
                progressDialog.Refresh();
                // The start is deferred with BeginInvoke so the dialog can finish painting before
                // work begins.
                progressDialog.BeginInvoke(ftl ?? (ftl = ftw));
            }
            internal async void ftw()
            {
                // The short delay gives the screen reader time to read the new dialog before the
                // first progress update.
                await Task.Delay(100);
                await ftp();
            }
        }

        private sealed class ni
        {
            internal int percent;
            internal long downloaded;
            internal long total;
            internal long speed;
            internal long remaining;
            internal nh ftx;
            internal void fty()
            {
                // This repeats the guard and announcement logic of the lambda in ftq, for the same
                // progress values held in fields.
                if (!ftx.ftm() || ftx.downloadCancellation.IsCancellationRequested) return;
                ftx.fto("正在下载：" + ftx.episode.Name, percent, downloaded, total, speed, remaining);
                if (percent != ftx.lastAnnouncedPercent)
                {
                    ftx.lastAnnouncedPercent = percent;
                    ftx.ftj.SetPassiveStatus("正在下载 " + ftx.episode.Name + " " + percent + "%");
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
        private sealed class no
        {
            internal ListBox list;
            internal int selected;
            internal ThemedForm dialog;
            internal List<MusicQuality> qualities;
            internal MusicPlaybackRequestScope fug;
            internal void fuh()
            {
                // Selection is ignored once the playback is stale, or when nothing is selected.
                // That keeps selected unset, and fuk indexes qualities with it.
                if (!fug.IsCurrent() || list.SelectedIndex < 0) return;
                selected = list.SelectedIndex;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            internal void fui(object a, EventArgs b)
            {
                fuh();
            }
            internal void fuj(object a, EventArgs b)
            {
                fuh();
            }
            internal void fuk()
            {
                // This must run only after fuh has stored a valid index. The preference is saved
                // per song source.
                MusicQualityPreference.Save(fug.form._dataStore.DataDir, fug.song.Source, qualities[selected]);
            }
        }

        private sealed class np
        {
            internal WinFormsMainForm ful;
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
            internal bool fum()
            {
                // The request is stale if the playback generation or request id has moved on, or
                // the personal playlist has been edited since the request started.
                if (!ful.IsCurrentPlaybackRequest(playbackGeneration) || ful.IsDisposed || ful.Disposing || requestId != ful._musicPlaybackRequestId || playlistRevision != ful.PersonalPlaylistRevision(page.PersonalPlaylistId))
                    return false;
                if (owner is not null && (accountGeneration != Volatile.Read(in ful._accountLoginGeneration) || !string.Equals(owner.Username, ful._userSession?.Username, StringComparison.OrdinalIgnoreCase)))
                    return false;
                // When a resolve token exists, it must still be the form's active one and not
                // canceled. A newer resolve replaces it.
                return resolving is null || (!resolving.IsCancellationRequested && ReferenceEquals(ful._musicPlaybackResolveCts, resolving));
            }
            internal Task<string> fun()
            {
                // The last argument tells the resolver whether an explicit quality was chosen.
                return ful._musicClient.ResolveMusicMediaUrlAsync(playUrl, cts.Token, selectedQuality is not null);
            }
        }

        private sealed class nr
        {
            internal bool lyricsRequestActive;
            internal CancellationTokenSource lyricsCts;
            internal CommandKeyForm dialog;
            internal TextBox text;
            internal WinFormsMainForm fup;
            internal MusicSong song;
            internal void fuq()
            {
                // The flag is cleared before cancelling, so a result that arrives late is dropped
                // even if cancellation does not stop the request.
                lyricsRequestActive = false;
                try { lyricsCts.Cancel(); }
                catch { }
            }
            internal void fur(object a, EventArgs b)
            {
                dialog.Close();
            }
            internal void fus(object a, EventArgs b)
            {
                // The placeholder text is not copied. Copying is refused until real lyrics or an
                // error message are present.
                if (string.IsNullOrWhiteSpace(text.Text) || text.Text == "正在读取歌词")
                {
                    fup.Announce("歌词还在读取，请稍后再复制。");
                    return;
                }
                fup.CopyTextToClipboard(text.Text, "歌词已复制。", dialog);
            }
            internal bool fut(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }
            internal void fuu(object a, FormClosedEventArgs b)
            {
                fuq();
            }
            internal async void fuv(object a, EventArgs b)
            {
                text.Focus();
                try
                {
                    var lyrics = await fup._musicClient.GetLyricsAsync(song, lyricsCts.Token);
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

        private sealed partial class ns
        {
            internal System.Windows.Forms.Timer autoCloseTimer;
            internal CommandKeyForm dialog;
            internal Label state;
            internal Button ok;
            internal WinFormsMainForm fuw;
            internal MusicSong song;
            internal TaskCompletionSource<bool> submitDialogClosed;
            internal bool submitStarted;
            internal Action fux;
            internal void fuy(object a, EventArgs b)
            {
                // The timer is stopped first so it cannot tick again and call Close on a dialog
                // that is closing.
                autoCloseTimer.Stop();
                if (!dialog.IsDisposed)
                    dialog.Close();
            }
            internal void fuz(string message, bool allowClose)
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
            internal void fvb(object a, EventArgs b)
            {
                dialog.Close();
            }
            internal void fvc(object a, EventArgs b)
            {
                // This guard makes the submission start once even if the handler fires again. The
                // start is deferred with BeginInvoke until the dialog is shown.
                if (submitStarted) return;
                submitStarted = true;
                dialog.BeginInvoke(fux ?? (fux = fvd));
            }

            internal async void fvd() => await fva();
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
