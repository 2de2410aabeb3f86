using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private async Task ShowMusicLyricsAsync(MusicSong song)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "歌词：" + MusicClient.MusicSongTitle(song),
            Width = 640,
            Height = 520,
            StartPosition = FormStartPosition.CenterParent,
            KeyPreview = true
        };
        using var lyricsCts = new CancellationTokenSource();
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            AccessibleName = "歌词",
            Text = "正在读取歌词"
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft
        };
        var close = new Button { Text = "关闭", Width = 80 };
        var copy = new Button { Text = "复制歌词", Width = 100 };
        var lyricsRequestActive = true;
        close.Click += delegate { dialog.Close(); };
        copy.Click += delegate { CopyTextToClipboard(text.Text, "已复制歌词。", dialog); };
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        dialog.Controls.Add(text);
        dialog.Controls.Add(buttons);
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        // Closing the dialog cancels the lyrics request. The matching catch filter below ignores
        // only that cancellation.
        dialog.FormClosed += delegate { lyricsCts.Cancel(); };
        ApplyTheme(dialog);
        dialog.Shown += async delegate
        {
            try
            {
                var result = await _musicClient.GetLyricsAsync(song, lyricsCts.Token);
                // The dialog may have closed while lyrics were loading. The result is then dropped
                // rather than written to a disposed control.
                if (lyricsCts.IsCancellationRequested || dialog.IsDisposed || text.IsDisposed)
                {
                    return;
                }
                var lyricsText = string.IsNullOrWhiteSpace(result) ? "没有歌词。" : result.Trim();
                // The log keeps at most the first 48 characters of the lyrics.
                MainWinFormsDebugLog.Write("Lyrics", $"set text={MusicClient.MusicSongTitle(song)} source={song.Source} chars={lyricsText.Length} result={lyricsText[..Math.Min(48, lyricsText.Length)]}");
                text.Text = lyricsText;
                Announce("歌词已刷新：" + MusicClient.MusicSongTitle(song));
            }
            catch (OperationCanceledException) when (lyricsCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                MainWinFormsDebugLog.Write("Lyrics", $"read lyrics failure error={ex.GetType().Name}: {ex.Message}");
                if (!text.IsDisposed)
                {
                    text.Text = "读取歌词失败：" + ex.Message;
                }
            }
        };
        dialog.ShowDialog(this);
    }

    private async Task ShowSelectedMusicAnalysisAsync()
    {
        await SubmitSelectedMusicAnalysisAsync();
    }

    private async Task SubmitSelectedMusicAnalysisAsync()
    {
        var song = SelectedMusicAnalysisSong();
        if (song is null)
        {
            Announce("请先选择一首歌曲。");
            return;
        }
        await SubmitMusicAnalysisAsync(song);
    }

    private MusicSong? SelectedMusicAnalysisSong()
    {
        var selectedSong = SelectedMusicSong();
        if (selectedSong is not null && MusicClient.IsPlayableMusicResult(selectedSong))
        {
            return selectedSong;
        }
        // The current song is used only when no playable song is selected and the current playback
        // is music.
        if (!_currentPlaybackIsMusic || _currentMusicSong is null || !MusicClient.IsPlayableMusicResult(_currentMusicSong))
        {
            return null;
        }
        return _currentMusicSong;
    }

    private async Task ShowMusicAnalysisAsync(MusicSong song)
    {
        await SubmitMusicAnalysisAsync(song);
    }

    private Task SubmitMusicAnalysisAsync(MusicSong song)
    {
        if (_manualMusicAnalysisPending)
        {
            Announce("AI分析正在生成，请稍后。");
            return Task.CompletedTask;
        }
        // The flag is set before the dialog opens and cleared by RunSubmittedMusicAnalysisAsync,
        // by the dialog when nothing was submitted, or by a throw here.
        _manualMusicAnalysisPending = true;
        try
        {
            ShowMusicAnalysisSubmitDialog(song);
        }
        catch
        {
            _manualMusicAnalysisPending = false;
            throw;
        }
        return Task.CompletedTask;
    }

    private void ShowMusicAnalysisSubmitDialog(MusicSong song)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "提交AI分析",
            Width = 420,
            Height = 170,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false,
            KeyPreview = true
        };
        var state = new Label
        {
            Left = 16,
            Top = 18,
            Width = 370,
            Height = 48,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            TabStop = false,
            UseMnemonic = false,
            Text = "正在提交AI分析请稍后。",
            AccessibleName = "AI分析提交，正在提交AI分析请稍后。",
            AccessibleRole = AccessibleRole.StaticText
        };
        var ok = new Button { Left = 296, Top = 82, Width = 90, Height = 32, Text = "确定", Enabled = false, DialogResult = DialogResult.OK };
        dialog.AcceptButton = ok;
        var submitDialogClosed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var submitStarted = false;
        var submitted = false;
        // The auto-close timer is disposed with the dialog. Its Tick handler moves the dialog into
        // the same finished state that the Shown handler sets.
        using var autoCloseTimer = new System.Windows.Forms.Timer { Interval = 1200 };
        autoCloseTimer.Tick += delegate
        {
            autoCloseTimer.Stop();
            state.Text = "AI分析成功。";
            state.AccessibleName = "AI分析提交，AI分析成功。";
            state.AccessibleRole = AccessibleRole.Alert;
            ok.Enabled = true;
            dialog.AcceptButton = ok;
            ok.Focus();
        };
        ok.Click += delegate
        {
            dialog.Close();
        };
        dialog.SetCommandKeyHandler(keys =>
        {
            // Escape is swallowed, and ControlBox is off, so the submit dialog can only be closed
            // through the OK button, which is enabled once submission ends.
            if (keys == Keys.Escape)
            {
                return true;
            }
            return false;
        });
        dialog.Shown += async delegate
        {
            // Shown can fire again if the dialog is re-shown. The guard keeps a second submission
            // from starting.
            if (submitStarted)
            {
                return;
            }
            submitStarted = true;
            try
            {
                var session = await GetMusicAutoAnalysisSessionAsync(default);
                if (session is null)
                {
                    submitDialogClosed.TrySetResult(true);
                    Announce("请先登录后再使用 AI 分析。");
                    dialog.Close();
                    return;
                }
                if (string.IsNullOrWhiteSpace(session.Username))
                {
                    submitDialogClosed.TrySetResult(true);
                    Announce("请先登录会员账号后再使用 AI 分析。");
                    dialog.Close();
                    return;
                }
                if (!await ValidateAccountSessionForCurrentDeviceAsync("AI分析", requireHeartbeat: false, session: session))
                {
                    submitDialogClosed.TrySetResult(true);
                    dialog.Close();
                    return;
                }
                var lyricsResult = await _musicClient.GetLyricsAsync(song, default);
                // Lyrics are read once more here and passed with the request. Empty lyrics become
                // a placeholder text.
                var lyrics = string.IsNullOrWhiteSpace(lyricsResult) ? "没有歌词。" : lyricsResult.Trim();
                // The analysis request is not awaited, so the submit dialog can close without
                // waiting for it; it resumes on the UI thread, which its dialogs need.
                // RunSubmittedMusicAnalysisAsync clears _manualMusicAnalysisPending when it
                // finishes. Dialogs it opens wait for submitDialogClosed, so two modal dialogs
                // never stack.
                submitted = true;
                _ = RunSubmittedMusicAnalysisAsync(song, session, lyrics, submitDialogClosed.Task);
                state.Text = "AI分析成功。";
                state.AccessibleName = "AI分析提交，AI分析成功。";
                state.AccessibleRole = AccessibleRole.Alert;
                Announce("AI分析成功");
                ok.Enabled = true;
                dialog.AcceptButton = ok;
                ok.Focus();
            }
            catch (Exception ex)
            {
                state.Text = "AI分析失败：" + ex.Message;
                state.AccessibleName = "AI分析提交，" + state.Text;
                state.AccessibleRole = AccessibleRole.Alert;
                Announce(state.Text);
                ok.Enabled = true;
                dialog.AcceptButton = ok;
                ok.Focus();
            }
        };
        dialog.Controls.Add(state);
        dialog.Controls.Add(ok);
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
        // Completing the task after ShowDialog returns lets the background analysis run, which
        // awaits this task, show its result only once this modal submit dialog is gone.
        // TrySetResult ignores the earlier completions set on the sign-in failure paths.
        submitDialogClosed.TrySetResult(true);
        if (!submitted) _manualMusicAnalysisPending = false;
    }

    private async Task RunSubmittedMusicAnalysisAsync(MusicSong song, UserSession session, string lyrics, Task submitDialogClosed)
    {
        try
        {
            MusicAnalysisResult result;
            try
            {
                result = await ExecuteAuthenticatedRequestAsync<MusicAnalysisResult>(
                    (current, cancellation) => _apiClient.GenerateMusicAnalysisAsync(current, song, lyrics, cancellation),
                    default);
                if (result is null)
                {
                    // Every exit path waits for the submit dialog to close first. Without that, a
                    // result dialog or message box could appear under or alongside the still-open
                    // modal submit dialog.
                    await submitDialogClosed;
                    Announce("请先登录后再使用 AI 分析。");
                    return;
                }
                var analysisText = result.Analysis.Trim();
                var title = string.IsNullOrWhiteSpace(result.Title) ? "AI分析：" + MusicClient.MusicSongTitle(song) : result.Title.Trim();
                await submitDialogClosed;
                // The wait above can end after the main form has closed. A dialog owned by a
                // disposed form must not be shown.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                Announce("分析成功。");
                ShowMusicAnalysisResultDialog(song, title, analysisText.Length == 0 ? "AI没有返回分析内容。" : analysisText, session);
            }
            catch (OperationCanceledException)
            {
                await submitDialogClosed;
                Announce("AI分析请求超时，请稍后重试。");
                if (!IsDisposed && !Disposing)
                {
                    ThemedMessageBox.Show(
                        this,
                        "AI分析请求超时，请稍后重试。",
                        "AI分析",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1);
                }
            }
            catch (Exception ex)
            {
                await submitDialogClosed;
                var message = "AI分析失败：" + ex.Message;
                Announce(message);
                if (!IsDisposed && !Disposing)
                {
                    ThemedMessageBox.Show(
                        this,
                        message,
                        "AI分析",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1);
                }
            }
        }
        finally
        {
            // This is the only place the pending flag is cleared after a submit has started,
            // whatever the request outcome.
            _manualMusicAnalysisPending = false;
        }
    }

    private void ShowMusicAnalysisResultDialog(MusicSong song, string title, string analysisText, UserSession analysisSession)
    {
        using var cts = new CancellationTokenSource();
        using var dialog = new CommandKeyForm
        {
            Text = title,
            Width = 700,
            Height = 560,
            StartPosition = FormStartPosition.CenterParent,
            KeyPreview = true
        };
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            AccessibleName = "AI分析内容",
            Text = analysisText
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft
        };
        var close = new Button { Text = "关闭", Width = 80 };
        var speak = new Button { Text = "语音朗读", Width = 100, Enabled = !string.IsNullOrWhiteSpace(analysisText) };
        var copy = new Button { Text = "复制到剪贴板", Width = 130, Enabled = !string.IsNullOrWhiteSpace(analysisText) };
        close.Click += delegate { dialog.Close(); };
        copy.Click += delegate { CopyTextToClipboard(text.Text, "已复制分析到剪贴板。", dialog); };
        // Repeat: the reading through a speaker object and voice configurations nothing holds;
        // the built reading follows in #else.
