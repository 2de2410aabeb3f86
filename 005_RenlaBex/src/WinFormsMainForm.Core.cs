/*
 * Downloads single music items and MVs, and checks whether an album, playlist or audiobook
 * collection has been fully downloaded so that the missing entries can be queued. Each item
 * download writes an EpisodeDownloadRecord through SaveDownloadRecord before any network work,
 * again on throttled progress ticks, and a final time with success, cancellation or failure, so
 * the stored record always reflects the last known state. The completion check pages through the
 * whole catalog with LoadCompleteMusicCollectionAsync, matches each entry to its newest stored
 * record with FindMusicCollectionDownloadRecord, and hands the incomplete entries to
 * DownloadMusicBatchAsync. MusicDownloadContentId and MusicDownloadCollectionId supply the
 * identifiers that tie records, catalog entries and collections together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex
{
    public sealed partial class WinFormsMainForm
    {
        /// <summary>
        /// Downloads one song and returns a result instead of throwing: cancellation by this token
        /// and every other exception are turned into a failed record plus a failed
        /// DownloadItemResult. itemIndex is zero-based, and totalItems is raised to at least 1 for
        /// the request. An empty downloadRoot falls back to DownloadRootForTask, and a blank
        /// archiveFolder is derived from the source, singer and organization setting. The progress
        /// callback receives percent, downloaded bytes, total bytes, speed and remaining
        /// milliseconds, in the same order the record fields use them.
        /// </summary>
        private async Task<DownloadItemResult> DownloadMusicItemAsync(
            MusicSong song,
            MusicQuality quality,
            int itemIndex,
            int totalItems,
            Action<int, long, long, long, long> progress,
            CancellationToken cancellationToken = default,
            MusicSong? collection = null,
            bool wholeAlbum = false,
            string downloadRoot = "",
            string archiveFolder = ""
        )
        {
            string root = string.IsNullOrEmpty(downloadRoot) ? DownloadRootForTask : downloadRoot;
            // An archiveFolder passed in by the caller goes through DownloadPathPolicy.Component,
            // while a blank one is built from the song's source and singer.
            string folder = string.IsNullOrWhiteSpace(archiveFolder) ? DownloadPathPolicy.MusicArchiveFolder(song.Source, song.Singer, DownloadOrganizationForTask) : DownloadPathPolicy.Component(archiveFolder);
            string title = MusicClient.MusicSongTitle(song);
            string fileBase = MusicClient.MusicDownloadFileBase(song);
            // A blank quality label becomes the fixed default label, so the record and the file
            // name never carry an empty quality.
            string qualityLabel = string.IsNullOrWhiteSpace(quality.Label) ? "默认品质" : quality.Label.Trim();
            string playUrl = MusicClient.MusicDownloadUrl(song, quality);
            // The record key comes from this request, so the same tab title, song title, URL and
            // position always map to the same stored record, and a retry overwrites the earlier
            // one.
            var request = new EpisodeDownloadRequest(MusicTabTitle, title, playUrl, itemIndex, Math.Max(1, totalItems));
            string key = BuildDownloadRecordKey(request);
            // CollectionOrder chooses the position within the collection. Audited audiobook
            // sources use their own order. Other sources use AlbumOrder when it is positive, and
            // otherwise the one-based item index: itemIndex 4 with AlbumOrder 0 gives 5.
            EpisodeDownloadRecord baseRecord = CreateDownloadRecord(request, key, "running", "正在准备下载") with
            {
                SourceId = MusicClient.NormalizeMusicSource(song.Source),
                QualityLabel = qualityLabel,
                QualityKey = quality.Key,
                ContentId = MusicDownloadContentId(song),
                CollectionId = MusicDownloadCollectionId(collection),
                CollectionOrder = MusicClient.IsAuditedAudiobookSource(song.Source) ? MusicClient.AudiobookDownloadOrder(song) : (song.AlbumOrder > 0 ? song.AlbumOrder : itemIndex + 1),
                DownloadKind = "music",
                BatchId = _activeDownloadBatchId,
                DownloadGroup = FirstNonEmpty(collection?.Name, song.Album),
                WholeAlbum = wholeAlbum,
                DownloadRoot = root,
                SourceFolder = DownloadPathPolicy.MusicFolder(song.Source),
                ArchiveFolder = folder,
                SaveDir = DownloadPathPolicy.DirectoryFor(root, folder, wholeAlbum, FirstNonEmpty(collection?.Name, song.Album, "未命名专辑")).FullName
            };
            // The record is saved as running before any awaits, so a crash or cancel during
            // preparation still leaves a visible entry.
            SaveDownloadRecord(baseRecord);
            string mediaUrl = "";
            DirectoryInfo? dir = null;
            // These three values are captured by the progress lambdas to throttle record writes.
            // The starting percent of -1 makes the first tick always save.
            int lastSavedPercent = -1;
            long lastSavedAt = 0;
            long lastSavedBytes = 0;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A quality that is unavailable or not the default is resolved again against the
                // song's live quality list. The match is by quality kind, not by key.
                if (quality.Key == "unavailable" || !MusicQualityPreference.IsDefault(quality))
                {
                    var qualities = await _musicClient.GetPlaybackQualitiesAsync(song, cancellationToken);
                    string desired = MusicQualityPreference.Kind(qualityLabel);
                    MusicQuality? matched = qualities.FirstOrDefault(q => MusicQualityPreference.Kind(q.Label) == desired);
                    if (matched == null)
                    {
                        // When no quality of the requested kind exists, the download fails instead
                        // of quietly using a different quality.
                        throw new InvalidOperationException("此作品没有可用的“" + qualityLabel + "”，未替换其他品质。");
                    }
                    quality = matched;
                    qualityLabel = matched.Label;
                    playUrl = MusicClient.MusicDownloadUrl(song, matched);
                    // The record is saved again so that the stored play URL and quality match what
                    // will actually be downloaded.
                    baseRecord = baseRecord with { PlayUrl = playUrl, QualityLabel = qualityLabel, QualityKey = quality.Key };
                    SaveDownloadRecord(baseRecord);
                }
                // The usage tag is the active batch id, or a fresh GUID when no batch is running,
                // joined to the record key with a colon. This keeps the tag distinct per item even
                // within one batch.
                string mediaStartResponse = await MediaUsage.BeginAsync(_apiClient, _userSession, "download", "haoting", MusicClient.MusicPlaybackUrl(song), cancellationToken, (_activeDownloadBatchId.Length > 0 ? _activeDownloadBatchId : Guid.NewGuid().ToString()) + ":" + key);
                using IDisposable mediaUsage = MediaUsage.Use(mediaStartResponse);
                mediaUrl = await _musicClient.ResolveMusicMediaUrlAsync(playUrl, cancellationToken, true);
                cancellationToken.ThrowIfCancellationRequested();
                // The directory is built again here, with the same arguments as the record's
                // SaveDir, and created before the download writes into it.
                dir = DownloadPathPolicy.DirectoryFor(root, folder, wholeAlbum, FirstNonEmpty(collection?.Name, song.Album, "未命名专辑"));
                Directory.CreateDirectory(dir.FullName);
                // MP3 conversion applies only to the "xmla" source, and only when
                // MusicDownloadQuality.Requirement returns an empty string for this URL and label.
                bool forceMp3 = ShouldDownloadMusicAsMp3(song) && MusicDownloadQuality.Requirement(playUrl, qualityLabel).Length == 0;
                // The quality's own expected extension wins; when it is empty, the extension is
                // inferred from the play URL.
                string expectedFormat = quality.ExpectedAudioExtension.Length > 0 ? quality.ExpectedAudioExtension : MusicClient.ExpectedAudioExtensionForPlaybackUrl(playUrl);
                // Audited audiobook sources and "vbus" get a downloader that sends the source's
                // playback Referer header. Every other source uses the shared service as it is.
                EpisodeDownloadService downloader = MusicClient.IsAuditedAudiobookSource(song.Source) || MusicClient.NormalizeMusicSource(song.Source) == "vbus"
                    ? _downloadService.WithMediaReferer(MusicClient.MusicPlaybackHeaders(song.Source).Referer)
                    : _downloadService;
                FileInfo savedFile = forceMp3
                    ? await downloader.DownloadAudioMediaAsMp3Async(mediaUrl, dir, fileBase, qualityLabel, expectedFormat, (percent, downloaded, total, speed, remaining) =>
                    {
                        progress(percent, downloaded, total, speed, remaining);
                        long now = Environment.TickCount64;
                        // A progress record is written when the percent changes, when at least 512
                        // KiB (524,288 bytes) have arrived since the last write, or when at least
                        // 1000 ms have passed. For example, at a steady 40% going from 1,000,000
                        // to 1,600,000 bytes is a 600,000-byte step, so a write happens. Percent
                        // is clamped to 0–100 before it is stored.
                        if (percent != lastSavedPercent || downloaded - lastSavedBytes >= 512 * 1024 || now - lastSavedAt >= 1000L)
                        {
                            lastSavedPercent = percent;
                            lastSavedBytes = downloaded;
                            lastSavedAt = now;
                            SaveDownloadRecord(baseRecord with
                            {
                                MediaUrl = mediaUrl,
                                SaveDir = dir.FullName,
                                StatusMessage = "正在下载",
                                DownloadedBytes = downloaded,
                                TotalBytes = total,
                                SpeedBytesPerSec = speed,
                                RemainingMs = remaining,
                                Percent = Math.Max(0, Math.Min(100, percent)),
                                CurrentlyDownloading = true
                            });
                        }
                    }, cancellationToken, playUrl)
                    : await downloader.DownloadAudioMediaAsync(mediaUrl, dir, fileBase, qualityLabel, expectedFormat, (percent, downloaded, total, speed, remaining) =>
                    {
                        progress(percent, downloaded, total, speed, remaining);
                        long now = Environment.TickCount64;
                        // Same throttle as the MP3 branch: a write happens on a percent change,
                        // after 512 KiB, or after one second.
                        if (percent != lastSavedPercent || downloaded - lastSavedBytes >= 512 * 1024 || now - lastSavedAt >= 1000L)
                        {
                            lastSavedPercent = percent;
                            lastSavedBytes = downloaded;
                            lastSavedAt = now;
                            SaveDownloadRecord(baseRecord with
                            {
                                MediaUrl = mediaUrl,
                                SaveDir = dir.FullName,
                                StatusMessage = "正在下载",
                                DownloadedBytes = downloaded,
                                TotalBytes = total,
                                SpeedBytesPerSec = speed,
                                RemainingMs = remaining,
                                Percent = Math.Max(0, Math.Min(100, percent)),
                                CurrentlyDownloading = true
                            });
                        }
                    }, cancellationToken, playUrl);
                // On success the byte counts come from the saved file's length. They are 0 if the
                // file does not exist at that moment.
                SaveDownloadRecord(baseRecord with
                {
                    Status = "success",
                    StatusMessage = "下载成功",
                    MediaUrl = mediaUrl,
                    FilePath = savedFile.FullName,
                    SaveDir = dir.FullName,
                    Percent = 100,
                    DownloadedBytes = savedFile.Exists ? savedFile.Length : 0,
                    TotalBytes = savedFile.Exists ? savedFile.Length : 0,
                    FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CurrentlyDownloading = false
                });
                return new DownloadItemResult(true, title, savedFile.FullName, "");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                SaveDownloadRecord(baseRecord with
                {
                    Status = "failed",
                    StatusMessage = "已取消",
                    MediaUrl = mediaUrl,
                    SaveDir = dir?.FullName ?? "",
                    FailureReason = "用户取消下载",
                    FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CurrentlyDownloading = false
                });
                return new DownloadItemResult(false, title, "", "用户取消下载");
            }
            catch (Exception ex)
            {
                SaveDownloadRecord(baseRecord with
                {
                    Status = "failed",
                    StatusMessage = "下载失败",
                    MediaUrl = mediaUrl,
                    SaveDir = dir?.FullName ?? "",
                    FailureReason = ex.Message,
                    FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CurrentlyDownloading = false
                });
                return new DownloadItemResult(false, title, "", ex.Message);
            }
        }

        /// <summary>
        /// Tells the song downloader to convert to MP3 only when the normalized source is exactly
        /// "xmla".
        /// </summary>
        private static bool ShouldDownloadMusicAsMp3(MusicSong song)
        {
            return MusicClient.NormalizeMusicSource(song.Source) == "xmla";
        }

        /// <summary>
        /// Downloads an MV into the archive folder without the per-album subfolder. The record
        /// lifecycle matches DownloadMusicItemAsync: running, throttled progress, then success,
        /// cancelled or failed. The request is always index 0 of 1, and the record has no quality
        /// or collection fields.
        /// </summary>
        private async Task<DownloadItemResult> DownloadMusicMvItemAsync(
            MusicSong mv,
            Action<int, long, long, long, long> progress,
            CancellationToken cancellationToken = default,
            string downloadRoot = "",
            string archiveFolder = ""
        )
        {
            string root = string.IsNullOrEmpty(downloadRoot) ? DownloadRootForTask : downloadRoot;
            string folder = string.IsNullOrWhiteSpace(archiveFolder) ? DownloadPathPolicy.MusicArchiveFolder(mv.Source, mv.Singer, DownloadOrganizationForTask) : DownloadPathPolicy.Component(archiveFolder);
            string title = MusicClient.MusicSongTitle(mv);
            var request = new EpisodeDownloadRequest("好听 MV", title, mv.Url, 0, 1);
            string key = BuildDownloadRecordKey(request);
            EpisodeDownloadRecord baseRecord = CreateDownloadRecord(request, key, "running", "正在准备下载") with
            {
                SourceId = MusicClient.NormalizeMusicSource(mv.Source),
                ContentId = MusicDownloadContentId(mv),
                DownloadKind = "mv",
                DownloadRoot = root,
                SourceFolder = DownloadPathPolicy.MusicFolder(mv.Source),
                ArchiveFolder = folder,
                SaveDir = DownloadPathPolicy.DirectoryFor(root, folder).FullName
            };
            SaveDownloadRecord(baseRecord);
            string? mediaUrl = "";
            DirectoryInfo? dir = null;
            int lastSavedPercent = -1;
            long lastSavedAt = 0;
            long lastSavedBytes = 0;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unlike songs, the MV usage call passes no extra tag, and its target is the MV
                // URL.
                string mediaStartResponse = await MediaUsage.BeginAsync(_apiClient, _userSession, "download", "haoting", mv.Url, cancellationToken);
                using IDisposable mediaUsage = MediaUsage.Use(mediaStartResponse);
                mediaUrl = await _musicClient.ResolveMusicMediaUrlAsync(mv.Url, cancellationToken);
                // The resolved address may be empty, so it is checked here; an empty one is raised
                // as a failure and recorded like any other exception.
                if (string.IsNullOrWhiteSpace(mediaUrl))
                {
                    throw new InvalidOperationException("MV 下载地址为空");
                }
                cancellationToken.ThrowIfCancellationRequested();
                dir = DownloadPathPolicy.DirectoryFor(root, folder);
                Directory.CreateDirectory(dir.FullName);
                FileInfo savedFile = await _downloadService.DownloadEpisodeMediaAsync(
                    mediaUrl,
                    dir,
                    title,
                    (percent, downloaded, total, speed, remaining) =>
                    {
                        // progress may be null here, so it is invoked conditionally.
                        progress?.Invoke(percent, downloaded, total, speed, remaining);
                        long now = Environment.TickCount64;
                        if (percent != lastSavedPercent || downloaded - lastSavedBytes >= 512 * 1024 || now - lastSavedAt >= 1000L)
                        {
                            lastSavedPercent = percent;
                            lastSavedBytes = downloaded;
                            lastSavedAt = now;
                            // The progress record for an MV is saved through RunOnUi. The same 512
                            // KiB and one-second throttle as for songs applies.
                            RunOnUi(() => SaveDownloadRecord(baseRecord with
                            {
                                MediaUrl = mediaUrl,
                                SaveDir = dir?.FullName ?? "",
                                StatusMessage = "正在下载",
                                DownloadedBytes = downloaded,
                                TotalBytes = total,
                                SpeedBytesPerSec = speed,
                                RemainingMs = remaining,
                                Percent = Math.Max(0, Math.Min(100, percent)),
                                CurrentlyDownloading = true
                            }));
                        }
                    },
                    cancellationToken
                );
                SaveDownloadRecord(baseRecord with
                {
                    Status = "success",
                    StatusMessage = "下载成功",
                    MediaUrl = mediaUrl,
                    FilePath = savedFile.FullName,
                    SaveDir = dir.FullName,
                    Percent = 100,
                    DownloadedBytes = savedFile.Exists ? savedFile.Length : 0,
                    TotalBytes = savedFile.Exists ? savedFile.Length : 0,
                    FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CurrentlyDownloading = false
                });
                return new DownloadItemResult(true, title, savedFile.FullName, "");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                SaveDownloadRecord(baseRecord with
                {
                    Status = "failed",
                    StatusMessage = "已取消",
                    MediaUrl = mediaUrl,
                    SaveDir = dir?.FullName ?? "",
                    FailureReason = "用户取消下载",
                    FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CurrentlyDownloading = false
                });
                return new DownloadItemResult(false, title, "", "用户取消下载");
            }
            catch (Exception ex)
            {
                SaveDownloadRecord(baseRecord with
                {
                    Status = "failed",
                    StatusMessage = "下载失败",
                    MediaUrl = mediaUrl,
                    SaveDir = dir?.FullName ?? "",
                    FailureReason = ex.Message,
                    FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CurrentlyDownloading = false
                });
                return new DownloadItemResult(false, title, "", ex.Message);
            }
        }

        /// <summary>
        /// Picks the collection for the current selection. When the selected item has no collection
        /// of its own but is a playable song from the same normalized source as the open album, the
        /// open album is used instead. Returns null when neither applies.
        /// </summary>
        private MusicSong? SelectedMusicDownloadCollection()
        {
            MusicSong selected = SelectedMusicSong();
            MusicSong? collection = MusicClient.DownloadCollectionFor(selected);
            if (collection == null && MusicClient.IsPlayableMusicResult(selected) &&
                _currentMusicAlbum != null && MusicClient.NormalizeMusicSource(selected.Source) == MusicClient.NormalizeMusicSource(_currentMusicAlbum.Source))
            {
                collection = MusicClient.DownloadCollectionFor(_currentMusicAlbum);
            }
            return collection;
        }

        /// <summary>
        /// Checks which entries of a collection are not yet fully downloaded. It then either queues
        /// them straight away (wholeDownload) or shows a report with a button to fill the gaps.
        /// Only one preparation runs at a time, because _musicAlbumPreparationCts doubles as a busy
        /// flag. The method also refuses to start while any download is running.
        /// </summary>
        private async Task CheckSelectedMusicCollectionCompletionAsync(MusicSong? requestedCollection = null, bool wholeDownload = false)
        {
            if (_musicAlbumPreparationCts != null)
            {
                return;
            }
            if (_downloadRunning)
            {
                Announce("已有下载任务正在进行。");
                return;
            }
            MusicSong? collection = requestedCollection ?? SelectedMusicDownloadCollection();
            // A snapshot of the login generation, search request id, selected source and open
            // album. If any of them changes during the awaits below, the result is discarded
            // instead of acting on a context the user has left.
            int loginGeneration = Volatile.Read(ref _accountLoginGeneration);
            int page = _musicSearchRequestId;
            string source = _selectedMusicSource;
            MusicSong? album = _currentMusicAlbum;
            using var preparation = new CancellationTokenSource();

            // The open album is compared by reference, so reloading the same album as a new object
            // also counts as stale.
            bool IsMusicDownloadStale()
            {
                return Volatile.Read(ref _accountLoginGeneration) != loginGeneration
                    || _musicSearchRequestId != page
                    || !string.Equals(_selectedMusicSource, source, StringComparison.Ordinal)
                    || !ReferenceEquals(_currentMusicAlbum, album);
            }

            if (collection == null || IsMusicDownloadStale())
            {
                Announce("请先选择专辑、歌单或有声专辑。");
                return;
            }
            // The field is claimed only after the validation returns above. The finally block
            // releases it only if this call still owns it.
            _musicAlbumPreparationCts = preparation;
            try
            {
                if (!await EnsureVipForPlaybackOrDownloadAsync(this) || IsMusicDownloadStale())
                {
                    return;
                }
                // The download root check receives the staleness test as a callback, so it can
                // stop if the context changes while it is waiting.
                if (!await EnsureDownloadRootDirForDownloadAsync("", "", () => !IsMusicDownloadStale()) || IsMusicDownloadStale())
                {
                    return;
                }
                // A modeless progress window. Its cancel button, Escape, or closing it before
                // preparation finishes all cancel the shared token, which stops catalog loading
                // and the local check.
                using var preparing = new CommandKeyForm
                {
                    Text = "准备下载整张专辑",
                    Width = 540,
                    Height = 220,
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false
                };
                var preparationStatus = new Label
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(12),
                    Text = "正在读取专辑目录，完整后会自动下载尚未完成的内容。",
                    AccessibleName = "专辑准备进度"
                };
                var cancelPreparation = new Button { Text = "取消", Dock = DockStyle.Bottom, Height = 40 };
                preparing.Controls.Add(preparationStatus);
                preparing.Controls.Add(cancelPreparation);
                bool prepared = false;
                // prepared is set just before the window is closed on the success path, so that
                // programmatic close does not count as a cancel.
                preparing.FormClosed += (_, _) => { if (!prepared) { preparation.Cancel(); } };
                cancelPreparation.Click += (_, _) => preparation.Cancel();
                preparing.SetCommandKeyHandler(key =>
                {
                    if (key != Keys.Escape)
                    {
                        return false;
                    }
                    preparation.Cancel();
                    return true;
                });
                ApplyTheme(preparing);
                preparing.Show(this);
                (List<MusicSong> songs, string warning) = await LoadCompleteMusicCollectionAsync(collection, preparation.Token, message =>
                {
                    preparationStatus.Text = message;
                });
                // The form itself may have been disposed during the long catalog load, so that is
                // checked along with staleness before the UI is touched.
                if (IsMusicDownloadStale() || IsDisposed || Disposing)
                {
                    return;
                }
                // A whole-album download refuses a partly loaded catalog, because it would then
                // treat a partial list as the full album. The report mode continues and shows the
                // warning instead.
                if (wholeDownload && warning.Length > 0)
                {
                    Announce("整张专辑目录尚未完整加载，请重试。" + warning);
                    return;
                }
                if (songs.Count == 0)
                {
                    Announce(warning.Length > 0 ? warning : "来源没有返回可检查的内容。");
                    return;
                }
                // Each entry lands in exactly one bucket: complete, never downloaded, missing
                // file, or failed. The failed bucket also holds records that are marked successful
                // but do not pass IsCompletedMusicDownload.
                var incomplete = new List<(MusicSong Song, int Order, string Reason)>();
                int complete = 0;
                int missingFile = 0;
                int failed = 0;
                int neverDownloaded = 0;
                preparationStatus.Text = "目录已读取，正在检查" + songs.Count + "项本地文件。可以取消。";
                // Records are loaded and the files are checked on a worker thread. Status text is
                // posted back with BeginInvoke, and the loop checks the token on every item.
                await Task.Run(() =>
                {
                    List<EpisodeDownloadRecord> records = _dataStore.LoadDownloadRecords();
                    for (int index = 0; index < songs.Count; index++)
                    {
                        preparation.Token.ThrowIfCancellationRequested();
                        preparationStatus.BeginInvoke(() => preparationStatus.Text = "正在检查第" + (index + 1) + "/" + songs.Count + "项。可以取消。");
                        MusicSong item = songs[index];
                        // The entry's order comes from CollectionItemOrder with its zero-based
                        // list index. That order is used both for record matching and for the
                        // numbering in the report.
                        int order = CollectionItemOrder(item, index);
                        EpisodeDownloadRecord? record = FindMusicCollectionDownloadRecord(records, collection, item, order);
                        if (IsCompletedMusicDownload(record))
                        {
                            complete++;
                            continue;
                        }
                        string reason;
                        if (record == null)
                        {
                            reason = "从未下载";
                            neverDownloaded++;
                        }
                        else if (record.Status == "success" && record.FilePath.Length > 0 && !File.Exists(record.FilePath))
                        {
                            reason = "本地文件丢失";
                            missingFile++;
                        }
                        else if (record.Status == "success")
                        {
                            reason = "完整性不足";
                            failed++;
                        }
                        else
                        {
                            reason = record.StatusMessage.Length > 0 ? record.StatusMessage : "尚未完成";
                            failed++;
                        }
                        incomplete.Add((item, order, reason));
                    }
                }, preparation.Token);
                if (IsMusicDownloadStale())
                {
                    return;
                }
                prepared = true;
                preparing.Close();

                if (wholeDownload)
                {
                    if (incomplete.Count == 0)
                    {
                        Announce("整张专辑已经完整下载。");
                        return;
                    }
                    // When every entry comes from an audited audiobook source, the first batch
                    // preference is used without asking. Otherwise the quality dialog is shown,
                    // and a null result means the user cancelled.
                    string? selectedQuality = songs.All(item => MusicClient.IsAuditedAudiobookSource(item.Source))
                        ? MusicClient.BatchQualityPreferenceValues[0]
                        : ShowMusicBatchQualityDialog(this);
                    // VIP status is checked again after the quality choice, and staleness is
                    // re-tested on both sides of that await.
                    if (selectedQuality == null || IsMusicDownloadStale() || !await EnsureVipForPlaybackOrDownloadAsync(this) || IsMusicDownloadStale())
                    {
                        return;
                    }
                    await DownloadMusicBatchAsync(incomplete.Select(item => item.Song).ToList(), selectedQuality, collection, wholeAlbum: true);
                    return;
                }
                using var dialog = new CommandKeyForm
                {
                    Text = wholeDownload ? "下载整张专辑" : "专辑补齐检查",
                    Width = 680,
                    Height = 520,
                    StartPosition = FormStartPosition.CenterParent,
                    KeyPreview = true
                };
                // The summary counts add up to the total: complete + missing file + failed + never
                // downloaded = songs.Count. The number to fill equals the sum of the last three.
                string status = "总数 " + songs.Count + "，完整 " + complete + "，文件丢失 " + missingFile + "，失败或未完成 " + failed + "，从未下载 " + neverDownloaded + "，需补齐 " + incomplete.Count + "。";
                if (warning.Length > 0)
                {
                    status += Environment.NewLine + warning;
                }
                var summary = new Label
                {
                    Dock = DockStyle.Top,
                    Height = warning.Length > 0 ? 64 : 42,
                    Padding = new Padding(8),
                    Text = status,
                    AccessibleName = "专辑补齐检查结果"
                };
                var list = new ListBox
                {
                    Dock = DockStyle.Fill,
                    AccessibleName = "需要补齐的内容"
                };
                foreach ((MusicSong item, int order, string reason) in incomplete)
                {
                    list.Items.Add("第" + order + "项 " + MusicClient.MusicSongTitle(item) + "，" + reason);
                }
                // The list is never left empty, which keeps the SelectedIndex of 0 below valid.
                // The placeholder text depends on whether the catalog was read completely.
                if (list.Items.Count == 0)
                {
                    list.Items.Add(warning.Length == 0 ? "所有内容均已完整下载。" : "已取得的内容已下载，整张目录尚未确认完整。");
                }
                list.SelectedIndex = 0;
                var footer = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    FlowDirection = FlowDirection.RightToLeft
                };
                var close = new Button { Text = "关闭", Width = 80 };
                var resume = new Button
                {
                    Text = incomplete.Count == 0 ? "已全部下载" : (wholeDownload ? "下载" : "补齐") + incomplete.Count + "项",
                    Width = 110,
                    Enabled = incomplete.Count > 0
                };
                string? qualityPreference = null;
                close.Click += (_, _) => dialog.Close();
                // The quality is chosen inside the click handler, and the dialog closes only if a
                // choice was made. The actual download starts after ShowDialog returns.
                resume.Click += (_, _) =>
                {
                    qualityPreference = songs.All(item => MusicClient.IsAuditedAudiobookSource(item.Source))
                        ? MusicClient.BatchQualityPreferenceValues[0]
                        : ShowMusicBatchQualityDialog(this);
                    if (qualityPreference != null)
                    {
                        dialog.Close();
                    }
                };
                footer.Controls.Add(close);
                footer.Controls.Add(resume);
                dialog.Controls.Add(list);
                dialog.Controls.Add(summary);
                dialog.Controls.Add(footer);
                dialog.SetCommandKeyHandler(key =>
                {
                    if (key == Keys.Escape)
                    {
                        close.PerformClick();
                        return true;
                    }
                    // Pressing L reads the summary aloud through Announce.
                    if (key == Keys.L && summary.Text.Length > 0)
                    {
                        Announce(summary.Text);
                        return true;
                    }
                    return false;
                });
                ApplyTheme(dialog);
                dialog.Shown += (_, _) => list.Focus();
                dialog.ShowDialog(this);
                // After the modal dialog, the download runs only if a quality was chosen, the
                // context is unchanged, and the VIP check passes.
                if (qualityPreference != null && !IsMusicDownloadStale() && await EnsureVipForPlaybackOrDownloadAsync(this) && !IsMusicDownloadStale())
                {
                    await DownloadMusicBatchAsync(incomplete.Select(item => item.Song).ToList(), qualityPreference, collection, wholeAlbum: true);
                }
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Errors are announced only if the user is still in the same context, so a failure
                // from an outdated request stays silent.
                if (!IsMusicDownloadStale())
                {
                    Announce("准备专辑下载失败：" + ex.Message);
                }
            }
            finally
            {
                if (ReferenceEquals(_musicAlbumPreparationCts, preparation))
                {
                    _musicAlbumPreparationCts = null;
                }
            }
        }

        /// <summary>
        /// Reads every catalog page of a collection and returns the playable, de-duplicated entries
        /// in page order, together with a warning text. The warning is empty only when the read was
        /// complete and the album orders have no gaps. Cancellation is rethrown. Any other error
        /// stops the loop and becomes part of the warning, and the entries gathered so far are
        /// still returned.
        /// </summary>
        private async Task<(List<MusicSong> Songs, string Warning)> LoadCompleteMusicCollectionAsync(MusicSong collection, CancellationToken cancellationToken = default, Action<string>? report = null)
        {
            var all = new List<MusicSong>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var guard = new AlbumCatalogProgress();
            string warning = "";
            try
            {
                // At most 200 pages are read. AlbumCatalogProgress.Accept decides after each page
                // whether to continue, and it is told when the last allowed page has been reached.
                for (int page = 1; page <= 200; page++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    report?.Invoke("正在读取第" + page + "页，已取得" + all.Count + (guard.Expected >= 0 ? "/" + guard.Expected : "") + "项。可以取消。");
                    AlbumDownloadPage result = await _musicClient.GetDownloadAlbumPageAsync(collection, page, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    int before = all.Count;
                    // A response that reports a different page number contributes no items, but it
                    // is still passed to the guard.
                    if (result.Page == page)
                    {
                        foreach (MusicSong song in result.Items.Where(MusicClient.IsPlayableMusicResult))
                        {
                            // Entries are de-duplicated by normalized source plus content id, so
                            // the same item repeated across pages is added only once.
                            if (seen.Add(MusicClient.NormalizeMusicSource(song.Source) + "|" + MusicDownloadContentId(song)))
                            {
                                all.Add(song);
                            }
                        }
                    }
                    if (!guard.Accept(page, result.Page, result.Total, result.Items.Count, before, all.Count, page == 200))
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                warning = "目录读取中断：" + ex.Message + "。";
            }
            if (guard.Incomplete || warning.Length > 0)
            {
                warning += "目录尚未完整读取（已取得" + all.Count + (guard.Expected >= 0 ? "/" + guard.Expected : "") + "项），请稍后重新检查；本次只能下载已取得的章节，不能视为整张完成。";
            }
            // Gaps are found among the positive, distinct album orders. For example, orders 1, 2,
            // 4 give the differences 1 and 2, and the 2 adds the gap warning. Orders of 0 or less
            // are ignored.
            int[] orders = all.Select(item => item.AlbumOrder).Where(value => value > 0).Distinct().OrderBy(value => value).ToArray();
            if (orders.Zip(orders.Skip(1), (left, right) => right - left).Any(gap => gap > 1))
            {
                warning += "来源序号存在断档；缺少的项目不会被虚构。";
            }
            return (all, warning);
        }

        /// <summary>
        /// Returns the most recently updated record whose source, content id and collection id all
        /// match, compared case-insensitively, or null if none match. The order parameter takes no
        /// part in the match.
        /// </summary>
        private static EpisodeDownloadRecord? FindMusicCollectionDownloadRecord(IEnumerable<EpisodeDownloadRecord> records, MusicSong collection, MusicSong song, int order)
        {
            string source = MusicClient.NormalizeMusicSource(song.Source);
            string contentId = MusicDownloadContentId(song);
            string collectionId = MusicDownloadCollectionId(collection);
            return records.Where(record =>
                    record.SourceId.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                    record.ContentId.Equals(contentId, StringComparison.OrdinalIgnoreCase) &&
                    record.CollectionId.Equals(collectionId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(record => record.UpdatedAt)
                .FirstOrDefault();
        }

        /// <summary>
        /// The content id is the first non-blank, trimmed value among Id, Mid and Url. When all
        /// three are blank, the song title is used.
        /// </summary>
        private static string MusicDownloadContentId(MusicSong song)
        {
            return string.IsNullOrWhiteSpace(song.Id)
                ? (string.IsNullOrWhiteSpace(song.Mid) ? (string.IsNullOrWhiteSpace(song.Url) ? MusicClient.MusicSongTitle(song) : song.Url.Trim()) : song.Mid.Trim())
                : song.Id.Trim();
        }

        /// <summary>
        /// Rebuilds a minimal collection from a record's CollectionId. The id is split into at most
        /// three parts at '|', so any further '|' characters stay in the id. For example,
        /// "src|album|12" gives Source "src", ResultType "album" and Id "12". The result is null
        /// when there are fewer than three parts, the id part is empty, or the first part does not
        /// equal the record's normalized SourceId.
        /// </summary>
        private static MusicSong? MusicDownloadCollectionFromRecord(EpisodeDownloadRecord record)
        {
            string[] parts = record.CollectionId.Split('|', 3);
            return parts.Length == 3 && parts[2].Length > 0 && parts[0].Equals(MusicClient.NormalizeMusicSource(record.SourceId), StringComparison.Ordinal)
                ? new MusicSong { Source = parts[0], ResultType = parts[1], Id = parts[2], Name = record.DownloadGroup }
                : null;
        }

    }
}
