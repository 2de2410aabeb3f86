/*
 * Shows a dialog that creates a new VBus album or edits an existing one, after moving onto the UI
 * thread and obtaining an account session. The dialog's local functions share one submitCts: while
 * it is non-null a submission is in progress. SubmitEditor creates it, RequestCancel and Escape
 * cancel it, and closing the form cancels it. After every await the code re-checks that the
 * captured account and generation are still current and the dialog is alive, and closes the dialog
 * if not. A successful save closes the dialog, refreshes the profile and reopens the albums
 * section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

#nullable enable

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// A null detail means create. A non-null detail switches every caption, prefilled field and
    /// client call to edit mode.
    /// </summary>
    private async Task ShowVBusAlbumEditorDialogAsync(VBusAlbumDetail? existing)
    {
        // Disposal is only tested here when already on the UI thread. Off-thread, the re-invoked
        // call repeats this check after it has been marshalled.
        if (_isClosing || !_uiHost.InvokeRequired && (IsDisposed || Disposing))
        {
            return;
        }

        if (_uiHost.InvokeRequired)
        {
            try
            {
                // Re-enters this method on the UI thread, so everything below runs only there. If
                // the host is disposed during the hop, the call ends silently.
                await _uiHost.InvokeAsync(() => ShowVBusAlbumEditorDialogAsync(existing));
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            return;
        }

        // A null account means there is no usable session, so no dialog is shown.
        var account = await EnsureVBusAccountSessionAsync();
        if (account is null)
        {
            return;
        }

        // Snapshot of the generation counter. Together with account, it is compared by
        // IsVBusAccountContextCurrent so that work started under one session is abandoned if the
        // session changes while the dialog is open or a request is in flight.
        var accountGeneration = _accountGeneration;

        var editing = existing is not null;
        var dialog = new CommandKeyForm
        {
            Text = editing ? "编辑专辑" : "创建专辑",
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(DpiS(560), DpiS(430)),
            MinimumSize = new Size(DpiS(500), DpiS(380)),
            Font = new Font("Microsoft YaHei UI", 12, FontStyle.Regular),
            BackColor = SystemColors.Control
        };
        ConfigureThemedDialog(dialog);
        CancellationTokenSource? submitCts = null;
        // Closing the window by any route cancels an in-flight request. The lambda captures the
        // variable, not its value, so it sees whichever source is current at close time.
        dialog.FormClosed += (_, _) => submitCts?.Cancel();
        // Clamps both the size and the minimum size to the screen's working area so the dialog
        // fits small displays. For example, if DpiS(430) is 645 and the working area is 600 high,
        // the height becomes 600.
        Rectangle workArea = Screen.FromControl(dialog).WorkingArea;
        dialog.Size = new Size(Math.Min(dialog.Width, workArea.Width), Math.Min(dialog.Height, workArea.Height));
        dialog.MinimumSize = new Size(Math.Min(dialog.MinimumSize.Width, workArea.Width), Math.Min(dialog.MinimumSize.Height, workArea.Height));

        try
        {
            var message = new Label
            {
                Text = editing
                    ? $"专辑：{existing!.Title}"
                    : $"正在创建到{account.UserName}（{account.Uid}）的 VBus 个人空间。",
                Location = new Point(DpiS(18), DpiS(14)),
                Size = new Size(DpiS(510), DpiS(38)),
                AutoEllipsis = true
            };

            var nameLabel = new Label { Text = "专辑名称（&N）：", Location = new Point(DpiS(18), DpiS(66)), Size = new Size(DpiS(150), DpiS(24)) };
            var name = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(62)),
                Size = new Size(DpiS(350), DpiS(30)),
                Text = editing ? existing!.Title : "",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                MaxLength = 64
            };
            nameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var descriptionLabel = new Label { Text = "专辑简介（&D）：", Location = new Point(DpiS(18), DpiS(112)), Size = new Size(DpiS(150), DpiS(24)) };
            // The description is prefilled only when ShouldSendVBusDescription accepts the
            // existing album. In that same case the update call sends null instead of the text, so
            // the two stay consistent.
            var description = new TextBox
            {
                Location = new Point(DpiS(178), DpiS(108)),
                Size = new Size(DpiS(350), DpiS(106)),
                Text = editing && ShouldSendVBusDescription(existing!) ? existing!.Description : "",
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                MaxLength = 512,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                AcceptsTab = true
            };
            descriptionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // This label first holds the input rules, then progress, cancellation and failure
            // text. Its accessible name lets screen readers announce those changes.
            var status = new Label
            {
                Text = "1 到 64 字符，同一作者下区分大小写双向去重；保存时 BPM 锁定为 0。",
                Location = new Point(DpiS(178), DpiS(228)),
                Size = new Size(DpiS(350), DpiS(42)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                TabIndex = 10
            };
            status.AccessibleName = "专辑提交状态";
            status.AccessibleRole = AccessibleRole.StaticText;

            var save = new Button
            {
                Text = "保存专辑(&S)",
                Location = new Point(DpiS(338), DpiS(338)),
                Size = new Size(DpiS(90), DpiS(34)),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                TabIndex = 20
            };
            var cancel = new Button
            {
                Text = "取消",
                Location = new Point(DpiS(440), DpiS(338)),
                Size = new Size(DpiS(86), DpiS(34)),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                TabIndex = 21
            };

            bool SessionContextIsCurrent() =>
                IsVBusAccountContextCurrent(account, accountGeneration);

            // True only while the session captured above is still current and the dialog is not
            // being torn down.
            bool DialogIsOpen() =>
                SessionContextIsCurrent() && !dialog.IsDisposed && !dialog.Disposing;

            // Disables input during a request but keeps the cancel button enabled and relabels it,
            // because it then cancels the request instead of closing.
            void SetEditorEnabled(bool enabled)
            {
                name.Enabled = enabled;
                description.Enabled = enabled;
                save.Enabled = enabled;
                cancel.Text = enabled ? "取消" : "取消提交";
            }

            // Closes the dialog when the context is stale or no request is running. Otherwise it
            // only cancels the token and keeps the dialog open; SubmitEditor's cancellation
            // handler then reports the result.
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
                status.Text = "正在取消，请稍候。";
            }

            // An async void event handler. The awaited work sits inside try so that failures
            // appear as a message box in the dialog.
            async void SubmitEditor(object? sender, EventArgs eventArgs)
            {
                if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                    dialog.IsDisposed || dialog.Disposing)
                {
                    dialog.Close();
                    return;
                }

                // A non-null source means a submission is already running, so repeated clicks or
                // Enter presses are ignored.
                if (submitCts is not null)
                {
                    return;
                }

                // Whitespace-only names are rejected. The name is still sent untrimmed.
                if (name.Text.Trim().Length == 0)
                {
                    ThemedMessageBox.Show(dialog, "请输入专辑名称。", dialog.Text);
                    name.Focus();
                    return;
                }

                try
                {
                    submitCts = CreateVBusAccountOperationCancellation();
                    var submitToken = submitCts.Token;
                    SetEditorEnabled(false);
                    status.Text = editing ? "正在保存专辑修改，请稍候。" : "正在创建专辑，请稍候。";
                    Announce(editing ? "正在保存专辑修改。" : "正在创建专辑。");

                    VBusWriteResult result;
                    if (editing)
                    {
                        // When ShouldSendVBusDescription rejects the existing album, the
                        // description is sent as null, matching the empty prefill.
                        result = await _vbusClient.UpdateAlbumAsync(
                            account,
                            existing!.AlbumId,
                            name.Text,
                            ShouldSendVBusDescription(existing!) ? description.Text : null,
                            submitToken);
                    }
                    else
                    {
                        result = await _vbusClient.CreateAlbumAsync(account, name.Text, description.Text, submitToken);
                    }

                    // The session or dialog may have gone away while the request was awaited. In
                    // that case no result is shown.
                    if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                        dialog.IsDisposed || dialog.Disposing)
                    {
                        dialog.Close();
                        return;
                    }

                    // A cancel that arrives after the call completed still takes the cancellation
                    // path instead of reporting success.
                    submitToken.ThrowIfCancellationRequested();
                    ThemedMessageBox.Show(
                        dialog,
                        result.Message,
                        editing ? "编辑专辑" : "创建专辑",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                        dialog.IsDisposed || dialog.Disposing)
                    {
                        dialog.Close();
                        return;
                    }
                    // Cleared before Close so the FormClosed handler finds no source to cancel.
                    submitCts?.Dispose();
                    submitCts = null;
                    dialog.Close();
                    // The profile is refreshed only while the session is still current. If the
                    // refresh reports failure, the albums section is not reopened.
                    if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                        !await RefreshVBusMyProfileAsync())
                    {
                        return;
                    }

                    // openPrivate is true when the current album entry's section type is "albums".
                    var openPrivate = VBusClient.UserSectionTypeFromEntry(_currentMusicAlbum?.Id) == "albums";
                    await OpenVBusMySectionAsync("albums", openPrivate);
                }
                catch (OperationCanceledException)
                {
                    if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                        dialog.IsDisposed || dialog.Disposing)
                    {
                        dialog.Close();
                        return;
                    }

                    // After a cancellation the dialog stays open and editable so the user can
                    // retry.
                    status.Text = "已取消提交。";
                    Announce("专辑提交已取消。");
                }
                catch (Exception exception)
                {
                    if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                        dialog.IsDisposed || dialog.Disposing)
                    {
                        dialog.Close();
                        return;
                    }

                    status.Text = "提交失败。";
                    ThemedMessageBox.Show(
                        dialog,
                        exception.Message,
                        editing ? "编辑专辑失败" : "创建专辑失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                finally
                {
                    // Runs on every path. It clears submitCts so a new submission can start, then
                    // closes the dialog if the context is gone, or re-enables the editor
                    // otherwise.
                    submitCts?.Dispose();
                    submitCts = null;
                    if (!IsVBusAccountContextCurrent(account, accountGeneration) ||
                        dialog.IsDisposed || dialog.Disposing)
                    {
                        dialog.Close();
                    }
                    else
                    {
                        SetEditorEnabled(true);
                    }
                }
            }

            save.Click += SubmitEditor;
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
                status,
                save,
                cancel
            ]);
            // Enter triggers Save and Esc triggers the cancel button, so both follow the same
            // paths as clicks.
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