#if NEVER_DEFINED_REPEAT
        speak.Click += async delegate
        {
            // Cancels the Shown handler's session check so it cannot close the dialog while speech
            // is starting.
            cts.Cancel();
            StopCurrentSpeaking();
            UserSession? session = analysisSession;
            try
            {
                var speakerCts = new CancellationTokenSource();
                // This token is stored in a field so StopCurrentSpeaking or a dialog close can
                // cancel the spoken output later. The local stays valid for the checks below.
                this.speakerCts = speakerCts;
                SemanticConfig? semanticConfig = null;
                AnalysisVoiceConfig? analysisVoiceConfig = null;
                try
                {
                    session = await ResolveUserSessionAsync(speakerCts.Token);
                    semanticConfig = await ResolveSemanticConfigForMusicSpeechAsync(session, true);
                    analysisVoiceConfig = await ResolveAnalysisVoiceConfigAsync(session, true, speakerCts.Token);
                }
                catch
                {
                    // A failed session or config lookup is tolerated only when account validation
                    // bypass is on and nothing was cancelled. In that case speech goes ahead with
                    // the original analysisSession and null configs.
                    if (speakerCts.IsCancellationRequested || !IsAccountValidationBypassEnabled())
                    {
                        speakerCts.Dispose();
                        throw;
                    }
                }
                // Cancellation may have arrived during the awaits even though none of them threw.
                // In that case nothing is spoken.
                if (speakerCts.IsCancellationRequested)
                {
                    speakerCts.Dispose();
                    return;
                }
                speakingSource = "analysis_speaker";
                activatedSpeakingSource = false;
                music.SpeakMusicAnalysis(analysisText, speakerCts.Token, analysisSpeechOwner: true, semanticConfig: semanticConfig, analysisVoiceConfig: analysisVoiceConfig);
            }
            catch (OperationCanceledException)
            {
                speakingSource = "";
                activatedSpeakingSource = false;
                // The message depends on the session state: an active session means the user
                // stopped speech, any other state means sign-in changed.
                Announce(session?.Status == SessionStatus.Active
                    ? "朗读已停止。"
                    : "登录状态已变化，已停止当前朗读。");
                return;
            }
            catch (Exception ex)
            {
                speakingSource = "";
                activatedSpeakingSource = false;
                Announce(AccountSessionSpeechErrorText(ex));
                return;
            }
        };
        // FormClosing stops any speech that this dialog started before the dialog is disposed.
        dialog.FormClosing += delegate { StopSpeakingFromDialog(dialog); };
