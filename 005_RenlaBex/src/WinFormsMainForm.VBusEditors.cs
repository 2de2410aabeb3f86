using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Compression;
using Microsoft.ML.OnnxRuntime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace RenlaBex;
public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Shows the publish or edit dialog for a program. A null `existing` means publish. The session
    /// and account generation are captured here, and every step after an await checks them again so
    /// that a switched account never receives the result.
    /// </summary>
    private async System.Threading.Tasks.Task ShowVBusProgramEditorDialogAsync(VBusProgramDetail? existing)
    {
        var session = _vbusAccountSession;
        var accountGeneration = _vbusAccountGeneration;
        if (!IsVBusAccountContextCurrent(session, accountGeneration))
        {
            return;
        }
        if (session is null || string.IsNullOrWhiteSpace(session.Token) || string.IsNullOrWhiteSpace(session.Uid))
        {
            Announce("请重新登录声音巴士账号后再发布或编辑节目。");
            return;
        }

        List<MusicSong> albums;
        try
        {
            SetPassiveStatus("正在读取我的专辑。");
            using var loadCts = CreateVBusAccountOperationCancellation();
            // This caps the album load at 30 seconds on top of the account-scoped cancellation, so
            // a stalled request cannot leave the editor unopened indefinitely.
            loadCts.CancelAfter(TimeSpan.FromSeconds(30));
            albums = await LoadAllVBusMyAlbumsAsync(session, loadCts.Token);
            // The account may have changed while the albums loaded. Return quietly instead of
            // opening a dialog for a stale session.
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
        }
        catch (Exception ex)
        {
            // A failure that arrives after an account switch is dropped silently. The message only
            // concerns the session that started the load.
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, "读取我的专辑失败：" + ex.Message, existing is null ? "发布节目" : "编辑节目", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The program's current album may be missing from the loaded list. It is inserted at index
        // 0 so the combo box can still show and keep it. No entry is inserted when the program has
        // no album id.
        if (existing is not null && existing.AlbumId.Length > 0 && albums.All(a => !string.Equals(a.Id, existing.AlbumId, StringComparison.Ordinal)))
        {
            albums.Insert(0, new MusicSong
            {
                Source = "vbus",
                ResultType = "album",
                Name = existing.AlbumName.Length > 0 ? existing.AlbumName : "当前专辑",
                Id = existing.AlbumId,
                AlbumId = existing.AlbumId,
                SingerId = session.Uid
            });
        }
        // With no albums there is nothing to publish into. The user may create one, but this
        // dialog still returns, so the program editor must be reopened afterwards.
        if (albums.Count == 0)
        {
            if (ThemedMessageBox.Show(this, "发布节目需要先有一个专辑。是否现在新建专辑？", "没有专辑", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                await ShowVBusAlbumEditorDialogAsync(null);
            return;
        }

        var editing = existing is not null;
        using var dialog = new CommandKeyForm
        {
            Text = editing ? "编辑节目" : "发布节目",
            Width = 640,
            Height = 600,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false
        };
        var name = new TextBox { Left = 118, Top = 16, Width = 480, MaxLength = 200, Text = existing?.Name ?? "", AccessibleName = "节目标题" };
        var description = new TextBox
        {
            Left = 118,
            Top = 54,
            Width = 480,
            Height = 92,
            MaxLength = 5000,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Text = existing?.Content ?? "",
            AccessibleName = "节目介绍"
        };
        var album = new ComboBox
        {
            Left = 118,
            Top = 158,
            Width = 480,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "所属专辑",
            DisplayMember = nameof(MusicSong.Name)
        };
        foreach (var item in albums) album.Items.Add(item);
        // When publishing, the first album is the default. When editing, this finds the current
        // album, and FindIndex yields -1 if it is absent.
        var selectedAlbumIndex = existing is null ? 0 : albums.FindIndex(a => string.Equals(a.Id, existing.AlbumId, StringComparison.Ordinal));
        // Clamping to 0 means a -1 lookup falls back to the first album instead of throwing on an
        // invalid index. Because the list is never empty here, index 0 always exists.
        album.SelectedIndex = Math.Max(0, selectedAlbumIndex);
        var tags = new TextBox { Left = 118, Top = 196, Width = 480, MaxLength = 500, Text = existing?.Tags ?? "", AccessibleName = "话题，多个话题用逗号分隔" };
        var url = new TextBox { Left = 118, Top = 234, Width = 480, MaxLength = 2048, Text = existing?.ThirdPartyUrl ?? "", AccessibleName = "第三方播放地址" };
        var file = new TextBox { Left = 118, Top = 272, Width = 374, ReadOnly = true, AccessibleName = "本地音频文件" };
        var browse = new Button { Left = 504, Top = 270, Width = 94, Text = "选择文件" };
        var help = new Label
        {
            Left = 16, Top = 312, Width = 582, Height = 58,
            Text = editing
                ? "不选择新文件且不修改第三方地址时会保留当前音源；同时填写地址和文件时优先使用地址。"
                : "第三方播放地址和本地音频文件任选一种；同时填写时优先使用第三方地址。",
            AccessibleName = "音源说明"
        };
        var status = new Label { Left = 16, Top = 382, Width = 582, Height = 42, Text = "", AccessibleName = "提交状态" };
        const int progressBarMaximum = 100;
        var uploadProgressCaption = new Label { Left = 16, Top = 432, Width = 92, Text = "上传进度", AccessibleName = "上传进度说明", Visible = false };
        var uploadProgressBar = new ProgressBar { Left = 118, Top = 428, Width = 390, Height = 24, Minimum = 0, Maximum = progressBarMaximum, Value = 0, AccessibleName = "本地音频上传进度", AccessibleDescription = "尚未开始上传，0%", Visible = false };
        var uploadProgressPercent = new Label { Left = 516, Top = 432, Width = 82, Text = "0%", TextAlign = ContentAlignment.MiddleRight, AccessibleName = "上传进度百分比：0%", AccessibleDescription = "本地音频尚未开始上传", Visible = false };
        var save = new Button { Left = 410, Top = 472, Width = 90, Text = editing ? "保存" : "发布" };
        var cancel = new Button { Left = 508, Top = 472, Width = 90, Text = "取消" };
        dialog.Controls.Add(new Label { Left = 16, Top = 20, Width = 92, Text = "节目标题" });
        dialog.Controls.Add(name);
        dialog.Controls.Add(new Label { Left = 16, Top = 58, Width = 92, Text = "节目介绍" });
        dialog.Controls.Add(description);
        dialog.Controls.Add(new Label { Left = 16, Top = 162, Width = 92, Text = "所属专辑" });
        dialog.Controls.Add(album);
        dialog.Controls.Add(new Label { Left = 16, Top = 200, Width = 92, Text = "话题" });
        dialog.Controls.Add(tags);
        dialog.Controls.Add(new Label { Left = 16, Top = 238, Width = 92, Text = "播放地址" });
        dialog.Controls.Add(url);
        dialog.Controls.Add(new Label { Left = 16, Top = 276, Width = 92, Text = "本地文件" });
        dialog.Controls.Add(file);
        dialog.Controls.Add(browse);
        dialog.Controls.Add(help);
        dialog.Controls.Add(status);
        dialog.Controls.Add(uploadProgressCaption);
        dialog.Controls.Add(uploadProgressBar);
        dialog.Controls.Add(uploadProgressPercent);
        dialog.Controls.Add(save);
        dialog.Controls.Add(cancel);
        CancellationTokenSource? submitCts = null;
        // Closing the dialog cancels and disposes any submission still running. The field is
        // nulled so the save handler's finally can tell it no longer owns that source.
        dialog.FormClosed += delegate
        {
            submitCts?.Cancel();
            submitCts?.Dispose();
            submitCts = null;
        };
        browse.Click += delegate
        {
            using var picker = new OpenFileDialog
            {
                Filter = "音频文件|*.mp3;*.wav;*.ogg;*.flac;*.m4a;*.aac;*.wma;*.opus|音频和视频文件|*.mp3;*.wav;*.ogg;*.flac;*.m4a;*.aac;*.wma;*.opus;*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mkv;*.webm|所有文件|*.*",
                Title = "选择本地音频文件",
                CheckFileExists = true,
                Multiselect = false
            };
            if (picker.ShowDialog(dialog) == DialogResult.OK) file.Text = picker.FileName;
        };
        save.Click += async delegate
        {
            // The generation is re-read at click time, while the session stays the one captured
            // when the dialog opened. A login as another account after opening is therefore
            // rejected here.
            accountGeneration = _vbusAccountGeneration;
            if (!IsVBusAccountContextCurrent(session, accountGeneration))
            {
                status.Text = "声音巴士账号已变更，请重新打开节目编辑窗口。";
                return;
            }
            var hasExternalUrl = TrustedVBusMediaUrlPolicy.TryValidateInput(url.Text, out var externalUrl);
            var localFile = file.Text.Trim();
            var hasFile = localFile.Length > 0;
            string? uploadedUrl = null;
            var fileUploaded = false;
            // Editing a program that already has audio may keep its current source with neither a
            // URL nor a file. New programs, and edits without existing audio, need one or the
            // other.
            if (!hasExternalUrl && !hasFile && (!editing || existing?.IsAudio != true))
            {
                status.Text = string.IsNullOrWhiteSpace(url.Text)
                    ? "请选择本地文件，或填写第三方音视频播放地址。"
                    : "第三方播放地址无效，支持 http/https 协议。";
                return;
            }
            // A valid third-party URL wins. A chosen file only adds a format hint to it, and the
            // uploaded address is sent separately.
            var submittedUrl = externalUrl;
            if (hasFile)
            {
                var fileInfo = new FileInfo(localFile);
                // The picked path is checked again at submit time. The file may have been removed
                // since it was chosen, and symbolic links and device files are refused.
                if (!File.Exists(localFile) || fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) || fileInfo.Attributes.HasFlag(FileAttributes.Device))
                {
                    status.Text = "本地音频文件不可用，请重新选择文件。";
                    return;
                }
                var extension = Path.GetExtension(localFile).Trim();
                if (extension.Length == 0)
                {
                    status.Text = "发布文件需要有明确的文件扩展名，并会作为发布参数传给声音巴士服务。";
                    return;
                }
#if NEVER_DEFINED_VBUS_TEMPORARY_UPLOAD  // the format hint belongs to the temporary upload left out below
                // A null result means the extension is malformed or disagrees with the extension
                // already in the URL. In that case nothing is uploaded.
                var bounded = VBusClient.WithFileFormatHint(submittedUrl, extension.TrimStart('.'));
                if (bounded is null)
                {
                    status.Text = "文件扩展名格式不正确，或与音视频地址里的扩展名不一致，当前文件将保留在声音巴士原本上传的位置。请改用较短的、无编码噪声的扩展名，或保留地址中的原始格式。";
                    return;
                }
                submittedUrl = bounded;
#endif
                // 300 * 1024 * 1024 = 314,572,800 bytes. Empty files are rejected as well, because
                // a zero length cannot be a usable upload.
                const long maximumUploadBytes = 300L * 1024L * 1024L;
                if (fileInfo.Length <= 0 || fileInfo.Length > maximumUploadBytes)
                {
                    status.Text = fileInfo.Length <= 0 ? "本地音频文件为空，无法发布。" : "本地音频文件预计超过300MB，超过声音巴士的上传限制。已经提交给公共端点的文件可能服务端已有备份；若需要删除备份，请在节目管理中删除节目。";
                    return;
                }
                // Left out: a pre-upload to a temporary server path, its independent re-check and
                // cleanup name a protocol the 声音巴士 service does not have (nothing holds its
                // members). The file goes up with the program itself: VBusClient.CreateProgramAsync /
                // UpdateProgramAsync send it as upload_file, with the progress shown below.
#if NEVER_DEFINED_VBUS_TEMPORARY_UPLOAD
                // The media is read through a pending copy rather than straight from the path. A
                // null result stops the flow before any byte is sent.
                var pending = PreparePendingVBusMediaForSubmission(new SecurePendingVBusMedia(localFile), create: true);
                if (pending is null)
                {
                    status.Text = "没有可安全读取的本地媒体副本，本次没有发送任何文件。重新选择文件即可继续。";
                    return;
                }

                var candidateUrl = "";
                var uploaded = false;
                var exclusiveUploadScope = ExclusiveVBusUploadCleanupScope.None;
                try
                {
                    status.Text = "正在读取本地媒体副本。";
                    var mediaBytes = pending.ReadAll(fileInfo.Length);
                    // The bytes read must match the length measured earlier. A file that grew or
                    // shrank in between is treated as invalid, just like an unsupported format.
                    if (mediaBytes is null || mediaBytes.Length <= 0 || mediaBytes.Length != fileInfo.Length || !VBusClient.IsSupportedLocalUploadFileFormat(mediaBytes, extension))
                    {
                        status.Text = "本地音频格式不正确，无法提交。";
                        return;
                    }
                    // The identity is "length:hash", for example "1048576:<hash>" for a 1 MiB
                    // file. Later steps compare the server-side copy against this value.
                    var expectedIdentity = $"{mediaBytes.Length}:{MediaShortHash(mediaBytes)}";
                    SetUploadProgress(uploadProgressCaption, uploadProgressBar, uploadProgressPercent, 0, progressBarMaximum);
                    status.Text = "正在上传本地音频。";

                    // A null scope means no exclusive upload slot was granted. Return without
                    // uploading; the finally block still releases and disposes.
                    var uploadLock = OpenExclusiveVBusUploadCleanupScopeForModalSubmission(
                        session,
                        VBusClient.AlbumIdFromProgramRequestUrl(url.Text),
                        dialog);
                    if (uploadLock is null)
                        return;
                    exclusiveUploadScope = uploadLock.Value;

                    var fileName = Path.GetFileName(localFile);
                    var submittedSourceIdentity =
                        $"vbus-local-upload-v4:{session.Uid}:{mediaBytes.Length}:{MediaShortHash(mediaBytes)}";
                    // Preparation runs off the UI thread. A null result, whether from no cleanup
                    // token or from an identity mismatch, ends the save quietly through the check
                    // below.
                    var prepared = await Task.Run(async () =>
                    {
                        using var cleanupToken = LeaseMultipartCleanupToken(session);
                        if (cleanupToken is null)
                            return null;
                        using var lowResource = SystemLoadGuard.Enter(SystemLoadClass.NetworkAndLightCpu);
                        try
                        {
                            var bytes = mediaBytes;
                            var mediaName = Path.GetFileName(localFile);
                            // If the bytes carry a recovered temporary identity, they are reused
                            // only when that identity matches the one computed locally. Otherwise
                            // the flow stops.
                            if (VBusClient.TryRecoverTemporaryEditingSourceIdentity(bytes, out var recoveredIdentity))
                            {
                                if (!VBusClient.IsSameVBusSourceIdentity(
                                        expectedIdentity,
                                        recoveredIdentity))
                                    return null;
                                return new VBusClient.PreparedVBusLocalMediaUpload(
                                    mediaName,
                                    bytes,
                                    submittedSourceIdentity,
                                    recoveredIdentity);
                            }
                            return await _vbusClient.PrepareLocalMediaUploadAsync(
                                mediaName,
                                bytes,
                                submittedSourceIdentity,
                                expectedStoredIdentity: expectedIdentity,
                                cleanupToken: cleanupToken);
                        }
                        finally
                        {
                            // The cleanup token is removed on every exit from preparation,
                            // including a throw from the client call.
                            RemoveMultipartCleanupToken(session, cleanupToken);
                        }
                    });
                    if (prepared is null || string.IsNullOrWhiteSpace(prepared.VerificationIdentity))
                        return;
                    var savedIdentity = prepared.VerificationIdentity!;
                    SetUploadProgress(uploadProgressCaption, uploadProgressBar, uploadProgressPercent, progressBarMaximum, progressBarMaximum);
                    var appPath = new Uri(prepared.Path, UriKind.Relative);
                    if (!Uri.TryCreate(new Uri(session.ServerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute), appPath, out var candidateUri))
                        throw new VBusApiException("声音巴士没有返回有效的本地文件地址。", "invalid_upload_path");
                    candidateUrl = candidateUri.AbsoluteUri;
                    var finalized = VBusClient.WithFileFormatHint(candidateUrl, extension.TrimStart('.'));
                    if (finalized is null)
                        throw new VBusApiException("文件地址中的格式与扩展名不一致，当前文件将保留在声音巴士原本上传的位置。请改用保留地址原始格式的文件。", "upload_source_format_mismatch");

                    // The uploaded copy is fetched and compared again. Only an identical stored
                    // identity lets the address be used as the program's source.
                    var verified = await Task.Run(async () =>
                        await _vbusClient.IndependentlyVerifyUploadedMediaAsync(session, candidateUrl, savedIdentity));
                    if (verified is null || !verified.HasSameStoredIdentity(savedIdentity))
                    {
                        status.Text = "本地文件未能通过独立复核。当前内容不会保存为播放地址，已上传可能存在的备份已提交给服务端清理。如需彻底删除，可尝试在节目管理中删除对应节目。";
                        return;
                    }

                    // In some edits the existing third-party link is kept as the submitted URL
                    // even though a file was uploaded.
                    if (VBusTemporaryEditingRestorePolicy.ShouldRetainInitialMediaLink(
                            VBusTemporaryEditingRestorePolicy.HadKnownLink(existing),
                            savedIdentity,
                            mediaBytes.Length,
                            editing))
                    {
                        submittedUrl = existing!.ThirdPartyUrl;
                    }
                    // These flags are set only after every check has passed. The finally block
                    // treats anything short of this as a failed upload.
                    uploadedUrl = finalized;
                    fileUploaded = true;
                    uploaded = true;
                }
                catch (Exception ex)
                {
                    status.Text = "文件上传失败：" + EnsureUserFacingErrorMessage(ex.Message, "上传失败，请稍后重试。");
                    return;
                }
                finally
                {
                    // Cleanup runs only when an address was produced but the upload never
                    // completed. The 5-second limit and the swallowed cancel and API errors ensure
                    // the lock release and dispose below always run.
                    if (!uploaded && candidateUrl.Length > 0)
                    {
                        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        try
                        {
                            if (exclusiveUploadScope == ExclusiveVBusUploadCleanupScope.None)
                                await _vbusClient.TryReclaimAbandonedTemporaryLocalMediaUploadAsync(session, candidateUrl, cleanup.Token);
                            else if (exclusiveUploadScope == ExclusiveVBusUploadCleanupScope.FormerAlbum)
                                await _vbusClient.TryDeleteTemporaryLocalMediaUploadAsync(session, candidateUrl, cleanup.Token);
                        }
                        catch (OperationCanceledException) { }
                        catch (VBusApiException) { }
                    }
                    // The lock release and pending-copy dispose run on every path, including the
                    // early returns inside the try.
                    ReleaseExclusiveVBusUploadCleanupScope(exclusiveUploadScope);
                    pending.Dispose();
                }
#endif
                // Another account check follows the upload, because it can take long. A verified
                // file is not saved under a different account.
                if (!IsVBusAccountContextCurrent(session, accountGeneration))
                {
                    if (fileUploaded)
                        status.Text = "文件已上传并通过校验，但当前账号已切换。请重新打开编辑窗口并确认文件后再保存。";
                    return;
                }
            }
            status.Text = editing ? "正在保存节目。" : "正在发布节目。";
            // Any earlier submission is cancelled before a new source is created, so two saves
            // never run against the same dialog at once.
            submitCts?.Cancel();
            submitCts?.Dispose();
            submitCts = CreateVBusAccountOperationCancellation();
            var cancellation = submitCts;
            // Disabling both buttons blocks double submission. The keyboard handler also honours
            // this state.
            save.Enabled = false; cancel.Enabled = false;
            try
            {
                var selectedAlbum = album.SelectedItem as MusicSong;
                // The publish call dereferences the selected album without a null guard. It relies
                // on the combo box always having a selection, which the non-empty list and the
                // clamped index provide.
                // A third-party address wins; the local file is sent only without one.
                var usesLocalUpload = hasFile && string.IsNullOrEmpty(submittedUrl);
                var uploadProgress = usesLocalUpload
                    ? new Progress<VBusUploadProgress>(progress => SetUploadProgress(uploadProgressCaption, uploadProgressBar, uploadProgressPercent, progress.Percent, progressBarMaximum))
                    : null;
                var result = editing
                    ? await _vbusClient.UpdateProgramAsync(session, existing!.ProgramId, name.Text, description.Text, selectedAlbum?.Id ?? "", tags.Text, submittedUrl ?? "", usesLocalUpload ? localFile : "", cancellation.Token, uploadProgress: uploadProgress)
                    : await _vbusClient.CreateProgramAsync(session, name.Text, description.Text, selectedAlbum!.Id, tags.Text, submittedUrl ?? "", usesLocalUpload ? localFile : "", cancellation.Token, uploadProgress: uploadProgress);
                Announce(usesLocalUpload ? "上传成功" : result.Message);
                status.Text = result.Message;
                var refreshed = await RefreshVBusMyProfileAsync();
                // The program was already saved. A failed refresh only leaves the dialog open and
                // tells the user to reload the page manually.
                if (!refreshed)
                {
                    Announce("节目已" + (editing ? "保存" : "发布") + "，但我的页面需要手动刷新。");
                    return;
                }
                VBusReturnToProgramsAfterPublish(result.ItemId.Length > 0 ? result.ItemId : existing?.ProgramId ?? "");
                dialog.Close();
            }
            catch (Exception ex)
            {
                status.Text = "提交失败：" + EnsureUserFacingErrorMessage(ex.Message, "提交失败，请稍后重试。");
            }
            finally
            {
                // If the field no longer points at this source, because FormClosed nulled it or a
                // newer click replaced it, then this handler is the sole owner and must cancel and
                // dispose it. Otherwise the source stays for FormClosed to release.
                if (!ReferenceEquals(submitCts, cancellation))
                {
                    cancellation.Cancel();
                    cancellation.Dispose();
                }
                save.Enabled = true; cancel.Enabled = true;
            }
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(key =>
        {
            // Save shortcuts act only while save is enabled. Returning false during a submission
            // lets the key pass through unhandled.
            if (key == (Keys.Control | Keys.S))
            {
                if (save.Enabled)
                {
                    save.PerformClick();
                    return true;
                }
                return false;
            }
            // Escape is always consumed. During a submission cancel is disabled, so the dialog
            // stays open and the in-flight request is not abandoned.
            if (key is not Keys.Escape) return false;
            if (cancel.Enabled) cancel.PerformClick();
            return true;
        });
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => name.Focus();
        try
        {
            dialog.ShowDialog(this);
        }
        finally
        {
            // This also cancels after the modal loop ends, whether the dialog was closed normally
            // or ShowDialog threw.
            submitCts?.Cancel();
        }
    }
    /// <summary>
    /// Shows the create or edit dialog for an album. A null `existing` means create. It follows the
    /// same account-generation and submission-ownership rules as the program editor.
    /// </summary>
    private async System.Threading.Tasks.Task ShowVBusAlbumEditorDialogAsync(VBusAlbumDetail? existing)
    {
        var session = _vbusAccountSession;
        var accountGeneration = _vbusAccountGeneration;
        if (!IsVBusAccountContextCurrent(session, accountGeneration))
        {
            return;
        }
        if (session is null || string.IsNullOrWhiteSpace(session.Token) || string.IsNullOrWhiteSpace(session.Uid))
        {
            Announce("请重新登录声音巴士账号后再新建或编辑专辑。");
            return;
        }

        var editing = existing is not null;
        using var dialog = new CommandKeyForm
        {
            Text = editing ? "编辑专辑" : "新建专辑",
            Width = 560,
            Height = 380,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false
        };
        var name = new TextBox { Left = 112, Top = 18, Width = 400, MaxLength = 200, Text = existing?.Name ?? "", AccessibleName = "专辑名称" };
        var description = new TextBox
        {
            Left = 112,
            Top = 58,
            Width = 400,
            Height = 140,
            MaxLength = 5000,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Text = existing?.Description ?? "",
            AccessibleName = "专辑描述"
        };
        var status = new Label { Left = 16, Top = 216, Width = 496, Height = 36, Text = "", AccessibleName = "提交状态" };
        var save = new Button { Left = 322, Top = 270, Width = 90, Text = editing ? "保存" : "新建" };
        var cancel = new Button { Left = 422, Top = 270, Width = 90, Text = "取消" };
        dialog.Controls.Add(new Label { Left = 16, Top = 22, Width = 88, Text = "专辑名称" });
        dialog.Controls.Add(name);
        dialog.Controls.Add(new Label { Left = 16, Top = 62, Width = 88, Text = "专辑描述" });
        dialog.Controls.Add(description);
        dialog.Controls.Add(status);
        dialog.Controls.Add(save);
        dialog.Controls.Add(cancel);
        CancellationTokenSource? submitCts = null;
        dialog.FormClosed += delegate
        {
            submitCts?.Cancel();
            submitCts?.Dispose();
            submitCts = null;
        };
        save.Click += async delegate
        {
            // The generation is re-read on each click so an account switch after opening is caught
            // before sending.
            accountGeneration = _vbusAccountGeneration;
            if (!IsVBusAccountContextCurrent(session, accountGeneration))
            {
                status.Text = "声音巴士账号已变更，请重新打开专辑编辑窗口。";
                return;
            }
            status.Text = editing ? "正在保存专辑。" : "正在新建专辑。";
            submitCts?.Cancel();
            submitCts?.Dispose();
            submitCts = CreateVBusAccountOperationCancellation();
            var cancellation = submitCts;
            save.Enabled = false; cancel.Enabled = false;
            try
            {
                var result = editing
                    ? await _vbusClient.UpdateAlbumAsync(session, existing!.AlbumId, name.Text, description.Text, cancellation.Token)
                    : await _vbusClient.CreateAlbumAsync(session, name.Text, description.Text, cancellation.Token);
                status.Text = result.Message;
                Announce(EnsureUserFacingErrorMessage(result.Message, editing ? "专辑已保存。" : "专辑已新建。"));
                var refreshed = await RefreshVBusMyProfileAsync();
                if (!refreshed)
                {
                    Announce("专辑已" + (editing ? "保存" : "新建") + "，但我的页面需要手动刷新。");
                    return;
                }
                VBusReturnToAlbumsAfterPublish(result.ItemId, existing?.AlbumId);
                dialog.Close();
            }
            catch (Exception ex)
            {
                status.Text = "提交失败：" + EnsureUserFacingErrorMessage(ex.Message, "提交失败，请稍后重试。");
            }
            finally
            {
                // Cancel and dispose only when this click still owns the source. A source still
                // held by the field is left for FormClosed.
                if (!ReferenceEquals(submitCts, cancellation))
                {
                    cancellation.Cancel();
                    cancellation.Dispose();
                }
                save.Enabled = true; cancel.Enabled = true;
            }
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(key =>
        {
            if (key == (Keys.Control | Keys.S))
            {
                if (save.Enabled)
                {
                    save.PerformClick();
                    return true;
                }
                return false;
            }
            if (key is not Keys.Escape) return false;
            if (cancel.Enabled) cancel.PerformClick();
            return true;
        });
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => name.Focus();
        try
        {
            dialog.ShowDialog(this);
        }
        finally
        {
            submitCts?.Cancel();
        }
    }

    /// <summary>
    /// Loads the selected program's detail and opens the editor. The detail must match the selected
    /// id and belong to the current account, and a mismatch is reported as an error.
    /// </summary>
    private async System.Threading.Tasks.Task EditSelectedVBusProgramAsync()
    {
        var song = SelectedMusicSong();
        var session = _vbusAccountSession;
        var accountGeneration = _vbusAccountGeneration;
        if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
        if (song is null || session is null || string.IsNullOrWhiteSpace(session.Token)) return;

        using var cancellation = CreateVBusAccountOperationCancellation();
        try
        {
            SetPassiveStatus("正在读取节目详情。");
            var detail = await _vbusClient.GetProgramDetailAsync(session, song.Id, cancellation.Token);
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            // Ids are compared ordinally so that a server response for a different item is never
            // edited in place of the selected one.
            if (!detail.ProgramId.Equals(song.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("声音巴士返回的详情与所选内容不一致");
            }
            if (!detail.Uid.Equals(session.Uid, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("只能编辑当前账号自己发布的节目");
            }
            await ShowVBusProgramEditorDialogAsync(detail);
        }
        catch (Exception ex)
        {
            // Errors from a session that has since been replaced are discarded instead of shown.
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, ex.Message, "编辑节目失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Deletes the selected program after confirming it matches the selection and is owned by the
    /// current account.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteSelectedVBusProgramAsync()
    {
        var song = SelectedMusicSong();
        var session = _vbusAccountSession;
        var accountGeneration = _vbusAccountGeneration;
        if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
        if (song is null || session is null || string.IsNullOrWhiteSpace(session.Token)) return;

        using var cancellation = CreateVBusAccountOperationCancellation();
        try
        {
            SetPassiveStatus("正在核对节目详情。");
            var detail = await _vbusClient.GetProgramDetailAsync(session, song.Id, cancellation.Token);
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            if (!detail.ProgramId.Equals(song.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("声音巴士返回的详情与所选内容不一致");
            }
            if (!detail.Uid.Equals(session.Uid, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("只能删除当前账号自己发布的节目");
            }
            // The server's name is preferred, and the list entry's name is used when the server
            // returns an empty one.
            var name = detail.Name.Length > 0 ? detail.Name : song.Name;
            if (ThemedMessageBox.Show(this, "确定永久删除节目《" + name + "》吗？此操作不能恢复。", "删除节目", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // The confirmation box is modal and the account can change while it is open. The check
            // is repeated before the irreversible delete.
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            var result = await _vbusClient.DeleteProgramAsync(session, detail.ProgramId, cancellation.Token);
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, result.Message, "删除节目", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The checks and the refresh short-circuit in order. The programs page opens only if
            // the account is still current before and after a successful refresh.
            if (!IsVBusAccountContextCurrent(session, accountGeneration) || !await RefreshVBusMyProfileAsync() || !IsVBusAccountContextCurrent(session, accountGeneration)) return;
            await OpenVBusMySectionAsync("programs", false);
        }
        catch (Exception ex)
        {
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, ex.Message, "删除节目失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async System.Threading.Tasks.Task EditSelectedVBusAlbumAsync()
    {
        var song = SelectedMusicSong();
        var session = _vbusAccountSession;
        var accountGeneration = _vbusAccountGeneration;
        if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
        if (song is null || session is null || string.IsNullOrWhiteSpace(session.Token)) return;

        using var cancellation = CreateVBusAccountOperationCancellation();
        try
        {
            SetPassiveStatus("正在读取专辑详情。");
            var detail = await _vbusClient.GetAlbumDetailAsync(session, song.Id, cancellation.Token);
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            if (!detail.AlbumId.Equals(song.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("声音巴士返回的详情与所选内容不一致");
            }
            if (!detail.Uid.Equals(session.Uid, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("只能编辑当前账号自己的专辑");
            }
            await ShowVBusAlbumEditorDialogAsync(detail);
        }
        catch (Exception ex)
        {
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, ex.Message, "编辑专辑失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Deletes the selected album under the same matching and ownership checks as program deletion.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteSelectedVBusAlbumAsync()
    {
        var song = SelectedMusicSong();
        var session = _vbusAccountSession;
        var accountGeneration = _vbusAccountGeneration;
        if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
        if (song is null || session is null || string.IsNullOrWhiteSpace(session.Token)) return;

        using var cancellation = CreateVBusAccountOperationCancellation();
        try
        {
            SetPassiveStatus("正在核对专辑详情。");
            var detail = await _vbusClient.GetAlbumDetailAsync(session, song.Id, cancellation.Token);
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            if (!detail.AlbumId.Equals(song.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("声音巴士返回的详情与所选内容不一致");
            }
            if (!detail.Uid.Equals(session.Uid, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("只能删除当前账号自己的专辑");
            }
            // When the album still holds programs, the prompt warns that the server may refuse the
            // delete instead of promising it.
            var prompt = detail.ProgramCount > 0
                ? "专辑《" + detail.Name + "》中还有 " + detail.ProgramCount + " 个节目，服务器可能拒绝删除。仍要继续吗？"
                : "确定永久删除专辑《" + detail.Name + "》吗？此操作不能恢复。";
            if (ThemedMessageBox.Show(this, prompt, "删除专辑", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            var result = await _vbusClient.DeleteAlbumAsync(session, detail.AlbumId, cancellation.Token);
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, result.Message, "删除专辑", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (!IsVBusAccountContextCurrent(session, accountGeneration) || !await RefreshVBusMyProfileAsync() || !IsVBusAccountContextCurrent(session, accountGeneration)) return;
            await OpenVBusMySectionAsync("albums", false);
        }
        catch (Exception ex)
        {
            if (!IsVBusAccountContextCurrent(session, accountGeneration)) return;
            ThemedMessageBox.Show(this, ex.Message, "删除专辑失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Opens the sign-up page in the default browser. Failures are shown against the given owner
    /// window, not the main form.
    /// </summary>
    private void OpenVBusRegistration(Form owner)
    {
        try
        {
            // UseShellExecute must be true on .NET for a URL to open in the browser. Without it,
            // starting the process fails.
            Process.Start(new ProcessStartInfo("https://www.vbus.cc/register") { UseShellExecute = true });
            Announce("已在浏览器打开声音巴士注册页面。");
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(owner, "无法打开声音巴士注册页面：" + ex.Message, "前往注册", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
