/*
 * Shows a modal window with a song's AI analysis text and lets the user copy it or have it read
 * aloud online. The Copy and Read buttons wait until the media task passed in completes, whether
 * it succeeds or fails. If the caller reported playback as ready, reading then starts by itself. A
 * cancellation source, shared by the closing handler and the reading call, stops speech when the
 * window closes. The current video audio is restored after the modal loop returns.
 */
using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    private void ShowMusicAnalysisResultWindow(
        MusicSong song,
        UserSession? session,
        string analysisText,
        Task videoReference,
        bool? readyForPlayback = null)
    {
        ReleaseInterfaceFocusControl();
        // A null or false report both count as not ready. Only an explicit true makes the buttons
        // start enabled and triggers the automatic reading once the media task ends.
        var analysisReadyForPlayback = readyForPlayback is bool reported && reported;
        // Local copy so the read handler can swap in a session obtained by a fresh login and reuse
        // it on later clicks, without touching the parameter that decides whether the button is
        // enabled.
        var analysisSession = session;
        // Lives until the method returns, after the modal loop. The closing handler cancels it, so
        // an in-flight reading stops and its error callback stays silent.
        using var cts = new CancellationTokenSource();
        using var dialog = new CommandKeyForm
        {
            Text = "AI分析结果",
            StartPosition = FormStartPosition.CenterParent,
            MinimumSize = new Size(520, 320),
            Width = 560,
            Height = 390,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = true,
            MinimizeBox = false,
            ControlBox = false,
            BackColor = DesktopTheme.Background,
            ForeColor = DesktopTheme.Text,
            Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point),
            KeyPreview = true,
            DoubleBuffered = true
        };
        ApplyBaseTheme(dialog);
        FormCloseStateTracker.SetFormClosing(dialog, false);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = DesktopTheme.Background,
            ColumnCount = 1,
            RowCount = 1,
            Padding = SpacingFormContent,
            Margin = new Padding(0)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        dialog.Controls.Add(layout);

        var bodyHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = DesktopTheme.Background,
            Margin = new Padding(0)
        };
        layout.Controls.Add(bodyHost, 0, 0);

        var title = new Label
        {
            Text = "AI分析结果",
            AutoSize = true,
            Location = new Point(SpacingXs, SpacingXs),
            BackColor = DesktopTheme.Background,
            ForeColor = DesktopTheme.Text,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
            Margin = new Padding(0)
        };
        bodyHost.Controls.Add(title);

        var text = new TextBox
        {
            Text = analysisText,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = DesktopTheme.Background,
            ForeColor = DesktopTheme.Text,
            BorderStyle = BorderStyle.Fixed3D,
            Location = new Point(SpacingXs, BelowLabel(title)),
            Size = new Size(500, 180),
            AccessibleName = "AI分析结果"
        };
        bodyHost.Controls.Add(text);

        var audioStatus = new Label
        {
            Text = analysisReadyForPlayback
                ? "分析文本已生成。正在准备当前歌曲音频和视频播放；完成后再朗读。"
                : "分析文本已生成，正在等待音频媒体准备完成。",
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            BackColor = DesktopTheme.Background,
            ForeColor = DesktopTheme.MutedText,
            Location = new Point(SpacingXs, BelowControl(text)),
            AccessibleName = "分析朗读状态"
        };
        bodyHost.Controls.Add(audioStatus);

        // Before readiness the button shows a preparing label and is disabled; the Shown handler
        // relabels and enables it once the media task is done.
        var copy = new Button
        {
            Text = analysisReadyForPlayback ? "复制" : "音频准备中",
            Size = new Size(100, 30),
            Enabled = analysisReadyForPlayback
        };
        ApplyButtonTheme(copy);
        // Enabled only when playback is ready, online functions are supported and the caller
        // passed in a session.
        var speak = new Button
        {
            Text = analysisReadyForPlayback ? "在线朗读" : "准备中",
            Size = new Size(100, 30),
            Enabled = analysisReadyForPlayback && AppInfo.SupportsOnlineFunctions && session is not null
        };
        ApplyButtonTheme(speak);
        var close = new Button { Text = "关闭", Size = new Size(100, 30), Enabled = true };
        ApplyButtonTheme(close);
        dialog.KeyCommandFor = keys => CloseDialogOnEscape(dialog, keys);
        var actionHost = AddDialogActions(layout, dialog, close, copy, speak);
        // Closing cancels the shared token first, so an awaiting read call ends with
        // OperationCanceledException, which the handler below swallows; then any speech already
        // playing is stopped.
        dialog.FormClosing += (_, _) =>
        {
            cts.Cancel();
            StopMusicAnalysisSpeech();
        };
        close.Click += (_, _) => dialog.Close();
        copy.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(analysisText))
            {
                Announce("AI分析没有可复制内容。");
                return;
            }
            CopyTextToClipboard(analysisText, "AI分析结果已复制到剪贴板。", owner: dialog);
        };
        speak.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(analysisText))
            {
                Announce("AI分析没有可朗读内容。");
                return;
            }
            // With no stored session, asks for a fresh one with the dialog as owner. A null result
            // or a blank token ends the click with a login hint.
            var speechSession = analysisSession ?? await RequireFreshUserSessionAsync(dialog);
            if (speechSession is null || string.IsNullOrWhiteSpace(speechSession.Token))
            {
                Announce("请先登录后再使用在线朗读。");
                return;
            }
            analysisSession = speechSession;
            // Disabled while reading so repeated clicks cannot start overlapping speech; the
            // finally block decides whether it comes back.
            speak.Enabled = false;
            SetPassiveStatus("正在准备在线语音朗读。");
            try
            {
                await SpeakMusicAnalysisAsync(
                    speechSession,
                    analysisText,
                    MusicClient.MusicSongTitle(song),
                    cts.Token,
                    message =>
                    {
                        // Failures reported after the window started closing are dropped, so no
                        // message box opens over a closing or disposed dialog.
                        if (!dialog.IsDisposed && !cts.IsCancellationRequested)
                        {
                            ThemedMessageBox.Show(dialog, message, "语音朗读失败", icon: MessageBoxIcon.Warning);
                        }
                    });
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Closing the window already stopped queued playback.
            }
            finally
            {
                if (!dialog.IsDisposed)
                {
                    // Stays disabled once the window is closing; otherwise it is re-enabled, since
                    // the text was already checked as non-blank.
                    speak.Enabled = !cts.IsCancellationRequested &&
                        analysisText.Length > 0;
                }
            }
        };
        dialog.Shown += async (_, _) =>
        {
            text.SelectionStart = 0;
            text.Focus();
            // The buttons and the reading wait for the media task; the media reports its own
            // failure.
            try { await videoReference; } catch { }
            // The window may have been closed and disposed during the media wait, and in that case
            // the controls are left alone.
            if (dialog.IsDisposed) return;
            copy.Text = "复制";
            copy.Enabled = true;
            speak.Text = "在线朗读";
            // Unlike the initial state, this does not require readiness, so an unready dialog
            // still gets a usable button once the media task ends.
            speak.Enabled = AppInfo.SupportsOnlineFunctions && session is not null;
            // A click only fires once the dialog is shown.
            if (analysisReadyForPlayback)
            {
                // PerformClick raises Click only when the button can be selected, so without
                // online support or a session this does nothing.
                speak.PerformClick();
            }
        };
        dialog.ShowDialog(this);
        if (!dialog.IsDisposed)
        {
            // Runs after the modal loop ends; the dialog itself is disposed only when the method
            // leaves the using scope.
            RestoreCurrentMusicVideoAudio();
        }
    }
}
