/*
 * Dialog that checks whether the subtitle OCR components are usable and downloads them when they
 * are not. When shown, it runs Ready, PrepareForOcr and a throwaway SubtitleOcr on a pool thread
 * under _inspection; if that returns false, it starts DownloadAsync. DownloadAsync repeats the
 * same load test after downloading, under _cancellation. While _busy is set, both the close button
 * and window closing request cancellation instead of closing. Every UI update after an await is
 * guarded by CurrentPage, because the form may have closed or been disposed in the meantime.
 */
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

internal sealed class SubtitleDownloadForm : ThemedForm
{
    /// <summary>
    /// Set only while DownloadAsync runs; _inspection is set only while the Shown check runs, and
    /// both are cancelled on close or disposal.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private CancellationTokenSource? _inspection;
    private bool _busy, _closed;
    /// <summary>
    /// False once FormClosed or disposal has begun, so late continuations leave the controls
    /// untouched.
    /// </summary>
    private bool CurrentPage => !_closed && !IsDisposed && !Disposing;
    internal bool Completed { get; private set; }
    private readonly Label _status = new() { AutoSize = true, Text = "正在检查本机组件…" };
    private readonly ProgressBar _progress = new() { Maximum = 100, Dock = DockStyle.Fill, AccessibleName = "字幕组件下载进度" };
    /// <summary>
    /// _start stays disabled until a check fails or a download ends without completing.
    /// </summary>
    private readonly Button _start = new() { Text = "重试下载", AutoSize = true, Enabled = false }, _close = new() { Text = "关闭", AutoSize = true };

    internal SubtitleDownloadForm()
    {
        Text = "下载字幕所需模型";
        Width = 530;
        Height = 240;
        StartPosition = FormStartPosition.CenterParent;
        CancelButton = _close;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 4, ColumnCount = 1 };
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), Text = "下载一次后就能离线识别字幕，已下载好的文件会保留。" });
        layout.Controls.Add(_status);
        layout.Controls.Add(_progress);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.Add(_start);
        buttons.Controls.Add(_close);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // DownloadAsync's own guard ignores clicks while busy, completed or closed.
        _start.Click += async (_, _) => await DownloadAsync();
        _close.Click += (_, _) =>
        {
            if (!CurrentPage)
                return;
            // Disabling the button makes repeated presses do nothing; it is re-enabled in
            // DownloadAsync's finally block once the task has stopped.
            if (_busy)
            {
                _cancellation?.Cancel();
                _close.Enabled = false;
                _status.Text = "正在取消下载…";
            }
            else
                Close();
        };
        FormClosing += (_, e) =>
        {
            if (_busy)
            {
                // Closing by any route during a download is vetoed and turned into cancellation;
                // the user closes again once the download has stopped.
                e.Cancel = true;
                _cancellation?.Cancel();
                _status.Text = "正在取消下载…";
            }
        };
        FormClosed += (_, _) =>
        {
            _closed = true;
            _inspection?.Cancel();
            _cancellation?.Cancel();
        };
        // Also handled on Disposed, so work is cancelled even if the form is disposed without
        // FormClosed running.
        Disposed += (_, _) =>
        {
            _closed = true;
            _inspection?.Cancel();
            _cancellation?.Cancel();
        };
        Shown += async (_, _) =>
        {
            // A non-null _inspection means a check is already running, so a repeated Shown event
            // does not start a second one.
            if (!CurrentPage || _inspection is not null)
                return;
            using var inspection = new CancellationTokenSource();
            _inspection = inspection;
            try
            {
                var ready = await Task.Run(() =>
                {
                    inspection.Token.ThrowIfCancellationRequested();
                    if (!SubtitleComponents.Current.Ready(inspection.Token))
                        return false;
                    // Creating and disposing a SubtitleOcr proves the native runtime actually
                    // loads, not just that the files verify.
                    var path = SubtitleComponents.Current.PrepareForOcr(inspection.Token);
                    inspection.Token.ThrowIfCancellationRequested();
                    using var ocr = new SubtitleOcr(path);
                    inspection.Token.ThrowIfCancellationRequested();
                    return true;
                });
                if (!CurrentPage)
                    return;
                if (ready)
                {
                    Completed = true;
                    _status.Text = "字幕识别组件已就绪。";
                    _progress.Value = 100;
                    _start.Text = "已下载";
                    return;
                }
                // Awaited inside the try block, so the inspection source stays registered and
                // undisposed until the download ends.
                await DownloadAsync();
            }
            catch
            {
                if (CurrentPage)
                {
                    BusinessNotice.Status(_status, "字幕组件检查失败，请重试。");
                    _start.Enabled = true;
                }
            }
            finally
            {
                // Clears the field only if it still refers to this check.
                if (ReferenceEquals(_inspection, inspection))
                    _inspection = null;
            }
        };
    }

    private async Task DownloadAsync()
    {
        if (!CurrentPage || _busy || Completed) return;
        _busy = true; _start.Enabled = false; _close.Enabled = true; _close.Text = "取消下载";
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        // Progress<T> created on the UI thread runs its callback there; reports that arrive after
        // cancellation, or that belong to an earlier download source, are dropped so they cannot
        // overwrite newer status.
        var progress = new Progress<SubtitleComponents.Progress>(p =>
        {
            if (!CurrentPage || !_busy || !ReferenceEquals(_cancellation, cancellation) || cancellation.IsCancellationRequested)
                return;
            // Total 0 means there is nothing to fetch and shows 100%; for example, Done 30,000,000
            // of Total 120,000,000 gives 25 and "30.0 MB / 120.0 MB".
            var value = p.Total == 0 ? 100 : (int)Math.Clamp(p.Done * 100 / p.Total, 0, 100);
            _progress.Value = value; BusinessNotice.Status(_status, $"{p.State}，{value}%，{p.Done / 1e6:F1} MB / {p.Total / 1e6:F1} MB");
        });
        try
        {
            await Task.Run(async () =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                await SubtitleComponents.Current.DownloadAsync(progress, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                var path = SubtitleComponents.Current.PrepareForOcr(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                using var _ = new SubtitleOcr(path);
                cancellation.Token.ThrowIfCancellationRequested();
            });
            // Catches a cancellation requested after the background task had already finished.
            cancellation.Token.ThrowIfCancellationRequested();
            if (!CurrentPage) return;
            Completed = true; _status.Text = "字幕识别组件已就绪，可在视频菜单中开启字幕识别。"; _progress.Value = 100; _start.Text = "已下载";
        }
        catch (OperationCanceledException)
        {
            if (CurrentPage)
                _status.Text = cancellation.IsCancellationRequested ? "下载已取消，已完成文件会保留，稍后可继续下载。" : "下载超时，请检查网络后重试，已完成文件会保留。";
        }
        catch (Exception ex)
        {
            if (CurrentPage)
                BusinessNotice.Status(_status, ex is IOException && ex.Message.Any(c => c >= 0x3400 && c <= 0x9fff) ? ex.Message : "下载或加载失败，请重试；如果仍失败，请重启好追。");
        }
        finally
        {
            // Always reset so a retry is possible; _start is re-enabled only if loading did not
            // complete.
            _busy = false;
            _cancellation = null;
            if (CurrentPage)
            {
                _close.Text = "关闭";
                _close.Enabled = true;
                _start.Enabled = !Completed;
            }
        }
        // Announces the final status text after every outcome while the page is still open.
        if (CurrentPage)
            BusinessNotice.Speak(_status, _status.Text);
    }
}
