/*
 * Shows a dialog that publishes a new program into an album or edits an existing one. Its fields
 * are title, description, album choice, comma-joined tags, an optional local audio file and a
 * third-party URL. The method moves onto the UI thread, requires an account session and a current
 * album, builds the controls, and shares one submitCts that marks a submission in progress and is
 * cancelled by the cancel button, Escape or closing the form. The browse handler checks extension
 * and size before accepting a file. SubmitEditorAsync treats the submission as a local upload only
 * when a file is chosen and the URL is empty, and wires a Progress reporter to the progress
 * controls. On success the dialog closes, the profile is refreshed and the programs section is
 * reopened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

#nullable enable

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// A null detail means publish a new program. A non-null detail switches captions, prefilled
    /// fields, the URL label and the client call to edit mode.
    /// </summary>
    private async Task ShowVBusProgramEditorDialogAsync(VBusProgramDetail? existing)
    {
        // Disposal is checked directly only on the UI thread. Off-thread, the marshalled re-call
        // repeats this check.
        if (_isClosing || !_uiHost.InvokeRequired && (IsDisposed || Disposing))
        {
            return;
        }

        if (_uiHost.InvokeRequired)
        {
            try
            {
                // Re-runs this method on the UI thread. If the host is disposed meanwhile, the
                // exception is swallowed, and the method returns after the hop in every case.
                await _uiHost.InvokeAsync(() => ShowVBusProgramEditorDialogAsync(existing));
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }

        var account = await EnsureVBusAccountSessionAsync();
        if (account is null)
        {
            return;
        }

        // Captured with the account so IsVBusAccountContextCurrent can detect a session change
        // during any later await.
        var accountGeneration = _accountGeneration;

        var editing = existing is not null;
        // Without a current album nothing is shown, even in edit mode, because the header text and
        // the fallback album list both use it.
        if (_currentMusicAlbum is null)
        {
            return;
        }

        var dialog = new CommandKeyForm
        {
            Text = editing ? "编辑节目" : "发布节目",
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(DpiS(650), DpiS(610)),
            MinimumSize = new Size(DpiS(580), DpiS(560)),
            Font = new Font("Microsoft YaHei UI", 12, FontStyle.Regular),
            BackColor = SystemColors.Control
        };
        ConfigureThemedDialog(dialog);
        CancellationTokenSource? submitCts = null;
        // Closing the dialog by any route cancels an in-flight request. The variable is captured,
        // so the handler sees the current source.
        dialog.FormClosed += (_, _) => submitCts?.Cancel();
        // Clamps the size and minimum size to the working area so the dialog fits small screens.
        // For example, a DpiS(610) height larger than a 700-pixel working area becomes 700.
        Rectangle workArea = Screen.FromControl(dialog).WorkingArea;
        dialog.Size = new Size(Math.Min(dialog.Width, workArea.Width), Math.Min(dialog.Height, workArea.Height));
        dialog.MinimumSize = new Size(Math.Min(dialog.MinimumSize.Width, workArea.Width), Math.Min(dialog.MinimumSize.Height, workArea.Height));

        try
        {
            var message = new Label
            {
                Text = editing
                    ? $"{account.UserName}（{account.Uid}）正在编辑节目：\r\n{existing!.Title}"
                    : $"{account.UserName}（{account.Uid}）正在发布到：\r\n专辑：{_currentMusicAlbum!.Name}",
                Location = new Point(DpiS(18), DpiS(14)),
                Size = new Size(DpiS(600), DpiS(76)),
                AutoEllipsis = true
            };

            var nameLabel = new Label { Text = "节目标题（&N）：", Location = new Point(DpiS(18), DpiS(106)), Size = new Size(DpiS(150), DpiS(24)) };
            var name = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(102)),
                Size = new Size(DpiS(410), DpiS(30)),
                Text = editing ? existing!.Title : "",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                MaxLength = 64
            };
            nameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var descriptionLabel = new Label { Text = "节目简介（&D）：", Location = new Point(DpiS(18), DpiS(152)), Size = new Size(DpiS(150), DpiS(24)) };
            var description = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(148)),
                Size = new Size(DpiS(410), DpiS(104)),
                Text = editing ? existing!.Description : "",
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                MaxLength = 512,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                AcceptsTab = true
            };
            descriptionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var albumLabel = new Label { Text = "所属专辑（&A）：", Location = new Point(DpiS(18), DpiS(268)), Size = new Size(DpiS(150), DpiS(24)) };
            var album = new ComboBox
            {
                Location = new Point(DpiS(178), DpiS(264)),
                Size = new Size(DpiS(410), DpiS(30)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The album choices are the cached editor albums when there are any, otherwise just
            // the current album.
            var albumOptions = _vbusEditorAlbums.Count > 0
                ? _vbusEditorAlbums
                : [_currentMusicAlbum!];
            foreach (var item in albumOptions)
            {
                album.Items.Add(item);
            }
            albumLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Preselects by ordinal Id match: the program's AlbumId when editing, otherwise the
            // current album's Id. If nothing matches, the first item is selected.
            var selectedAlbum = editing
                ? albumOptions.FirstOrDefault(item => item.Id.Equals(existing!.AlbumId, StringComparison.Ordinal))
                : albumOptions.FirstOrDefault(item => item.Id.Equals(_currentMusicAlbum!.Id, StringComparison.Ordinal));
            if (album.Items.Count > 0)
            {
                album.SelectedItem = selectedAlbum ?? album.Items[0];
            }
            album.AccessibleName = "节目所属专辑";

            var tagsLabel = new Label { Text = "标签（&T）：", Location = new Point(DpiS(18), DpiS(310)), Size = new Size(DpiS(150), DpiS(24)) };
            // Existing tags are joined with commas. A new program, or a null tag list, gives an
            // empty field.
            var tags = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(306)),
                Size = new Size(DpiS(410), DpiS(30)),
                Text = string.Join(",", existing?.Tags ?? []),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                MaxLength = 1024
            };
            tagsLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var fileLabel = new Label { Text = "本地音频文件（&F）：", Location = new Point(DpiS(18), DpiS(356)), Size = new Size(DpiS(150), DpiS(24)) };
            // Read-only, so it is filled only by the browse handler, which has already checked the
            // file's extension and size.
            var file = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(352)),
                Size = new Size(DpiS(300), DpiS(30)),
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true
            };
            fileLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var browse = new Button
            {
                Text = "浏览(&R)...",
                Location = new Point(DpiS(498), DpiS(350)),
                Size = new Size(DpiS(90), DpiS(34)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            var urlLabel = new Label
            {
                Text = editing ? "原第三方播放地址 URL1（&U）：" : "第三方播放地址 URL1（&U）：",
                Location = new Point(DpiS(18), DpiS(398)),
                Size = new Size(DpiS(150), DpiS(24))
            };
            // Prefilled with the existing third-party URL. Any non-empty text here makes the
            // submission a non-upload, even when a file is also chosen.
            var url = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(394)),
                Size = new Size(DpiS(410), DpiS(30)),
                Text = existing?.ThirdPartyUrl ?? "",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                MaxLength = 2000
            };
            urlLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // The three progress controls stay hidden until a file is chosen or an upload starts.
            var progressCaption = new Label
            {
                Text = "上传进度",
                Location = new Point(DpiS(178), DpiS(432)),
                Size = new Size(DpiS(410), DpiS(22)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Visible = false,
                TabIndex = 9
            };
            var progress = new ProgressBar
            {
                Location = new Point(DpiS(178), DpiS(454)),
                Size = new Size(DpiS(340), DpiS(24)),
                Style = ProgressBarStyle.Blocks,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                TabIndex = 10
            };
            progress.AccessibleName = "音频上传进度";
            progress.AccessibleDescription = "尚未开始上传，0%";
            progress.AccessibleRole = AccessibleRole.ProgressBar;
            var progressPercent = new Label
            {
                Text = "0%",
                Location = new Point(DpiS(534), DpiS(452)),
                Size = new Size(DpiS(54), DpiS(28)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
                TabIndex = 11
            };
            progressPercent.AccessibleName = "上传进度百分比：0%";

            var status = new Label
            {
                Text = editing
                    ? "保留当前地址可只更新基础信息；填写 URL1 可替换地址；选择文件并保留第三方地址时会同时上传文件和 URL1。如同时填写，会以个人编辑接口保存的实际结果为准。"
                    : "第三方地址与本地文件至少选择一种。选择本地文件后会先校验 MIME、时长和 1 到 256KB 头像，再开始上传。",
                Location = new Point(DpiS(178), DpiS(486)),
                Size = new Size(DpiS(410), DpiS(36)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                TabIndex = 12
            };
            status.AccessibleName = "节目提交状态";
            status.AccessibleRole = AccessibleRole.StaticText;

            var save = new Button
            {
                Text = editing ? "保存节目(&S)" : "发布节目(&S)",
                Location = new Point(DpiS(484), DpiS(524)),
                Size = new Size(DpiS(104), DpiS(36)),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                TabIndex = 20
            };
            var cancel = new Button
            {
                Text = "取消",
                Location = new Point(DpiS(590), DpiS(524)),
                Size = new Size(DpiS(48), DpiS(36)),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                TabIndex = 21
            };

            bool SessionContextIsCurrent() =>
                IsVBusAccountContextCurrent(account, accountGeneration);

            bool DialogIsOpen() =>
                SessionContextIsCurrent() && !dialog.IsDisposed && !dialog.Disposing;

            // Resets caption, bar and percent label to 0%, including their accessible text, and
            // shows or hides all three together. Used when a file is chosen, when an upload starts
            // and after a cancellation.
            void ShowUploadProgress(bool show)
            {
                progressCaption.Text = "上传进度";
                progressCaption.Visible = show;
                progress.Value = 0;
                progress.AccessibleDescription = "尚未开始上传，0%";
                progress.Visible = show;
                progressPercent.Text = "0%";
                progressPercent.AccessibleName = "上传进度百分比：0%";
                progressPercent.AccessibleDescription = "本地音频尚未开始上传";
                progressPercent.Visible = show;
            }

            // Maps one progress report onto the bar, percent label and status, and writes the same
            // description to the accessible text so screen readers hear it. Out-of-range percents
            // are clamped: 120 shows 100% and -5 shows 0%.
            void ReportUploadProgress(VBusUploadProgress uploadProgress)
            {
                var percent = Math.Clamp(uploadProgress.Percent, 0, 100);
                var stageText = uploadProgress.Stage switch
                {
                    VBusUploadStage.Validating => "正在校验本地音频",
                    VBusUploadStage.Uploading => "正在上传本地音频",
                    VBusUploadStage.Completed => "本地音频上传完成",
                    _ => "正在处理本地音频"
                };
                // Byte counts are appended only when a total is known and the stage is not
                // Validating. For example, an Uploading report with positive BytesSent and
                // TotalBytes adds both amounts, formatted by Utils.FormatBytes, in parentheses.
                var byteText = uploadProgress.TotalBytes > 0 && uploadProgress.Stage != VBusUploadStage.Validating
                    ? $"（{Utils.FormatBytes(uploadProgress.BytesSent)} / {Utils.FormatBytes(uploadProgress.TotalBytes)}）"
                    : "";
                var description = $"{stageText}：{percent}%{byteText}";
                // During validation the caption switches to the file-check label; every other
                // stage uses the upload caption.
                progressCaption.Text = uploadProgress.Stage == VBusUploadStage.Validating ? "文件校验" : "上传进度";
                progressCaption.Visible = true;
                progress.Value = percent;
                progress.AccessibleDescription = description;
                progress.Visible = true;
                progressPercent.Text = $"{percent}%";
                progressPercent.AccessibleName = $"上传进度百分比：{percent}%";
                progressPercent.AccessibleDescription = description;
                progressPercent.Visible = true;
                status.Text = description;
            }

            void SetEditorEnabled(bool enabled)
            {
                name.Enabled = enabled;
                description.Enabled = enabled;
                album.Enabled = enabled;
                tags.Enabled = enabled;
                url.Enabled = enabled;
                browse.Enabled = enabled;
                save.Enabled = enabled;
                cancel.Text = enabled ? "取消" : "取消提交";
            }

            // Closes the dialog when the context is stale or nothing is running. Otherwise it
            // cancels the token, resets the progress area (shown only if a file path is set) and
            // waits for SubmitEditorAsync to report the cancellation.
            void RequestCancel()
            {
                if (!DialogIsOpen())
                {
                    dialog.Close();
                    return;
                }

                if (submitCts is null)
                {
                    dialog.Close();
                    return;
                }

                submitCts.Cancel();
                ShowUploadProgress(file.Text.Trim().Length > 0);
                status.Text = "正在取消，请稍候。";
                Announce("正在取消节目提交。");
            }

            // Lets the user pick one audio file and accepts it only after its extension and size
            // pass the checks below.
            browse.Click += (_, _) =>
            {
                using var dialogBox = new OpenFileDialog
                {
                    Title = "选择要上传的音频文件",
                    Filter = "支持的音频文件|*.mp3;*.ogg;*.m4a;*.flac;*.wav|所有文件|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };
                if (dialogBox.ShowDialog(dialog) != DialogResult.OK)
                {
                    return;
                }

                var selectedFile = new FileInfo(dialogBox.FileName);
                var extension = selectedFile.Extension.ToLowerInvariant();
                // The extension is checked again because the filter's all-files option lets any
                // file through. Lowercasing lets ".MP3" pass.
                if (extension is not (".mp3" or ".ogg" or ".m4a" or ".flac" or ".wav"))
                {
                    ThemedMessageBox.Show(dialog, "只支持 MP3、OGG、M4A、FLAC 或 WAV 音频文件。", "文件格式不支持", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Files over 102400000 bytes are rejected. A file of exactly 102400000 bytes is
                // accepted.
                if (selectedFile.Length > 102400000L)
                {
                    ThemedMessageBox.Show(dialog, "音频文件不能超过 102400000 字节。", "文件太大", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Accepting a file shows an empty progress area. Nothing is uploaded until submit.
                file.Text = dialogBox.FileName;
                ShowUploadProgress(true);
                status.Text = "已选择本地音频文件，尚未开始上传。";
            }
            ;

            // An async void click handler. The awaited client and follow-up calls run inside try
            // so failures stay in the dialog as a status and message box.
            async void SubmitEditorAsync(object? sender, EventArgs eventArgs)
            {
                // Ignored while a submission is running or once the session or dialog is gone.
                if (submitCts is not null || !DialogIsOpen())
                {
                    return;
                }

                if (name.Text.Trim().Length == 0)
                {
                    ThemedMessageBox.Show(dialog, "请输入节目标题。", dialog.Text);
                    name.Focus();
                    return;
                }

                // The selection must be a MusicSong with a non-blank Id; that Id is sent as the
                // target album.
                if (album.SelectedItem is not MusicSong selectedAlbum || string.IsNullOrWhiteSpace(selectedAlbum.Id))
                {
                    ThemedMessageBox.Show(dialog, "请选择所属专辑。", dialog.Text);
                    album.Focus();
                    return;
                }

                // A new program needs a URL or a file. In edit mode both may be empty, so only the
                // basic fields are sent.
                if (!editing && url.Text.Trim().Length == 0 && file.Text.Trim().Length == 0)
                {
                    ThemedMessageBox.Show(dialog, "请填写第三方播放地址或选择本地音频文件。", dialog.Text);
                    url.Focus();
                    return;
                }

                var thirdPartyUrl = url.Text.Trim();
                var filePath = file.Text.Trim();
                // For example, a file with an empty URL gives true: progress is reported and the
                // success text is fixed. A file plus a URL gives false: there is no reporter and
                // the server's message is shown. Both values are passed to the client either way.
                var usingLocalFile = filePath.Length > 0 && thirdPartyUrl.Length == 0;
                submitCts = CreateVBusAccountOperationCancellation();
                var submitToken = submitCts.Token;
                IProgress<VBusUploadProgress>? uploadProgressReporter = null;
                // Progress<T> captures the UI synchronization context at construction, so its
                // callbacks run on the UI thread. Reports that arrive after cancellation or after
                // the dialog closes are dropped.
                uploadProgressReporter = usingLocalFile
                    ? new Progress<VBusUploadProgress>(progressReport =>
                        {
                            if (submitToken.IsCancellationRequested || !DialogIsOpen())
                            {
                                return;
                            }

                            ReportUploadProgress(progressReport);
                        })
                    : null;
                SetEditorEnabled(false);
                if (usingLocalFile)
                {
                    ShowUploadProgress(true);
                    status.Text = "正在计算文件校验并上传，请稍候。";
                }
                else
                {
                    status.Text = "正在提交，请稍候。";
                }

                Announce(editing ? "正在保存节目修改。" : "正在发布节目。");
                try
                {
                    // Both calls receive the trimmed URL and file path, while name, description
                    // and tags are sent as typed.
                    var result = editing
                        ? await _vbusClient.UpdateProgramAsync(
                            account, existing!.ProgramId, name.Text, description.Text, selectedAlbum.Id, tags.Text,
                            thirdPartyUrl, filePath, submitToken, uploadProgressReporter)
                        : await _vbusClient.CreateProgramAsync(
                            account, name.Text, description.Text, selectedAlbum.Id, tags.Text,
                            thirdPartyUrl, filePath, submitToken, uploadProgressReporter);
                    // If the session or dialog went away during the request, the method returns;
                    // finally still disposes the source.
                    if (!DialogIsOpen())
                    {
                        return;
                    }

                    // A cancel that lands after the request finished is reported as a
                    // cancellation, not a success.
                    submitToken.ThrowIfCancellationRequested();

                    // A local upload shows a fixed success text and title; otherwise the client's
                    // result message is shown.
                    ThemedMessageBox.Show(
                        dialog,
                        usingLocalFile ? "上传成功" : result.Message,
                        usingLocalFile ? "上传完成" : editing ? "编辑节目" : "发布节目",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    if (!DialogIsOpen())
                    {
                        return;
                    }

                    // Disposed and cleared before Close so the FormClosed handler does not cancel
                    // a disposed source.
                    submitCts.Dispose();
                    submitCts = null;
                    dialog.Close();
                    // The session is checked again after the refresh because it may change while
                    // the refresh is awaited.
                    if (SessionContextIsCurrent() && await RefreshVBusMyProfileAsync() && SessionContextIsCurrent())
                    {
                        // openPrivate is true unless the current album entry's section type is
                        // "programs".
                        var openPrivate = VBusClient.UserSectionTypeFromEntry(_currentMusicAlbum?.Id) != "programs";
                        await OpenVBusMySectionAsync("programs", openPrivate);
                    }
                }
                catch (OperationCanceledException)
                {
                    if (!DialogIsOpen())
                    {
                        return;
                    }

                    // The progress area is reset and shown whenever a file path was chosen, even
                    // if the URL took precedence for this submission.
                    ShowUploadProgress(filePath.Length > 0);
                    status.Text = "已取消提交。";
                    Announce("节目提交已取消。");
                }
                catch (Exception ex)
                {
                    if (!DialogIsOpen())
                    {
                        return;
                    }

                    status.Text = "提交失败。";
                    ThemedMessageBox.Show(
                        dialog,
                        ex.Message,
                        editing ? "编辑节目失败" : "发布节目失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                finally
                {
                    // Runs on every path. It clears submitCts so Save works again and re-enables
                    // the editor only while the dialog is still open.
                    submitCts?.Dispose();
                    submitCts = null;
                    if (DialogIsOpen())
                    {
                        SetEditorEnabled(true);
                    }
                }
            }

            save.Click += SubmitEditorAsync;
            cancel.Click += (_, _) => RequestCancel();
            // While a request runs, Escape cancels it instead of closing the dialog. Otherwise the
            // key goes to CloseDialogOnEscape.
            dialog.CommandKeyHandler = keys =>
            {
                if (keys == Keys.Escape && submitCts is not null)
                {
                    RequestCancel();
                    return true;
                }

                return CloseDialogOnEscape(dialog, keys);
            };
            dialog.Controls.AddRange([
                message,
                nameLabel,
                name,
                descriptionLabel,
                description,
                albumLabel,
                album,
                tagsLabel,
                tags,
                fileLabel,
                file,
                browse,
                urlLabel,
                url,
                progressCaption,
                progress,
                progressPercent,
                status,
                save,
                cancel
            ]);
            // Enter triggers publish or save and Esc triggers the cancel button, so keys follow
            // the same paths as clicks.
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;
            dialog.Shown += (_, _) => name.Focus();
            ShowThemedDialog(dialog);
        }
        catch
        {
            // If building or showing the dialog throws, any in-flight request is cancelled and its
            // source disposed before the exception is rethrown.
            submitCts?.Cancel();
            submitCts?.Dispose();
            throw;
        }
    }
}
