/*
 * Shows a window for the account's direct-link file storage, where the user can list, upload,
 * delete and copy links through DirectFilesClient requests. Every request runs through Work, which
 * allows one operation at a time, gives it a token linked to the form's lifetime and toggles the
 * buttons. LoadAsync reads space, upload permission and rows from the "list" reply, and upload and
 * delete both call it again on success. A timer closes the window once the caller's check reports
 * the form is no longer current.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal sealed class DirectFilesForm : ThemedForm
{
    /// <summary>
    /// Cancelled when the form closes; each operation's token is linked to it, so closing aborts a
    /// running request.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Polls every 500 ms and closes the form as soon as Current turns false.
    /// </summary>
    private readonly System.Windows.Forms.Timer _guard = new() { Interval = 500 };
    private readonly System.Windows.Forms.ListBox _files = new PresentationListBox
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        AccessibleName = "文件列表",
    };

    private readonly System.Windows.Forms.Label _space = new()
    {
        AutoSize = true,
        Text = "正在读取空间。",
    };

    private readonly System.Windows.Forms.Label _status = new()
    {
        AutoSize = true,
        Text = "持有直链的人可以下载文件，请妥善分享。",
    };

    private readonly System.Windows.Forms.Button _upload = new()
    {
        Text = "上传文件",
        AutoSize = true,
    };

    private readonly System.Windows.Forms.Button _refresh = new()
    {
        Text = "刷新",
        AutoSize = true,
    };

    private readonly System.Windows.Forms.Button _cancel = new()
    {
        Text = "取消上传",
        AutoSize = true,
        Visible = false,
    };


    private readonly Func<bool> _current;
    private readonly DirectFilesClient _api;
    /// <summary>
    /// Set only while Work runs, which is why the work lambdas can use it with `!`.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// _busy blocks new operations and the context menu; _canUpload comes from the last list reply.
    /// </summary>
    private bool _busy, _canUpload;
    /// <summary>
    /// Bytes left according to the last list reply, checked before an upload starts.
    /// </summary>
    private long _remaining;

    internal DirectFilesForm(DirectFilesClient api, Func<bool> current)
    {
        _api = api;
        _current = current;
        Text = "好追 — 直链工具";
        Size = new Size(820, 650);
        MinimumSize = new Size(500, 400);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        MainPageStyle.Mark(this, MainPageStyle.Role.Page);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(14),
        };
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle());
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle());
        var title = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var back = new Button { Text = "返回", AutoSize = true }; back.Click += (_, _) => Close();
        title.Controls.Add(back);
        title.Controls.Add(new Label
        {
            Text = "直链工具",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 20),
        });
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { _upload, _refresh, _cancel });
        layout.Controls.Add(title);
        layout.Controls.Add(_space);
        layout.Controls.Add(buttons);
        layout.Controls.Add(_files);
        layout.Controls.Add(_status);
        Controls.Add(layout);
        _upload.Click += async (_, _) => await UploadAsync();
        _refresh.Click += async (_, _) => await Work(LoadAsync);
        // Only cancels the token; the server may already hold the file, hence the request to
        // refresh.
        _cancel.Click += (_, _) => { _operation?.Cancel(); _status.Text = "正在取消，请刷新确认文件列表。"; };
        var menu = new DialogContextMenu { DialogOwner = this, AccessibleName = "文件操作" };
        menu.Items.Add("复制直链", null, (_, _) => Copy());
        menu.Items.Add("删除文件", null, (_, _) => ConfirmDelete());
        // The menu does not open while busy, once the form is stale, or without a selected row.
        menu.Opening += (_, e) => e.Cancel = _busy || !Current || _files.SelectedItem is not Row;
        _files.ContextMenuStrip = menu;
        // Right-click selects the row under the pointer so the menu acts on it; -1 (empty space)
        // keeps the current selection.
        _files.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) { int n = _files.IndexFromPoint(e.Location); if (n >= 0) _files.SelectedIndex = n; } };
        _guard.Tick += (_, _) => { if (!Current) Close(); };
        Shown += async (_, _) => { _guard.Start(); await Work(LoadAsync); };
        // Cancelling here ends awaited requests and makes later callbacks see Current as false.
        FormClosed += (_, _) =>
        {
            _guard.Stop();
            _guard.Dispose();
            _operation?.Cancel();
            _lifetime.Cancel();
            menu.Dispose();
        };
    }

    private bool Current => !IsDisposed && !Disposing && !_lifetime.IsCancellationRequested && _current();

    private sealed record Row(string Id, string Name, long Size, string Url)
    {
        /// <summary>
        /// The list box displays this text, e.g. "a.zip，1.5 MB".
        /// </summary>
        public override string ToString() => Name + "，" + SizeText(Size);
    }

    /// <summary>
    /// Steps by 1024 with up to two decimals: 1536 gives "1.5 KB", 1048576 gives "1 MB".
    /// </summary>
    internal static string SizeText(long n) => n switch
    {
        < 1024 => n + " 字节",
        < 1024 * 1024 => (n / 1024.0).ToString("0.##") + " KB",
        < 1024L * 1024 * 1024 => (n / 1048576.0).ToString("0.##") + " MB",
        _ => (n / 1073741824.0).ToString("0.##") + " GB",
    };

    /// <summary>
    /// Skips silently when another operation runs; the upload flag shows the cancel button only for
    /// uploads.
    /// </summary>
    private async Task Work(Func<Task> work, bool upload = false)
    {
        if (_busy || !Current) return;
        _busy = true;
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _upload.Enabled = _refresh.Enabled = false;
        _cancel.Visible = upload;
        // Errors never escape: cancellation and failures become a status message if the form is
        // still current.
        try { await work(); }
        catch (OperationCanceledException) { if (Current) _status.Text = "操作已取消；若已传完，请刷新确认结果。"; }
        catch (Exception ex) { if (Current) _status.Text = ex.Message + " 请刷新后重试。"; }
        finally
        {
            _operation.Dispose(); _operation = null; _busy = false;
            // Upload is re-enabled only when the last list reply allowed it.
            if (Current) { _cancel.Visible = false; _refresh.Enabled = true; _upload.Enabled = _canUpload; }
        }
    }

    private async Task LoadAsync()
    {
        var r = await _api.RequestAsync("list", "", _operation!.Token);
        // The form may have closed during the await, so nothing is touched then.
        if (!Current) return;
        _remaining = r.GetProperty("remaining").GetInt64();
        _canUpload = r.GetProperty("canUpload").GetBoolean();
        _space.Text = "总空间：" + SizeText(r.GetProperty("total").GetInt64()) + "；剩余空间：" + SizeText(_remaining);
        var selected = (_files.SelectedItem as Row)?.Id;
        int top = _files.TopIndex;
        var rows = new List<Row>();
        foreach (var item in r.GetProperty("items").EnumerateArray())
        {
            string u = item.GetProperty("url").GetString() ?? "", i = item.GetProperty("id").GetString() ?? "";
            // One bad link, or an id that isn't 32 lowercase hex characters, rejects the whole
            // reply; the old rows stay and Work shows the message.
            if (!DirectFilesClient.ValidLink(u) || !Regex.IsMatch(i, @"\A[a-f0-9]{32}\z")) throw new IOException("文件列表无效。");
            rows.Add(new Row(i, item.GetProperty("name").GetString() ?? "文件", item.GetProperty("size").GetInt64(), u));
        }
        _files.BeginUpdate(); try
        {
            DesktopListRefresh.UpdateRows(_files, rows.Cast<object>().ToArray());
            if (rows.Count > 0)
            {
                // Restores the previous selection by id; if it is gone, FindIndex gives -1 and Max
                // picks row 0.
                _files.SelectedIndex = Math.Max(0, rows.FindIndex(x => x.Id == selected));
                // Keeps the scroll position inside the new list, e.g. top 12 with 5 rows becomes
                // 4.
                _files.TopIndex = Math.Clamp(top, 0, rows.Count - 1);
            }
        } finally { _files.EndUpdate(); }
        _status.Text = _canUpload ? "持有直链的人可以下载文件；右键可复制直链或删除文件。" : "上传需要有效VIP。已有文件和直链保留，可查看、删除和下载。";
    }

    private async Task UploadAsync()
    {
        if (_busy || !Current || !_canUpload) return;
        using var picker = new OpenFileDialog
        {
            Title = "选择上传文件",
            CheckFileExists = true,
            Multiselect = false,
        };
        // The dialog is modal, so the form may have gone stale meanwhile.
        if (picker.ShowDialog(this) != DialogResult.OK || !Current) return;
        await Work(async () =>
        {
            using var file = new FileStream(picker.FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            // Compared with the space from the last list, so the server may still refuse it.
            if (file.Length > _remaining) throw new IOException("剩余空间不足。");
            long length = file.Length;
            var progress = new Progress<long>(n =>
            {
                // Progress created on the UI thread posts here safely; 512 of 2048 bytes shows
                // 25%, and an empty file shows 100% instead of dividing by zero.
                if (Current) _status.Text = "正在上传：" + ((length == 0 ? 100 : n * 100 / length)) + "%。";
            });
            await _api.RequestAsync("upload", "", _operation!.Token, file, Path.GetFileName(picker.FileName), n => ((IProgress<long>)progress).Report(n));
            // LoadAsync runs inside the same Work call, so _operation is still set; the final
            // message replaces the list status.
            if (Current) { await LoadAsync(); _status.Text = "上传完成。右键文件可复制直链。"; }
        }, true);
    }

    private void Copy()
    {
        if (_busy || !Current || _files.SelectedItem is not Row row) return;
        // Any clipboard failure only changes the status text.
        try { Clipboard.SetText(row.Url); _status.Text = "已复制直链，持有链接的人可以下载。"; }
        catch { _status.Text = "剪贴板暂不可用，请重试。"; }
    }

    private void ConfirmDelete()
    {
        if (_busy || !Current || _files.SelectedItem is not Row row) return;
        // A non-modal confirmation page; the row chosen now is the one deleted, even if the list
        // changes.
        var page = new ThemedForm { Text = "好追 — 删除文件", Size = new Size(540, 260), StartPosition = FormStartPosition.CenterParent };
        MainPageStyle.Mark(page, MainPageStyle.Role.Page);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16), AutoScroll = true };
        panel.Controls.Add(new Label { Text = "删除“" + row.Name + "”后，原直链将失效。", AutoSize = true, MaximumSize = new Size(460, 0) });
        var confirm = new Button { Text = "确认删除", AutoSize = true };
        var back = new Button { Text = "返回", AutoSize = true };
        panel.Controls.Add(confirm);
        panel.Controls.Add(back);
        page.Controls.Add(panel);
        back.Click += (_, _) => page.Close();
        // The task is discarded, but Work catches its exceptions.
        confirm.Click += (_, _) => _ = ConfirmAsync();
        page.FormClosed += (_, _) => { if (Current) _files.Focus(); };
        page.Show(this);

        async Task ConfirmAsync()
        {
            // Closing first prevents a second click from starting another delete.
            page.Close();
            if (!Current) return;
            await Work(async () =>
            {
                await _api.RequestAsync("delete", row.Id, _operation!.Token);
                if (Current)
                {
                    await LoadAsync();
                    _status.Text = "文件已删除，原直链已失效。";
                }
            });
        }
    }
}