#else
        // Built: the online reading of .AccountAuth's result window, through SpeakMusicAnalysisAsync
        // (the reading the automatic analysis uses). Closing the dialog stops it.
        using var speechCts = new CancellationTokenSource();
        speak.Click += async delegate
        {
            // Cancels the Shown handler's session check so it cannot close the dialog while speech
            // is starting.
            cts.Cancel();
            speak.Enabled = false;
            try
            {
                await SpeakMusicAnalysisAsync(analysisSession, analysisText, MusicClient.MusicSongTitle(song), speechCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (!dialog.IsDisposed) speak.Enabled = true;
            }
        };
        dialog.FormClosing += delegate
        {
            speechCts.Cancel();
            StopMusicAnalysisSpeech();
        };
#endif
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        buttons.Controls.Add(close);
        buttons.Controls.Add(speak);
        buttons.Controls.Add(copy);
        dialog.Controls.Add(text);
        dialog.Controls.Add(buttons);
        ApplyTheme(dialog);
        dialog.Shown += async delegate
        {
            try
            {
                UserSession analysisModelSession;
                try
                {
                    analysisModelSession = await ResolveUserSessionAsync(cts.Token);
                }
                catch
                {
                    // When validation bypass is enabled, the session captured at submit time
                    // stands in for a lookup that failed.
                    if (cts.IsCancellationRequested || !IsAccountValidationBypassEnabled())
                    {
                        throw;
                    }
                    analysisModelSession = analysisSession;
                }
                // An inactive session closes the result dialog instead of leaving the analysis on
                // screen.
                if (analysisModelSession.Status != SessionStatus.Active)
                {
                    Announce("登录状态已变化，已停止当前AI分析。");
                    dialog.Close();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                Announce("登录状态已变化，已停止当前AI分析。");
                dialog.Close();
                return;
            }
            catch (Exception ex)
            {
                Announce(AccountSessionErrorText(ex, "AI分析"));
                dialog.Close();
                return;
            }
            Announce("分析成功。");
        };
        dialog.ShowDialog(this);
    }

    private async Task DownloadSelectedMusicAsync()
    {
        var song = SelectedMusicSong();
        // The login generation, search request id, album and source are captured up front.
        // IsMusicResultPageCurrent compares them against the live values after each await, so a
        // list change or account switch abandons the flow.
        var owner = Volatile.Read(ref _accountLoginGeneration);
        var page = _musicSearchRequestId;
        var album = _currentMusicAlbum;
        var source = _selectedMusicSource;
        if (song is null || !MusicClient.IsPlayableMusicResult(song))
        {
            Announce("当前歌曲没有可下载地址。");
            return;
        }
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        // Returns true while the captured result page is still current. Each await is followed by
        // a check of it.
        bool qualitySearchStale()
        {
            return IsMusicResultPageCurrent(owner, page, album, source);
        }
        if (!qualitySearchStale())
        {
            return;
        }
        // Prevents overlapping quality lookups. The finally clears the flag whether the lookup
        // succeeds, fails or times out.
        if (_musicQualityLoading)
        {
            return;
        }
        _musicQualityLoading = true;
        // Quality lookup is limited to 35 seconds. A timeout arrives as an exception and is
        // announced only if the page is still current.
        using var qualityCts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        IReadOnlyList<MusicQuality> qualities;
        try
        {
            qualities = await _musicClient.GetPlaybackQualitiesAsync(song, qualityCts.Token);
        }
        catch (Exception ex)
        {
            if (qualitySearchStale())
            {
                Announce("读取可用音质失败：" + ex.Message);
            }
            return;
        }
        finally
        {
            _musicQualityLoading = false;
        }
        // An empty quality list ends the flow silently. At least one item is required because
        // SelectedIndex is then set to 0.
        if (!qualitySearchStale() || qualities.Count == 0)
        {
            return;
        }
        using var dialog = new ThemedForm
        {
            Text = "选择品质",
            Width = 360,
            Height = 280,
            StartPosition = FormStartPosition.CenterParent
        };
        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = "音乐品质"
        };
        foreach (var quality in qualities)
        {
            list.Items.Add(string.IsNullOrWhiteSpace(quality.Label) ? "默认品质" : quality.Label);
        }
        list.SelectedIndex = 0;
        var selectedQualityIndex = -1;
        list.DoubleClick += delegate
        {
            // Selection is accepted only while the page is still current. Otherwise the dialog
            // stays open and returns no index.
            if (list.SelectedIndex >= 0 && qualitySearchStale())
            {
                selectedQualityIndex = list.SelectedIndex;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
        };
        list.KeyDown += delegate(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                if (list.SelectedIndex >= 0 && qualitySearchStale())
                {
                    selectedQualityIndex = list.SelectedIndex;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                // Enter is marked handled so it does not also trigger the form's default button
                // handling.
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };
        dialog.Controls.Add(list);
        ApplyTheme(dialog);
        dialog.Shown += delegate { list.Focus(); };
        // The index is checked against the original qualities list because it is used to look up
        // the chosen quality.
        if (dialog.ShowDialog(this) == DialogResult.OK && qualitySearchStale() && selectedQualityIndex >= 0 && selectedQualityIndex < qualities.Count)
        {
            await DownloadMusicSongAsync(song, qualities[selectedQualityIndex]);
        }
    }

    private async Task DownloadSelectedMusicMvAsync()
    {
        var mv = SelectedMusicSong();
        var owner = Volatile.Read(ref _accountLoginGeneration);
        var page = _musicSearchRequestId;
        var album = _currentMusicAlbum;
        var source = _selectedMusicSource;
        if (mv is null || !MusicClient.IsMusicMvResult(mv) || string.IsNullOrWhiteSpace(mv.Url))
        {
            Announce("当前 MV 没有可下载地址。");
            return;
        }
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        bool downloadStale()
        {
            return IsMusicResultPageCurrent(owner, page, album, source);
        }
        if (!downloadStale())
        {
            return;
        }
        // Only one download runs at a time. The flag is checked again after the folder prompt
        // because that await can let another download start.
        if (_downloadRunning)
        {
            Announce("已有下载任务正在进行。");
            return;
        }
        if (!await EnsureDownloadRootDirForDownloadAsync("", "", downloadStale))
        {
            return;
        }
        if (!downloadStale() || _downloadRunning)
        {
            return;
        }
        // _downloadRunning is set here but never cleared in this method, so clearing it falls to
        // code outside it.
        _downloadRunning = true;
        var title = MusicClient.MusicSongTitle(mv);
        using var progressDialog = new CommandKeyForm
        {
            Text = "下载 MV",
            Width = 560,
            Height = 210,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var state = new Label { Left = 16, Top = 16, Width = 510, Height = 28, Text = "正在准备下载：" + title, AccessibleName = "下载状态" };
        var progress = new ProgressBar { Left = 16, Top = 52, Width = 510, Height = 28, Minimum = 0, Maximum = 100, Value = 0, AccessibleName = "下载进度" };
        var detail = new Label { Left = 16, Top = 88, Width = 510, Height = 36, Text = "0%", AccessibleName = "下载明细" };
        var background = new Button { Left = 310, Top = 132, Width = 110, Text = "转入后台" };
        var close = new Button { Left = 426, Top = 132, Width = 100, Text = "关闭", Enabled = false };
        var started = false;
        var finished = false;
        var backgrounded = false;
        var lastAnnouncedPercent = -1;
        var mvDownloadCancellation = new CancellationTokenSource();
        // The cancellation source is registered so that code outside this dialog can cancel the
        // download. ClearMvDownloadCancellation unregisters it on every exit path.
        SetActiveDownloadCancellation(mvDownloadCancellation, "");
        close.Click += delegate { progressDialog.Close(); };
        background.Click += delegate
        {
            backgrounded = true;
            DetachActiveDownloadProgress();
            Announce("下载已转入后台。");
            progressDialog.Close();
        };
        // The progress dialog refuses to close until the download finishes or is moved to the
        // background. The close button is disabled until a failure enables it.
        progressDialog.FormClosing += delegate(object? sender, FormClosingEventArgs e)
        {
            if (finished || backgrounded)
            {
                return;
            }
            e.Cancel = true;
        };
        progressDialog.Shown += async delegate
        {
            if (started)
            {
                return;
            }
            started = true;
            try
            {
                var downloadCts = mvDownloadCancellation;
                var progressReporter = new Progress<MusicDownloadProgress>(value =>
                {
                    // Progress may be reported off the UI thread. Updates are marshalled with
                    // BeginInvoke and skipped once the dialog is disposed.
                    void applyProgress()
                    {
                        if (progressDialog.IsDisposed)
                        {
                            return;
                        }
                        state.Text = FormatDownloadState(value);
                        detail.Text = FormatDownloadDetail(value);
                        progress.Value = ClampDownloadProgress(value.Progress);
                        var percent = progress.Value;
                        // Announcements follow percent steps as decided by
                        // ShouldAnnounceDownloadPercent. Only steps with bytes actually received
                        // count. Completion (Progress >= 1) is always announced.
                        if ((ShouldAnnounceDownloadPercent(lastAnnouncedPercent, percent) && value.BytesReceived > 0) || value.Progress >= 1)
                        {
                            // Max keeps the announced percent from moving backwards if reports
                            // arrive out of order.
                            lastAnnouncedPercent = Math.Max(lastAnnouncedPercent, percent);
                            Announce(FormatDownloadDetail(value));
                        }
                    }
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(applyProgress));
                    }
                    else
                    {
                        applyProgress();
                    }
                });
                var result = await DownloadMusicMvAsync(mv, progressReporter, downloadCts.Token);
                finished = true;
                ClearMvDownloadCancellation(mvDownloadCancellation);
                if (!backgrounded && !progressDialog.IsDisposed)
                {
                    progressDialog.Close();
                }
                // A download that outlived its result page still completes. The message only notes
                // that the search is no longer current.
                var prefix = downloadStale() ? "下载完成" : "下载完成（未记录搜索）";
                Announce(prefix + "：" + Path.GetFileName(result.Path));
            }
            catch (OperationCanceledException)
            {
                finished = true;
                ClearMvDownloadCancellation(mvDownloadCancellation);
                if (!backgrounded && !progressDialog.IsDisposed)
                {
                    progressDialog.Close();
                }
                Announce("下载已取消");
            }
            catch (Exception ex)
            {
                finished = true;
                ClearMvDownloadCancellation(mvDownloadCancellation);
                if (!progressDialog.IsDisposed)
                {
                    state.Text = "下载失败：" + ex.Message;
                    detail.Text = ex.Message;
                    close.Enabled = true;
                    progressDialog.ControlBox = true;
                }
                Announce("MV下载失败：" + ex.Message);
            }
        };
        progressDialog.Controls.Add(state);
        progressDialog.Controls.Add(progress);
        progressDialog.Controls.Add(detail);
        progressDialog.Controls.Add(background);
        progressDialog.Controls.Add(close);
        ApplyTheme(progressDialog);
        progressDialog.ShowDialog(this);
        RestoreDownloadOriginFocus(music: true);
    }

    private async Task DownloadMusicSongAsync(MusicSong song, MusicQuality quality)
    {
        var collection = _currentMusicAlbum;
        var account = Volatile.Read(ref _accountLoginGeneration);
        var page = _musicSearchRequestId;
        var source = _selectedMusicSource;
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        bool stillCurrent()
        {
            return IsMusicResultPageCurrent(account, page, collection, source);
        }
        if (!stillCurrent())
        {
            return;
        }
        if (_downloadRunning)
        {
            Announce("已有下载任务正在进行。");
            return;
        }
        if (string.IsNullOrWhiteSpace(MusicClient.MusicDownloadUrl(song, quality)))
        {
            Announce("当前品质没有可下载地址。");
            return;
        }
        if (!await EnsureDownloadRootDirForDownloadAsync("", "", stillCurrent))
        {
            return;
        }
        if (!stillCurrent() || _downloadRunning)
        {
            return;
        }
        _downloadRunning = true;
        var title = MusicClient.MusicSongTitle(song);
        var qualityLabel = string.IsNullOrWhiteSpace(quality.Label) ? "默认品质" : quality.Label.Trim();
        // This dialog is not in a using statement. It is disposed explicitly after ShowDialog,
        // before awaiting the download task.
        var progressDialog = new CommandKeyForm
        {
            Text = "下载歌曲",
            Width = 620,
            Height = 250,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var state = new Label { Left = 16, Top = 16, Width = 570, Height = 48, Text = "正在准备下载：" + title, AccessibleName = "下载状态" };
        var progress = new ProgressBar { Left = 16, Top = 72, Width = 570, Height = 28, Minimum = 0, Maximum = 100, Value = 0, AccessibleName = "下载进度" };
        var detail = new Label { Left = 16, Top = 108, Width = 570, Height = 44, Text = "0%", AccessibleName = "下载明细" };
        var background = new Button { Left = 254, Top = 162, Width = 110, Text = "转入后台" };
        var continueButton = new Button { Left = 370, Top = 162, Width = 100, Text = "继续下载", Visible = false };
        var close = new Button { Left = 486, Top = 162, Width = 100, Text = "退出", Enabled = true };
        var started = false;
        var finished = false;
        var exitRequested = false;
        var closeAllowed = false;
        var backgrounded = false;
        var exitPromptVisible = false;
        var lastAnnouncedPercent = -1;
        var lastStateText = state.Text;
        var lastDetailText = detail.Text;
        var lastProgressValue = progress.Value;
        Task<MusicDownloadResult>? downloadTask = null;
        var musicDownloadCancellation = new CancellationTokenSource();
        SetActiveDownloadCancellation(musicDownloadCancellation, "");
        continueButton.Click += delegate
        {
            exitPromptVisible = false;
            exitRequested = false;
            HideDownloadExitPrompt(progressDialog, continueButton, close, state, detail, progress, lastStateText, lastDetailText, lastProgressValue);
        };
        background.Click += delegate
        {
            backgrounded = true;
            DetachActiveDownloadProgress();
            Announce("下载已转入后台。");
            progressDialog.Close();
        };
        // The first Exit press shows a confirmation prompt. A second press cancels the download and
        // closes the dialog. Once finished or allowed, the button simply closes.
        close.Click += delegate
        {
            if (closeAllowed || finished)
            {
                progressDialog.Close();
                return;
            }
            if (exitRequested)
            {
                backgrounded = true;
                musicDownloadCancellation.Cancel();
                Announce("下载已退出。");
                progressDialog.Close();
                return;
            }
            exitRequested = true;
            exitPromptVisible = true;
            // The current texts and progress value are saved so Continue can restore them after
            // the prompt is hidden.
            lastStateText = state.Text;
            lastDetailText = detail.Text;
            lastProgressValue = progress.Value;
            ShowDownloadExitPrompt(progressDialog, continueButton, close, state, detail, progress, BuildSingleMusicDownloadExitPrompt(title));
        };
        // A close from the title bar or Alt+F4 during the download is turned into an exit request
        // rather than closing the dialog.
        progressDialog.FormClosing += delegate(object? sender, FormClosingEventArgs e)
        {
            if (finished || closeAllowed || backgrounded)
            {
                return;
            }
            e.Cancel = true;
            exitRequested = true;
            close.Focus();
            Announce("下载正在进行，请选择继续下载或退出。");
        };
        // Escape only moves focus to Exit while the download runs. After it finishes it falls
        // through to normal handling.
        progressDialog.SetCommandKeyHandler(keys =>
        {
            if (keys == Keys.Escape)
            {
                if (finished || closeAllowed || backgrounded)
                {
                    return false;
                }
                close.Focus();
                Announce("下载正在进行，请选择继续下载或退出。");
                return true;
            }
            return false;
        });
        progressDialog.Shown += async delegate
        {
            if (started)
            {
                return;
            }
            started = true;
            var downloadCts = musicDownloadCancellation;
            var progressReporter = new Progress<MusicDownloadProgress>(value =>
            {
                void applyProgress()
                {
                    if (progressDialog.IsDisposed)
                    {
                        return;
                    }
                    state.Text = FormatDownloadState(value);
                    detail.Text = FormatDownloadDetail(value);
                    // While the exit prompt is showing, the saved values are left alone so
                    // restoring them does not bring back stale text.
                    if (!exitPromptVisible)
                    {
                        lastStateText = state.Text;
                        lastDetailText = detail.Text;
                    }
                    progress.Value = ClampDownloadProgress(value.Progress);
                    if (!exitPromptVisible)
                    {
                        lastProgressValue = progress.Value;
                    }
                    var percent = progress.Value;
                    if ((ShouldAnnounceDownloadPercent(lastAnnouncedPercent, percent) && value.BytesReceived > 0) || value.Progress >= 1)
                    {
                        lastAnnouncedPercent = Math.Max(lastAnnouncedPercent, percent);
                        Announce(FormatDownloadDetail(value));
                    }
                }
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(applyProgress));
                }
                else
                {
                    applyProgress();
                }
            });
            MusicDownloadResult result;
            // The music download converts to MP3 itself where ShouldDownloadMusicAsMp3 asks for it.
            downloadTask = DownloadMusicAsync(song, quality, progressReporter, downloadCts.Token);
            try
            {
                result = await downloadTask;
            }
            catch (OperationCanceledException)
            {
                // closeAllowed is set before Close so the FormClosing guard lets this programmatic
                // close through.
                finished = true;
                ClearMvDownloadCancellation(musicDownloadCancellation);
                if (!backgrounded)
                {
                    closeAllowed = true;
                    // The dialog may already be disposed by the time the download ends, for
                    // example after a move to the background.
                    try
                    {
                        progressDialog.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
                Announce("下载已取消");
                return;
            }
            catch (Exception ex)
            {
                try
                {
                    if (!progressDialog.IsDisposed)
                    {
                        progressDialog.ControlBox = true;
                        state.Text = "下载失败：" + ex.Message;
                        SetDownloadDialogButtons(continueButton, close, false, true);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                Announce("下载失败：" + ex.Message);
                return;
            }
            finally
            {
                // The registration is cleared on success and failure. The cancel path also clears
                // it, so it is cleared twice there.
                ClearMvDownloadCancellation(musicDownloadCancellation);
            }
            finished = true;
            if (!backgrounded)
            {
                closeAllowed = true;
                try
                {
                    progressDialog.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }
            var prefix = stillCurrent() ? "下载完成" : "下载完成（未记录搜索）";
            Announce(prefix + "：" + Path.GetFileName(result.Path));
        };
        progressDialog.Controls.Add(state);
        progressDialog.Controls.Add(progress);
        progressDialog.Controls.Add(detail);
        progressDialog.Controls.Add(background);
        progressDialog.Controls.Add(continueButton);
        progressDialog.Controls.Add(close);
        ApplyTheme(progressDialog);
        progressDialog.ShowDialog(this);
        progressDialog.Dispose();
        RestoreDownloadOriginFocus(music: true);
        // After the dialog closes, the download keeps running until it ends. Awaiting it here
        // keeps this method pending until then. Its exceptions were already reported by the Shown
        // handler.
        if (downloadTask is not null)
        {
            try
            {
                await downloadTask;
            }
            catch
            {
            }
        }
    }

    private static string BuildSingleMusicDownloadExitPrompt(string title)
    {
        var name = string.IsNullOrWhiteSpace(title) ? "当前歌曲" : title.Trim();
        return "正在下载" + name + "，你是否要退出，退出将不再下载。";
    }

    private static string FormatDownloadDuration(long startedAtMs)
    {
        // Max guards against a start time later than now. For example, 3,725,000 ms formats as
        // 01:02:05, and 65,000 ms as 01:05.
        var elapsed = TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - startedAtMs));
        return elapsed.TotalHours >= 1
            ? elapsed.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : elapsed.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
