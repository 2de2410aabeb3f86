/*
 * Handles several parts of the main form's playback behaviour: the music sleep deadline, automatic
 * AI analysis of the song that is playing, episode list ordering and jumping, a modal editor for
 * opening and ending skip positions, applying cached skip rules to the current video, and
 * switching the video search source. The async paths share one pattern. They capture a counter
 * before they await: `_musicAutoAnalysisRequestId`, `_playbackRequestGeneration` or
 * `_accountLoginGeneration`. After each await they compare it again and drop their result if it
 * has moved. Skip rules live in `_playbackRuleCache`. It is refreshed on a thread-pool task, and
 * local submits and deletes are recorded into it. Every change to the cache ends in
 * `ApplyFreshPlaybackSkipRuleToCurrentPlayback`, which copies the matching rule into the
 * per-playback skip fields and starts or stops `_playbackSkipTimer`.
 */
using System.Net.Http;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Cryptography;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Stops the sleep timer and resets both the tick-count deadline and the wall-clock deadline.
    /// With `announce` false it is silent; `CheckMusicSleepTimer` calls it that way when the
    /// deadline passes.
    /// </summary>
    private void ClearMusicSleepTimer(bool announce)
    {
        // Read before the fields are reset, so the message says whether a deadline existed before
        // this call.
        bool hadTimer = _musicSleepDeadlineTickMs > 0 || _musicSleepDeadlineUtc.HasValue;
        _musicSleepTimer.Stop();
        _musicSleepDeadlineTickMs = 0;
        _musicSleepDeadlineUtc = null;
        if (announce)
        {
            Announce(hadTimer ? "睡眠定时已关闭。" : "当前没有睡眠定时。");
        }
    }

    /// <summary>
    /// Timer callback for the sleep deadline. The deadline is kept both as a monotonic
    /// `TickCount64` value and as a UTC time, and it fires as soon as either of them is reached.
    /// </summary>
    private void CheckMusicSleepTimer()
    {
        // A half-set deadline counts as none and stops the timer, so the timer never keeps ticking
        // without a full deadline.
        if (_musicSleepDeadlineTickMs <= 0 || !_musicSleepDeadlineUtc.HasValue)
        {
            _musicSleepTimer.Stop();
            return;
        }

        // Waits only while both clocks are still before their deadlines. A forward jump of the
        // system clock therefore ends the wait early, and the tick count still ends it if the wall
        // clock moves back.
        if (Environment.TickCount64 < _musicSleepDeadlineTickMs &&
            DateTimeOffset.UtcNow < _musicSleepDeadlineUtc.Value)
        {
            return;
        }

        // The deadline is used up even when the current playback is not music. In that case
        // nothing is stopped, and the timer does not fire again later.
        ClearMusicSleepTimer(false);
        if (!_currentPlaybackIsMusic)
        {
            return;
        }

        // The auto-play and pending auto-next flags are cleared before stopping, so the stop does
        // not hand over to another track.
        _musicAutoPlayPage = false;
        _autoNextPending = false;
        StopCurrentPlayback(true);
        Announce("睡眠定时已到，音乐已停止。");
    }

    /// <summary>
    /// The new value is saved at once. When it is switched on while a playable song is already
    /// active, analysis starts for that song instead of waiting for the next one. Switching it off
    /// also cuts off any speech in progress.
    /// </summary>
    private void ToggleMusicAutoAnalysis()
    {
        _musicAutoAnalysisEnabled = !_musicAutoAnalysisEnabled;
        SaveMusicSettings(false);
        if (_musicAutoAnalysisEnabled)
        {
            Announce("AI分析已开启。播放歌曲后会自动分析并朗读。");
            if (_currentPlaybackIsMusic && IsPlayingActiveInternal() && _currentMusicSong is not null)
            {
                BeginAutoMusicAnalysisForCurrentSong(_currentMusicSong);
            }
        }
        else
        {
            CancelAutoMusicAnalysis(stopSpeech: true);
            Announce("AI分析已关闭。");
        }
    }

    /// <summary>
    /// Starts a fresh analysis run and abandons any earlier one. `CancelAutoMusicAnalysis` raises
    /// the request id first, and then this method raises it again and keeps the value. The new run
    /// then holds the current id until the next cancel or begin. The task is not awaited, because
    /// `RunAutoMusicAnalysisAsync` handles its own errors.
    /// </summary>
    private void BeginAutoMusicAnalysisForCurrentSong(MusicSong song)
    {
        if (!_musicAutoAnalysisEnabled || !MusicClient.IsPlayableMusicResult(song))
        {
            return;
        }

        CancelAutoMusicAnalysis(stopSpeech: true);
        int requestId = ++_musicAutoAnalysisRequestId;
        var cancellation = new CancellationTokenSource();
        _musicAutoAnalysisCts = cancellation;
        _ = RunAutoMusicAnalysisAsync(song, requestId, cancellation.Token);
    }

    /// <summary>
    /// Runs in this order: session, lyrics, server analysis, then speech. After each await it
    /// checks `IsAutoMusicAnalysisCurrent`, so a song change, a stop, a toggle or a newer request
    /// quietly drops the result instead of speaking about the wrong song.
    /// </summary>
    private async Task RunAutoMusicAnalysisAsync(MusicSong song, int requestId, CancellationToken token)
    {
        string title = MusicClient.MusicSongTitle(song);
        try
        {
            UserSession? session = await GetMusicAutoAnalysisSessionAsync(token);
            if (session is null || string.IsNullOrWhiteSpace(session.Token))
            {
                Announce("AI分析需要先登录。");
                return;
            }

            if (!IsAutoMusicAnalysisCurrent(song, requestId))
            {
                return;
            }

            SetPassiveStatus($"正在后台生成 AI 分析：{title}。");
            string lyrics = "";
            try
            {
                // A lyrics failure is not fatal. The analysis is requested with empty lyrics
                // instead.
                lyrics = await _musicClient.GetLyricsAsync(song, token);
            }
            catch
            {
                lyrics = "";
            }

            if (!IsAutoMusicAnalysisCurrent(song, requestId))
            {
                return;
            }

            MusicAnalysisResult? result = await ExecuteAuthenticatedRequestAsync(
                (current, cancellation) => _apiClient.GenerateMusicAnalysisAsync(current, song, lyrics, cancellation),
                token);
            // A null result ends the run silently; nothing here announces it.
            if (result is null)
            {
                return;
            }

            // Whitespace-only analysis text is treated as no analysis and is not spoken.
            string analysis = result.Analysis.Trim();
            if (analysis.Length == 0 || !IsAutoMusicAnalysisCurrent(song, requestId))
            {
                return;
            }

            await SpeakMusicAnalysisAsync(session, analysis, title, token, onStarted: null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from a run that is no longer current are swallowed, so a stale failure never
            // interrupts the song that replaced it.
            if (IsAutoMusicAnalysisCurrent(song, requestId))
            {
                Announce("AI分析失败：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns null when nobody is logged in. When `AccountSessionPolicy` says the access token is
    /// due, the session is refreshed first. The field is read again afterwards because the refresh
    /// may have replaced `_userSession`. Cancellation is checked before and after the refresh.
    /// </summary>
    private async Task<UserSession?> GetMusicAutoAnalysisSessionAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token))
        {
            return null;
        }

        if (AccountSessionPolicy.ShouldRefreshAccessToken(_userSession, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
        {
            await RefreshCurrentUserSessionAsync(null, false, false);
        }

        token.ThrowIfCancellationRequested();
        return _userSession;
    }

    /// <summary>
    /// All five conditions must hold for the run to still be wanted: analysis enabled, same request
    /// id, music playback, actively playing, and the same song.
    /// </summary>
    private bool IsAutoMusicAnalysisCurrent(MusicSong song, int requestId)
    {
        return _musicAutoAnalysisEnabled
            && requestId == _musicAutoAnalysisRequestId
            && _currentPlaybackIsMusic
            && IsPlayingActiveInternal()
            && SameMusicSong(_currentMusicSong, song);
    }

    /// <summary>
    /// Null on either side is never a match, even when both are null. Otherwise the songs match if
    /// they are the same object, or if `Source`, `Url`, `Id`, `Mid` and `Name` are all equal
    /// ignoring case.
    /// </summary>
    private static bool SameMusicSong(MusicSong? left, MusicSong? right)
    {
        if (left is null || right is null)
        {
            return false;
        }
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        return string.Equals(left.Source, right.Source, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Url, right.Url, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Mid, right.Mid, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Raising the request id first makes any in-flight run see itself as stale even if it never
    /// observes the token. The source is detached from the field before it is cancelled and
    /// disposed, so no other path can use a disposed source. Exceptions thrown by cancellation
    /// callbacks are swallowed.
    /// </summary>
    private void CancelAutoMusicAnalysis(bool stopSpeech)
    {
        _musicAutoAnalysisRequestId++;
        CancellationTokenSource? cancellation = _musicAutoAnalysisCts;
        _musicAutoAnalysisCts = null;
        if (cancellation is not null)
        {
            try
            {
                cancellation.Cancel();
            }
            catch
            {
            }
            cancellation.Dispose();
        }
        if (stopSpeech)
        {
            StopMusicAnalysisSpeech();
        }
    }
    /// <summary>
    /// The episode menu, order toggle and jump dialog need the episode page with at least one
    /// episode.
    /// </summary>
    private bool CanOpenEpisodeMenu()
    {
        return _mode == PageMode.Episodes && _currentSource is not null && _currentSource.Episodes.Count > 0;
    }

    /// <summary>
    /// With nothing selected and a non-empty list, the first item is selected, so later index reads
    /// get 0 rather than -1.
    /// </summary>
    private void EnsureSelectedIndex()
    {
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Maps a list position to an index in `_currentSource.Episodes`, taking the reversed flag into
    /// account. With no source the total is 0.
    /// </summary>
    private int EpisodeSourceIndexFromDisplay(int displayIndex)
    {
        int total = _currentSource?.Episodes.Count ?? 0;
        return EpisodeNavigationPolicy.SourceIndexFromDisplay(displayIndex, total, _episodeListReversed);
    }

    /// <summary>
    /// The inverse mapping, from an index in the source to a position in the displayed list, under
    /// the same reversed flag.
    /// </summary>
    private int EpisodeDisplayIndexFromSource(int sourceIndex)
    {
        int total = _currentSource?.Episodes.Count ?? 0;
        return EpisodeNavigationPolicy.DisplayIndexFromSource(sourceIndex, total, _episodeListReversed);
    }

    /// <summary>
    /// Produces names in display order. When reversed, episodes A, B, C are listed as C, B, A. The
    /// sequence is lazy, so it is read when `FillList` enumerates it.
    /// </summary>
    private IEnumerable<string> CurrentEpisodeNamesForDisplay()
    {
        IEnumerable<Episode> episodes = _currentSource?.Episodes ?? Array.Empty<Episode>();
        IEnumerable<Episode> ordered = _episodeListReversed ? episodes.Reverse() : episodes;
        return ordered.Select(episode => episode.Name);
    }

    /// <summary>
    /// After the list is refilled, the selected episode is reset to whatever source episode now
    /// sits first in the display, which matches the status text about focus on the first item.
    /// </summary>
    private void ToggleEpisodeOrder()
    {
        if (!CanOpenEpisodeMenu())
        {
            return;
        }

        _episodeListReversed = !_episodeListReversed;
        FillList(
            $"{_currentSource!.Name} 的剧集",
            CurrentEpisodeNamesForDisplay(),
            focusList: false);
        _selectedEpisodeIndex = EpisodeSourceIndexFromDisplay(0);
        SetPassiveStatus((_episodeListReversed ? "已切换为倒序" : "已切换为正序") + "，焦点位于第一项。");
    }

    /// <summary>
    /// The dialog snapshots the page index, source, episode array, account generation, user name,
    /// title and detail URL. `CurrentPageStillOpen` compares all of them with the live state, so a
    /// jump is dropped if navigation, login or the shown video changed while the modal dialog was
    /// open.
    /// </summary>
    private void ShowEpisodeJumpDialog()
    {
        if (_appClosing || IsDisposed || Disposing || !CanOpenEpisodeMenu())
        {
            return;
        }

        var source = _currentSource!;
        // Copied to an array so the count and the names used for validation and for the final
        // message stay fixed while the dialog is open.
        var episodes = source.Episodes.ToArray();
        int page = _mainNavigationIndex;
        int accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        string username = _userSession?.Username ?? "";
        string videoTitle = _currentVideoTitle;
        string detailUrl = _currentDetailUrl;
        int targetSourceIndex = -1;
        bool CurrentPageStillOpen()
        {
            return page == _mainNavigationIndex
                && _currentSource == source
                && ReferenceEquals(_currentSource.Episodes, source.Episodes)
                && accountGeneration == Volatile.Read(ref _accountLoginGeneration)
                && string.Equals(username, _userSession?.Username ?? "", StringComparison.Ordinal)
                && SameVideoIdentity(videoTitle, detailUrl);
        }

        using var dialog = new CommandKeyForm
        {
            Text = "跳转集数",
            Width = 420,
            Height = 190,
            StartPosition = FormStartPosition.CenterParent,
            KeyPreview = true
        };

        var label = new Label
        {
            Left = 16,
            Top = 20,
            Width = 130,
            Height = 28,
            Text = "输入集数",
            AccessibleName = "输入集数"
        };
        var input = new TextBox
        {
            Left = 150,
            Top = 16,
            Width = 230,
            AccessibleName = "集数，正整数"
        };
        var ok = new Button { Left = 210, Top = 78, Width = 80, Text = "确定" };
        var cancel = new Button { Left = 300, Top = 78, Width = 80, Text = "取消", DialogResult = DialogResult.Cancel };
        // On confirm, a stale page cancels the dialog. Text that is not a positive integer, or a
        // number above the episode count, re-selects the input and keeps the dialog open. Numbers
        // are 1-based in source order whatever the display order, so entering 3 targets source
        // index 2.
        ok.Click += (_, _) =>
        {
            if (!CurrentPageStillOpen())
            {
                dialog.DialogResult = DialogResult.Cancel;
                return;
            }
            if (!PlaybackNumberPolicy.TryParsePositive(input.Text, out int number))
            {
                Announce("请输入正整数。");
                input.SelectAll();
                input.Focus();
                return;
            }
            if (number > episodes.Length)
            {
                Announce("没有这集，最多到第" + episodes.Length + "集。");
                input.SelectAll();
                input.Focus();
                return;
            }

            targetSourceIndex = number - 1;
            dialog.DialogResult = DialogResult.OK;
        };
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Control+A is taken over by the dialog: the typed text is passed to
        // `TryUploadAccessibilityIssue`, and every other key returns false so normal handling
        // continues.
        bool HandlePlaybackAccessibilityKey(Keys key)
        {
            if (key != (Keys.Control | Keys.A))
            {
                return false;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            TryUploadAccessibilityIssue(input.Text, CancellationToken.None);
            return true;
        }

        dialog.SetCommandKeyHandler(HandlePlaybackAccessibilityKey);
        foreach (Control control in new Control[] { label, input, ok, cancel })
        {
            dialog.Controls.Add(control);
        }
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => input.Focus();
        // The page is checked again after the dialog closes, because the state may have changed
        // between the click and the return from `ShowDialog`.
        if (dialog.ShowDialog(this) != DialogResult.OK ||
            targetSourceIndex < 0 ||
            !CurrentPageStillOpen())
        {
            return;
        }

        _selectedEpisodeIndex = targetSourceIndex;
        // The stored index is in source order, while the list selection needs the display
        // position, which differs when the list is reversed.
        RestoreMainListSelection(EpisodeDisplayIndexFromSource(targetSourceIndex));
        if (CurrentPageStillOpen())
        {
            SetPassiveStatus($"已定位到{episodes[targetSourceIndex].Name}，确认后开始播放。");
        }
    }

    /// <summary>
    /// No selection is read as display position 0. An index outside the episode list gives null
    /// instead of throwing.
    /// </summary>
    private Episode? SelectedEpisode()
    {
        if (_currentSource is null)
        {
            return null;
        }
        int displayIndex = _list.SelectedIndex < 0 ? 0 : _list.SelectedIndex;
        int sourceIndex = EpisodeSourceIndexFromDisplay(displayIndex);
        return sourceIndex >= 0 && sourceIndex < _currentSource.Episodes.Count
            ? _currentSource.Episodes[sourceIndex]
            : null;
    }

    /// <summary>
    /// Unlike `SelectedEpisode`, this first forces a selection, and it returns -1 when there is no
    /// source or the mapped index is out of range.
    /// </summary>
    private int SelectedEpisodeIndex()
    {
        EnsureSelectedIndex();
        int displayIndex = _list.SelectedIndex;
        int sourceIndex = EpisodeSourceIndexFromDisplay(displayIndex);
        return _currentSource is not null && sourceIndex >= 0 && sourceIndex < _currentSource.Episodes.Count
            ? sourceIndex
            : -1;
    }

    /// <summary>
    /// Modal editor for one show's opening-end and ending-start positions. Before opening, it
    /// requires a non-empty episode URL, active non-live, non-replay, non-music playback, and no
    /// other copy of the dialog. Playback is paused while editing. Each slider move seeks to
    /// preview the chosen point. Save submits the rule and records it locally before playback
    /// resumes.
    /// </summary>
    private async Task ShowPlaybackSkipRuleDialogAsync(Form? owner = null)
    {
        if (_appClosing || IsDisposed || Disposing || (owner is not null && (owner.IsDisposed || owner.Disposing)))
        {
            return;
        }

        owner ??= this;
        // The source and episode that are actually playing take priority over the list selection,
        // so the rule applies to what is heard rather than what is highlighted.
        var source = _playbackSource ?? _currentSource;
        int episodeIndex = IsPlayingActiveInternal() ? _playbackEpisodeIndex : SelectedEpisodeIndex();
        var episode = source is not null && episodeIndex >= 0 && episodeIndex < source.Episodes.Count
            ? source.Episodes[episodeIndex]
            : SelectedEpisode();
        if (episode is null || string.IsNullOrWhiteSpace(episode.Url))
        {
            Announce("当前剧集地址为空，无法设置跳过片头片尾。");
            return;
        }
        if (_currentPlaybackIsLive || _currentPlaybackIsReplay || CurrentPlaybackReturnsToMusic() || !IsPlayingActiveInternal())
        {
            Announce("片头片尾只支持正在播放的电影或电视剧。");
            return;
        }
        // Guards against opening twice. The flag is set below, and the `finally` block is the only
        // place in this method that resets it.
        if (_playbackSkipSettingsVisible)
        {
            return;
        }

        _playbackSkipSettingsVisible = true;
        // Snapshots used after each await to abandon the dialog, or the save, if playback or the
        // account changes in the meantime.
        int playbackGeneration = _playbackRequestGeneration;
        int accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        string accountName = _userSession?.Username ?? "";
        try
        {
            var (currentPositionMs, mediaDurationMs) = await QueryCurrentPlaybackStatusAsync();
            if (!CanContinuePlaybackRequest(playbackGeneration))
            {
                return;
            }
            // The player reports long values. They are clamped into 0..int.MaxValue, so a negative
            // or unknown value becomes 0 and fails the length check below.
            int durationMs = (int)Math.Min(int.MaxValue, Math.Max(0, mediaDurationMs));
            int originalPositionMs = (int)Math.Min(int.MaxValue, Math.Max(0, currentPositionMs));
            // 10 × 60 × 1000 = 600,000 ms. Shorter media, or media whose duration is not known
            // yet, cannot get a rule.
            if (durationMs < 10 * 60 * 1000)
            {
                Announce("总时长不足10分钟或尚未取得总时长，不能设置片头片尾。");
                return;
            }

            // Recorded before the VIP check because that check may log the user in. When it does,
            // the account snapshot is taken again below, so the later save is not rejected as an
            // account change.
            bool needsLogin = _userSession is null || string.IsNullOrWhiteSpace(_userSession.Token);
            if (!await EnsureVipForPlaybackOrDownloadAsync(owner))
            {
                return;
            }
            if (needsLogin && CanContinuePlaybackRequest(playbackGeneration))
            {
                accountGeneration = Volatile.Read(ref _accountLoginGeneration);
                accountName = _userSession?.Username ?? "";
            }
            if (!CanContinuePlaybackRequest(playbackGeneration))
            {
                return;
            }

            // History identifiers win over the current page's, so a rule edited while resuming
            // from history is keyed to that show.
            string videoTitle = (_activeHistoryVideoTitle.Length > 0 ? _activeHistoryVideoTitle : _currentVideoTitle).Trim();
            string detailUrl = (_activeHistoryDetailUrl.Length > 0 ? _activeHistoryDetailUrl : _currentDetailUrl).Trim();
            if (detailUrl.Length == 0 && videoTitle.Length == 0)
            {
                Announce("当前剧信息不完整，暂时不能保存跳过设置。");
                return;
            }

            if (!_paused)
            {
                TogglePause();
            }

            // Both sliders move in 500 ms units. The opening slider value v means v × 500 ms. The
            // ending slider value v means endingMinMs + v × 500 ms, because the ending slider only
            // covers the tail of the media.
            const int minimumSkipMs = 500;
            int openingMaxMs = PlaybackSkipSettingsPolicy.OpeningMaxPositionMs(durationMs);
            int endingMinMs = PlaybackSkipSettingsPolicy.EndingMinPositionMs(durationMs);
            // Allowing stale data means opening the dialog does not start a cache refresh.
            var currentRule = FindCachedPlaybackSkipRule(detailUrl, videoTitle, true);
            // The buttons that set the current position are shown only when no rule exists and the
            // paused position lies between the opening and ending zones.
            bool showEndingHere = currentRule is null &&
                originalPositionMs > openingMaxMs &&
                originalPositionMs < endingMinMs;
            // An existing rule stores the ending as a length from the end, so it is turned back
            // into a position. With a duration of 2,700,000 and EndingMs 90,000, the ending starts
            // at 2,610,000. Without a rule, a position inside a zone seeds that zone; otherwise
            // the opening is 0 and the ending is the full duration.
            int initialOpeningMs = currentRule is not null ? currentRule.OpeningMs :
                (originalPositionMs <= openingMaxMs ? originalPositionMs : 0);
            int initialEndingMs = currentRule is not null ? durationMs - currentRule.EndingMs :
                (originalPositionMs >= endingMinMs ? originalPositionMs : durationMs);
            // Cancelled from the dialog's `Disposed` handler, so a save that is still running is
            // abandoned when the dialog goes away.
            using var submitCancellation = new CancellationTokenSource();

            using var dialog = new CommandKeyForm
            {
                Text = "片头片尾设置 · " + PlaybackSkipRuleConfig.SourceName(detailUrl) + " · " + videoTitle,
                Width = 680,
                Height = 590,
                StartPosition = FormStartPosition.CenterParent,
                KeyPreview = true
            };
            var positionLabel = new Label
            {
                Left = 16,
                Top = 14,
                Width = 630,
                Height = 28,
                Text = "原位置：" + FormatPlaybackSkipTime(originalPositionMs),
                AccessibleName = "打开设置时的播放位置 " + FormatPlaybackSkipTime(originalPositionMs)
            };
            var openingLabel = new Label
            {
                Left = 16,
                Top = 52,
                Width = 620,
                Height = 28,
                Text = "片头结束位置",
                AccessibleName = "片头结束位置"
            };
            // If openingMaxMs is 300,000, Maximum is 600 steps and TickFrequency is 60, which
            // gives about ten ticks across the slider.
            var opening = new TrackBar
            {
                Left = 16,
                Top = 82,
                Width = 620,
                Minimum = 0,
                Maximum = Math.Max(0, openingMaxMs / minimumSkipMs),
                SmallChange = 1,
                LargeChange = 2,
                TickFrequency = Math.Max(1, openingMaxMs / 5000)
            };
            var openingDown = new Button { Left = 16, Top = 132, Width = 100, Text = "-0.5秒" };
            var openingUp = new Button { Left = 124, Top = 132, Width = 100, Text = "+0.5秒" };
            var openingClear = new Button { Left = 232, Top = 132, Width = 100, Text = "清除片头" };
            var endingLabel = new Label
            {
                Left = 16,
                Top = 190,
                Width = 620,
                Height = 28,
                Text = "片尾开始位置",
                AccessibleName = "片尾开始位置"
            };
            // The range covers endingMinMs to the duration. Integer division can leave the top
            // slightly below the duration. At save, a slider at Maximum is read as no ending
            // rather than as a position.
            var ending = new TrackBar
            {
                Left = 16,
                Top = 220,
                Width = 620,
                Minimum = 0,
                Maximum = (durationMs - endingMinMs) / minimumSkipMs,
                SmallChange = 1,
                LargeChange = 2,
                TickFrequency = Math.Max(1, (durationMs - endingMinMs) / 5000)
            };
            var endingDown = new Button { Left = 16, Top = 270, Width = 100, Text = "-0.5秒" };
            var endingUp = new Button { Left = 124, Top = 270, Width = 100, Text = "+0.5秒" };
            var endingClear = new Button { Left = 232, Top = 270, Width = 100, Text = "清除片尾" };
            var openingHere = new Button
            {
                Left = 16,
                Top = 328,
                Width = 190,
                Text = "将当前位置设为片头",
                Visible = showEndingHere
            };
            var endingHere = new Button
            {
                Left = 214,
                Top = 328,
                Width = 190,
                Text = "将当前位置设为片尾",
                Visible = showEndingHere
            };
            var save = new Button { Left = 466, Top = 476, Width = 80, Text = "保存" };
            var cancel = new Button { Left = 556, Top = 476, Width = 80, Text = "取消", DialogResult = DialogResult.Cancel };

            // `changing` suppresses the `ValueChanged` handlers while code sets slider values. It
            // starts true and stays true until the initial positions have been set.
            bool changing = true;
            bool saved = false;
            bool dialogClosed = false;
            dialog.Disposed += (_, _) =>
            {
                changing = false;
                dialogClosed = true;
                _ = submitCancellation.CancelAsync();
            };

            // Clamps both values into their slider ranges, then rebuilds the labels and the
            // dialog's accessible name. When asked, it also seeks playback to OpeningSkipLeadMs
            // before the opening position, with a floor of 0, so the opening point can be heard.
            void ApplyRulePositions(int openingMs, int endingMs, bool playFromTarget)
            {
                changing = true;
                opening.Value = Math.Max(opening.Minimum, Math.Min(opening.Maximum, openingMs / minimumSkipMs));
                ending.Value = Math.Max(ending.Minimum, Math.Min(ending.Maximum, (endingMs - endingMinMs) / minimumSkipMs));
                opening.BackColor = dialog.BackColor;
                ending.BackColor = dialog.BackColor;
                // The ending cannot start before the opening ends; when they would overlap, the
                // label says the ending has been pulled along.
                openingLabel.Text = endingMinMs + ending.Value * minimumSkipMs < opening.Value * minimumSkipMs
                    ? $"片头与片尾区间重叠：片尾已跟随{FormatPlaybackSkipTime(opening.Value * minimumSkipMs)}"
                    : "片头结束位置：" + FormatPlaybackSkipTime(opening.Value * minimumSkipMs);
                endingLabel.Text = "片尾开始位置：" + FormatPlaybackSkipTime(endingMs);
                dialog.AccessibleName =
                    openingLabel.Text + "" +
                    endingLabel.Text + (playFromTarget ? "" : "" + positionLabel.Text);
                changing = false;

                if (playFromTarget)
                {
                    PreviewPlaybackSkipAt(Math.Max(0, openingMs - PlaybackSkipPolicy.OpeningSkipLeadMs));
                }
            }

            // Applies the positions and, for previews, also restarts playback, which the dialog
            // paused, announcing when it does not resume.
            async Task PlayRulePositionsAsync(int openingMs, int endingMs, bool playFromTarget)
            {
                ApplyRulePositions(openingMs, endingMs, playFromTarget);
                if (playFromTarget && !await EnsurePlaybackPlayingForSettingsAsync().ConfigureAwait(true))
                {
                    Announce("播放未继续。");
                }
            }

            // Converts milliseconds to slider units from that slider's own origin. With
            // endingMinMs 2,400,000, an ending at 2,610,000 gives (210,000) / 500 = 420.
            void SetSliderPositionMs(TrackBar slider, int positionMs, bool playFromTarget)
            {
                int baseMs = ReferenceEquals(slider, ending) ? endingMinMs : 0;
                changing = true;
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, (positionMs - baseMs) / minimumSkipMs));
                changing = false;
                ApplyRulePositions(
                    opening.Value * minimumSkipMs,
                    endingMinMs + ending.Value * minimumSkipMs,
                    playFromTarget);
            }

            // The ending slider's step at the opening's end: the two sliders count from different
            // origins, so their positions are compared in milliseconds.
            int EndingFloor() => PlaybackSkipSettingsPolicy.SliderValue(opening.Value * minimumSkipMs, endingMinMs, durationMs);

            // Only moves made by the user reach here, because programmatic changes set `changing`
            // first. Each one previews the new opening point.
            opening.ValueChanged += (_, _) =>
            {
                if (!changing)
                {
                    ApplyRulePositions(opening.Value * minimumSkipMs,
                        endingMinMs + ending.Value * minimumSkipMs,
                        playFromTarget: true);
                }
            };
            ending.ValueChanged += (_, _) =>
            {
                if (!changing)
                {
                    ApplyRulePositions(opening.Value * minimumSkipMs,
                        endingMinMs + ending.Value * minimumSkipMs,
                        playFromTarget: true);
                }
            };
            // Each nudge is one slider unit, 500 ms. `changing` is held while the value is set, so
            // the `ValueChanged` handler does not preview twice.
            openingDown.Click += async (_, _) =>
            {
                changing = true;
                opening.Value = Math.Max(opening.Minimum, opening.Value - 1);
                changing = false;
                await PlayRulePositionsAsync(
                    opening.Value * minimumSkipMs,
                    endingMinMs + ending.Value * minimumSkipMs,
                    playFromTarget: true).ConfigureAwait(true);
            };
            // Raising the opening can pass the ending, so the ending is pushed up to `EndingFloor`
            // to keep the ending at or after the opening.
            openingUp.Click += async (_, _) =>
            {
                changing = true;
                opening.Value = Math.Min(opening.Maximum, opening.Value + 1);
                if (ending.Value < EndingFloor())
                {
                    ending.Value = EndingFloor();
                }
                changing = false;
                await PlayRulePositionsAsync(
                    opening.Value * minimumSkipMs,
                    endingMinMs + ending.Value * minimumSkipMs,
                    playFromTarget: true).ConfigureAwait(true);
            };
            endingDown.Click += async (_, _) =>
            {
                changing = true;
                // The ending cannot be lowered below the opening's end.
                ending.Value = Math.Max(EndingFloor(), ending.Value - 1);
                changing = false;
                await PlayRulePositionsAsync(
                    opening.Value * minimumSkipMs,
                    endingMinMs + ending.Value * minimumSkipMs,
                    playFromTarget: true).ConfigureAwait(true);
            };
            endingUp.Click += async (_, _) =>
            {
                changing = true;
                ending.Value = Math.Min(ending.Maximum, ending.Value + 1);
                changing = false;
                await PlayRulePositionsAsync(
                    opening.Value * minimumSkipMs,
                    endingMinMs + ending.Value * minimumSkipMs,
                    playFromTarget: true).ConfigureAwait(true);
            };
            // Clearing sets the opening to 0 with no preview seek. At save, an opening of 500 ms
            // or less counts as no opening.
            openingClear.Click += async (_, _) =>
            {
                changing = true;
                opening.Value = 0;
                changing = false;
                await PlayRulePositionsAsync(0, endingMinMs + ending.Value * minimumSkipMs, playFromTarget: false)
                    .ConfigureAwait(true);
            };
            // Moving the ending to Maximum is how "no ending" is expressed; the save handler reads
            // it that way.
            endingClear.Click += async (_, _) =>
            {
                changing = true;
                ending.Value = ending.Maximum;
                changing = false;
                await PlayRulePositionsAsync(opening.Value * minimumSkipMs, durationMs, playFromTarget: false)
                    .ConfigureAwait(true);
            };
            // Only acts if the dialog's episode is still the one playing: same source object and
            // same URL at that index. The position is then read live from the player and clamped
            // to the opening range, and the ending is raised if it now falls before the opening.
            // Otherwise the user is asked to use the sliders.
            openingHere.Click += async (_, _) =>
            {
                if (ReferenceEquals(source, _playbackSource) && source is not null &&
                    episodeIndex >= 0 && episodeIndex < source.Episodes.Count &&
                    string.Equals(source.Episodes[episodeIndex].Url, episode.Url, StringComparison.Ordinal) &&
                    await QueryCurrentPositionMsAsync().ConfigureAwait(true) is int currentPosition)
                {
                    changing = true;
                    opening.Value = Math.Min(opening.Maximum, currentPosition / minimumSkipMs);
                    if (ending.Value < EndingFloor())
                    {
                        ending.Value = EndingFloor();
                    }
                    changing = false;
                    await PlayRulePositionsAsync(
                        opening.Value * minimumSkipMs,
                        endingMinMs + ending.Value * minimumSkipMs,
                        playFromTarget: true).ConfigureAwait(true);
                }
                else
                {
                    Announce("当前播放进度已更新，请使用同屏滑块重新调整。");
                }
            };
            // Works like the opening button, but the live position is clamped into the ending
            // range and kept at or above `EndingFloor`.
            endingHere.Click += async (_, _) =>
            {
                if (ReferenceEquals(source, _playbackSource) && source is not null &&
                    episodeIndex >= 0 && episodeIndex < source.Episodes.Count &&
                    string.Equals(source.Episodes[episodeIndex].Url, episode.Url, StringComparison.Ordinal) &&
                    await QueryCurrentPositionMsAsync().ConfigureAwait(true) is int currentPosition)
                {
                    changing = true;
                    int currentSlider = Math.Max(ending.Minimum,
                        Math.Min(ending.Maximum, (currentPosition - endingMinMs) / minimumSkipMs));
                    ending.Value = Math.Max(EndingFloor(), currentSlider);
                    changing = false;
                    await PlayRulePositionsAsync(
                        opening.Value * minimumSkipMs,
                        endingMinMs + ending.Value * minimumSkipMs,
                        playFromTarget: true).ConfigureAwait(true);
                }
                else
                {
                    Announce("当前播放进度已更新，请使用同屏滑块重新调整。");
                }
            };
            cancel.Click += (_, _) => dialog.Close();
            // `saved` blocks a second submit after a successful one.
            save.Click += async (_, _) =>
            {
                if (saved)
                {
                    return;
                }
                int openingMs = opening.Value * minimumSkipMs;
                // Slider values 0 and 1 (0 or 500 ms) mean no opening. An ending slider at Maximum
                // means no ending. Either case skips the overlap check.
                bool openingClearRequested = openingMs <= minimumSkipMs;
                int endingMs = endingMinMs + ending.Value * minimumSkipMs;
                bool endingClearRequested = ending.Value >= ending.Maximum;
                // If the opening is at or after the ending, nothing is sent. The ending slider is
                // moved to the ceiling of (openingMs − endingMinMs) / 500, the first step not
                // before the opening, so the user can review and save again. If that step is
                // outside the ending range, the opening slider is pulled back instead.
                if (!openingClearRequested && !endingClearRequested &&
                    openingMs >= endingMs)
                {
                    int minimumEndingSliderValue = (openingMs - endingMinMs + minimumSkipMs - 1) / minimumSkipMs;
                    if (minimumEndingSliderValue < ending.Minimum || minimumEndingSliderValue > ending.Maximum)
                    {
                        changing = true;
                        opening.Value = Math.Max(opening.Minimum, ending.Value - 1);
                        changing = false;
                        Announce("片头把已保存的片尾完全覆盖了。片头已调整为短于片尾，请再保存。");
                        return;
                    }
                    changing = true;
                    ending.Value = minimumEndingSliderValue;
                    changing = false;
                    Announce("片尾已移到片头之后。请确认后再保存。");
                    return;
                }

                // Re-enables the controls after a failed or abandoned save, but only while the
                // dialog still exists, because `dialogClosed` is set on dispose.
                void RestoreSaveButtons()
                {
                    if (!dialogClosed)
                    {
                        opening.Enabled = true;
                        ending.Enabled = true;
                        save.Enabled = true;
                        cancel.Enabled = true;
                        dialog.CancelButton = cancel;
                    }
                }

                // Inputs, Save and Cancel are disabled, and Escape is detached from Cancel, while
                // the request runs, so the values cannot change or be submitted again mid-flight.
                opening.Enabled = false;
                ending.Enabled = false;
                save.Enabled = false;
                cancel.Enabled = false;
                dialog.CancelButton = null;
                Announce("正在保存剧集中这两个位置。");
                // A rule's EndingMs is the ending's length, counted back from the end; 0 is none.
                int endingLengthMs = endingClearRequested ? 0 : durationMs - endingMs;
                PlaybackSkipSubmitResult? result;
                try
                {
                    result = await _apiClient.SubmitPlaybackSkipRuleAsync(
                    _userSession?.Token ?? "",
                    detailUrl,
                    episode.Name,
                    videoTitle,
                    openingMs,
                    endingLengthMs,
                    memberCategory: MemberCategory.Normal,
                    submitCancellation.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException) when (submitCancellation.IsCancellationRequested)
                {
                    RestoreSaveButtons();
                    Announce("保存请求已取消。片头片尾没有修改。");
                    return;
                }
                // After the await, the owner, the playback generation, the account generation and
                // the user name must all be unchanged, or the result is not applied locally.
                if (!CanContinueSubmittedPlaybackSkipRuleCallback(
                    owner,
                    playbackGeneration,
                    accountGeneration,
                    accountName))
                {
                    RestoreSaveButtons();
                    if (dialog.Visible)
                    {
                        dialog.Activate();
                        Announce("播放位置或账号状态已变化，请重新打开片头片尾设置。");
                    }
                    return;
                }
                // A null result is reported as a failure, and the controls come back for another
                // try.
                if (result is null)
                {
                    RestoreSaveButtons();
                    Announce("片头片尾保存失败，请稍后重试。");
                    return;
                }

                // Set before anything else is awaited, so a second Save press during the resume
                // cannot submit again.
                saved = true;
                // The rule is recorded in the local cache at once, so it applies without waiting
                // for the next server refresh.
                RememberSubmittedPlaybackSkipRule(detailUrl, videoTitle, openingMs, endingLengthMs);
                Announce(result.Message);
                if (!await EnsurePlaybackPlayingForSettingsAsync().ConfigureAwait(true))
                {
                    Announce("播放未继续。");
                }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };
            // Once closing begins, further `ValueChanged` events during teardown no longer
            // preview.
            dialog.FormClosed += (_, _) => changing = true;
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;
            // In this dialog, Control+A sends the show title to `TryUploadAccessibilityIssue` with
            // a 10-second timeout.
            bool HandlePlaybackAccessibilityKey(Keys key)
            {
                if (key != (Keys.Control | Keys.A))
                {
                    return false;
                }
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                TryUploadAccessibilityIssue(videoTitle, timeout.Token);
                return true;
            }

            dialog.SetCommandKeyHandler(HandlePlaybackAccessibilityKey);
            foreach (Control control in new Control[]
            {
                positionLabel, openingLabel, opening, openingDown, openingUp, openingClear,
                endingLabel, ending, endingDown, endingUp, endingClear, openingHere, endingHere,
                save, cancel
            })
            {
                dialog.Controls.Add(control);
            }
            // The opening is set before the ending, and neither seeks, so opening the dialog does
            // not move playback. `ApplyRulePositions` clears `changing`, and the next line
            // confirms it.
            SetSliderPositionMs(opening, initialOpeningMs, false);
            SetSliderPositionMs(ending, initialEndingMs, false);
            changing = false;
            ApplyTheme(dialog);
            // Focus goes to the button for setting the opening at the current position when it is
            // shown, otherwise to the opening step-up button.
            dialog.Shown += (_, _) =>
            {
                if (openingHere.Visible)
                {
                    openingHere.Focus();
                }
                else
                {
                    openingUp.Focus();
                }
            };
            // Blocks until the dialog closes; the async click handlers continue on the UI thread
            // while it is open.
            dialog.ShowDialog(owner);
        }
        finally
        {
            // Runs on every exit, including early returns. If the same playback is still current,
            // the latest cached rule is applied, so a saved edit takes effect immediately.
            _playbackSkipSettingsVisible = false;
            if (CanContinuePlaybackRequest(playbackGeneration))
            {
                ApplyFreshPlaybackSkipRuleToCurrentPlayback();
            }
        }
    }

    /// <summary>
    /// Under an hour, 75,300 ms prints as 1:15.3. From one hour up, 3,723,400 ms prints as
    /// 1:02:03.4. Negative input prints as zero.
    /// </summary>
    private static string FormatPlaybackSkipTime(int positionMs)
    {
        TimeSpan value = TimeSpan.FromMilliseconds(Math.Max(0, positionMs));
        return value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss\.f", CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss\.f", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// `TryBeginRefresh` decides whether a fetch starts and gives it a generation. The fetch runs
    /// on the thread pool with a 15-second limit. Any failure leaves the rules null, which is still
    /// reported to `CompleteRefresh`. When that returns true, the current playback picks up the
    /// rule on the UI thread.
    /// </summary>
    private void RefreshPlaybackSkipRulesInBackground()
    {
        if (!_playbackRuleCache.TryBeginRefresh(out long generation))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            IReadOnlyList<PlaybackSkipRule>? rules = null;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                rules = await _apiClient.FetchPlaybackSkipRulesAsync(timeout.Token).ConfigureAwait(false);
            }
            catch
            {
            }
            if (_playbackRuleCache.CompleteRefresh(rules, generation))
            {
                RunOnUi(ApplyFreshPlaybackSkipRuleToCurrentPlayback);
            }
        });
    }

    /// <summary>
    /// Never waits for the network. It answers from the cache straight away and only starts a
    /// background refresh, whose result reaches playback through
    /// `ApplyFreshPlaybackSkipRuleToCurrentPlayback`.
    /// </summary>
    private Task<PlaybackSkipRule?> ResolvePlaybackSkipRuleAsync(string detailUrl, string videoTitle)
    {
        RefreshPlaybackSkipRulesInBackground();
        return Task.FromResult(_playbackRuleCache.Find(detailUrl, videoTitle));
    }

    /// <summary>
    /// Both branches answer from the cache immediately. With `allowStale` false, a background
    /// refresh is also requested.
    /// </summary>
    private PlaybackSkipRule? FindCachedPlaybackSkipRule(string detailUrl, string videoTitle, bool allowStale)
    {
        if (!allowStale)
        {
            RefreshPlaybackSkipRulesInBackground();
        }
        return _playbackRuleCache.Find(detailUrl, videoTitle);
    }

    /// <summary>
    /// Records a submitted rule locally. Here EndingMs is the length of the ending counted back
    /// from the end, not its start position. Negative values are raised to 0, and the time of the
    /// edit is stamped in Unix milliseconds.
    /// </summary>
    private void RememberSubmittedPlaybackSkipRule(
        string detailUrl,
        string videoTitle,
        int openingMs,
        int endingMs)
    {
        PlaybackSkipRule rule = new()
        {
            DetailUrl = (detailUrl ?? "").Trim(),
            TitleContains = (videoTitle ?? "").Trim(),
            TitleKey = PlaybackSkipRuleConfig.TitleKey(videoTitle ?? ""),
            OpeningMs = Math.Max(0, openingMs),
            EndingMs = Math.Max(0, endingMs),
            UpdatedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds()
        };
        _playbackRuleCache.RememberEdit(rule, deleted: false);
        ApplyFreshPlaybackSkipRuleToCurrentPlayback();
    }

    /// <summary>
    /// Records a deletion for the same show identity, then re-applies, so the current playback
    /// stops skipping for that show.
    /// </summary>
    private void RememberDeletedPlaybackSkipRule(string detailUrl, string videoTitle)
    {
        PlaybackSkipRule rule = new()
        {
            DetailUrl = detailUrl ?? "",
            TitleContains = videoTitle ?? "",
            TitleKey = PlaybackSkipRuleConfig.TitleKey(videoTitle ?? "")
        };
        _playbackRuleCache.RememberEdit(rule, deleted: true);
        ApplyFreshPlaybackSkipRuleToCurrentPlayback();
    }

    /// <summary>
    /// Only active, non-live, non-replay, non-music playback receives skip rules. The show is
    /// identified the same way as in the dialog, with history identifiers preferred.
    /// </summary>
    private void ApplyFreshPlaybackSkipRuleToCurrentPlayback()
    {
        if (!IsPlayingActiveInternal() || _currentPlaybackIsLive || _currentPlaybackIsReplay || CurrentPlaybackReturnsToMusic())
        {
            return;
        }

        var rule = FindCachedPlaybackSkipRule(
            _activeHistoryDetailUrl.Length > 0 ? _activeHistoryDetailUrl : _currentDetailUrl,
            _activeHistoryVideoTitle.Length > 0 ? _activeHistoryVideoTitle : _currentVideoTitle,
            true);
        // Zero or negative values, or no rule at all, mean that side is not skipped.
        int openingMs = rule?.OpeningMs is > 0 ? Math.Max(0, rule.OpeningMs) : 0;
        int endingMs = rule?.EndingMs is > 0 ? Math.Max(0, rule.EndingMs) : 0;
        // `PlaybackSkipPolicy` decides from the previous flag, the old and new opening, and the
        // current position whether the opening still needs skipping, so a rule that arrives
        // mid-episode does not cause an unwanted jump.
        _currentPlaybackOpeningSkipApplied = PlaybackSkipPolicy.OpeningAlreadyHandled(
            _currentPlaybackOpeningSkipApplied,
            _currentPlaybackSkipOpeningMs,
            openingMs,
            CurrentPlaybackPositionMs(DateTimeOffset.Now.ToUnixTimeMilliseconds()));
        // A changed ending clears the triggered flag so the new ending can still fire. An
        // unchanged ending keeps its state, so it does not fire twice.
        if (endingMs != _currentPlaybackSkipEndingMs)
        {
            _currentPlaybackEndingSkipTriggered = false;
        }
        _currentPlaybackSkipRule = rule;
        _currentPlaybackSkipOpeningMs = openingMs;
        _currentPlaybackSkipEndingMs = endingMs;

        // The skip timer runs only while there is something to skip, and `Start` is not repeated
        // when the timer is already running.
        if (openingMs <= 0 && endingMs <= 0)
        {
            _playbackSkipTimer.Stop();
        }
        else if (!_playbackSkipTimer.Enabled)
        {
            _playbackSkipTimer.Start();
        }
    }

    /// <summary>
    /// `_updatingVideoSourceCombo` stops programmatic combo updates from acting as user choices.
    /// The source list comes from the combo's `Tag` when it is set. Picking the same normalized
    /// source does nothing. A new source resets the catalog, pending searches, results and
    /// selections, returns to the home page, saves the choice and shows an empty list labelled with
    /// the source.
    /// </summary>
    private void ChangeVideoSourceFromCombo()
    {
        if (_updatingVideoSourceCombo)
        {
            return;
        }

        string[] ordered = _videoSourceCombo.Tag as string[] ?? OrderedVideoSources();
        int selectedIndex = _videoSourceCombo.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= ordered.Length)
        {
            return;
        }
        string source = HHKanClient.NormalizeVideoSearchSource(ordered[selectedIndex]);
        if (source == _selectedVideoSearchSource)
        {
            return;
        }

        _selectedVideoSearchSource = source;
        _videoCatalogPath = "";
        _videoCatalogSource = "";
        _hongguoCatalogEntries = Array.Empty<HHKanClient.HongguoCategory>();
        _hongguoCatalogSelection = "";
        _hongguoCatalogReady = false;
        UpdateVideoCatalogButton();
        NextVideoSearchRequest();
        CancelResourceSearch();
        _results = new List<VideoResult>();
        _sources = new List<SourceLine>();
        _currentSource = null;
        _currentEpisode = null;
        _currentDetailUrl = "";
        _selectedResultIndex = 0;
        _selectedSourceIndex = 0;
        _lastHaozhuiIndex = 0;
        _lastVideoSearchKeyword = "";
        _videoSearchPage = 1;
        _lastVideoSearchHasNext = false;
        _mode = PageMode.Home;
        SaveVideoSettings();
        FillList("好追，来源：" + HHKanClient.VideoSearchSourceLabel(source), Array.Empty<string>(), false);
        UpdateLocalMediaSources();
    }

    /// <summary>
    /// An empty or whitespace-only keyword only announces a prompt and returns focus to the box;
    /// anything else goes to `SearchAsync` trimmed.
    /// </summary>
    private async Task SearchVideoFromInlineBoxAsync()
    {
        string keyword = _videoSearchBox.Text.Trim();
        if (keyword.Length == 0)
        {
            Announce("请输入电影或者电视剧名。");
            _videoSearchBox.Focus();
            return;
        }

        await SearchAsync(keyword).ConfigureAwait(true);
    }
}
