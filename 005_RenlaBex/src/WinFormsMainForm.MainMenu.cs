/*
 * Builds and runs the main form's menu and page navigation. Menu items built here close every open
 * menu, run their command, then post a deferred focus restore back to the current page. Playback
 * menu items take their labels, shortcut text and enabled state from the current playback flags,
 * and the speed dialog saves a validated rate to settings before pushing it to the mpv or vlc
 * player. Page selection goes through `_mainNavigationIndex`. Changing it stops speech, cancels
 * loading and drops remembered focus, then swaps the visible panel and queues a page-specific
 * refresh.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Runs one network time sync at a time. `_networkTimeSyncBusy` makes a second call return at
    /// once, and the menu item stays disabled until the `finally` block. Native error 1223 is
    /// reported as a user cancel; the other listed exception types show a warning; anything else
    /// propagates.
    /// </summary>
    async Task SynchronizeNetworkTimeAsync()
    {
        if (_networkTimeSyncBusy)
            return;
        _networkTimeSyncBusy = true;
        if (_networkTimeSyncItem is not null) _networkTimeSyncItem.Enabled = false;
        Announce("正在网络对时，请稍候。");
        try
        {
            await NetworkTimeSync.LaunchAsync(Handle);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            ThemedMessageBox.Show(this, "已取消网络对时。", "网络对时", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            ThemedMessageBox.Show(this, "无法完成网络对时：" + ex.Message, "网络对时", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        finally
        {
            // The reset runs on every path, so a failed sync still re-enables the menu. The clock
            // schedule is reconciled afterwards because the attempt may have changed the system
            // time. Both steps are skipped once the form is disposed, and the reconcile also waits
            // out app closing.
            _networkTimeSyncBusy = false;
            if (_networkTimeSyncItem is not null && !IsDisposed)
                _networkTimeSyncItem.Enabled = true;
            if (!IsDisposed && !_appClosing)
                ReconcileHaozhuiClockSchedule(false);
        }
    }

    /// <summary>
    /// Rewrites playback menu text from current state. Next/previous read as track wording in a
    /// music context and as level wording elsewhere. The speed item is enabled only while something
    /// is playing and it is not live.
    /// </summary>
    void UpdatePlaybackMenuLabels()
    {
        bool music = IsMusicPlaybackControlContext();
        ConfigureShortcutMenuItem(_playbackVolumeUpItem, "音量加", ShortcutVolumeUp);
        ConfigureShortcutMenuItem(_playbackVolumeDownItem, "音量减", ShortcutVolumeDown);
        ConfigureShortcutMenuItem(_playbackSeekForwardItem, "快进", ShortcutSeekForward);
        ConfigureShortcutMenuItem(_playbackSeekBackwardItem, "快退", ShortcutSeekBackward);
        ConfigureShortcutMenuItem(_playbackNextItem, music ? "下一曲" : "下一级", ShortcutNext);
        ConfigureShortcutMenuItem(_playbackPreviousItem, music ? "上一曲" : "上一级", ShortcutPrevious);
        if (_playbackSkipItem is not null) _playbackSkipItem.Enabled = CanConfigurePlaybackSkip();
        if (_playbackSpeedItem is not null)
        {
            _playbackSpeedItem.Text = PlaybackSpeedMenuLabel();
            _playbackSpeedItem.AccessibleName = PlaybackSpeedMenuLabel();
            _playbackSpeedItem.Enabled = IsPlayingActiveInternal() && !_currentPlaybackIsLive;
        }
    }

    /// <summary>
    /// A music context is either the Haoting page being shown or playback of a song or music MV,
    /// wherever the user is.
    /// </summary>
    bool IsMusicPlaybackControlContext()
    {
        return ReferenceEquals(CurrentMainPage, _haotingTab) || CurrentPlaybackReturnsToMusic();
    }

    bool CurrentPlaybackReturnsToMusic()
    {
        return _currentPlaybackIsMusic || _currentPlaybackIsMusicMv;
    }

    bool CanConfigurePlaybackSkip()
    {
        // Skip settings are refused for live, replay and music MV playback, and whenever nothing
        // is playing.
        return IsPlayingActiveInternal() && !_currentPlaybackIsLive && !_currentPlaybackIsReplay && !_currentPlaybackIsMusicMv;
    }

    /// <summary>
    /// Null means the general speed setting applies. A non-null value is the normalized source of
    /// the current song, which selects a per-source music rate in `PlaybackSpeedRate`.
    /// </summary>
    string? PlaybackSpeedSource()
    {
        if (!_currentPlaybackIsMusic || _currentMusicSong is null)
            return null;
        return MusicClient.NormalizeMusicSource(_currentMusicSong.Source);
    }

    double PlaybackSpeedRate()
    {
        string? source = PlaybackSpeedSource();
        return source is null ? PlaybackSpeedPolicy.RateFromSettings(_settings) : PlaybackSpeedPolicy.MusicRate(_settings, source);
    }

    string PlaybackSpeedMenuLabel()
    {
        double rate = PlaybackSpeedRate();
        // Rates below 1 keep two decimals and others drop trailing zeros after one: 0.5 gives
        // "0.50", 1.25 gives "1.25" and 1 gives "1.0". Only an exact 1 gets the normal-speed
        // suffix.
        string text = rate < 1
            ? rate.ToString("0.00", CultureInfo.InvariantCulture)
            : rate.ToString("0.0#", CultureInfo.InvariantCulture);
        return "播放倍速：" + text + "倍" + (rate == 1 ? "，正常速度" : "");
    }

    void ShowPlaybackSpeedDialog()
    {
        if (_currentPlaybackIsLive)
        {
            Announce("电视及广播直播固定使用正常速度。");
            return;
        }
        // The source is captured when the dialog opens, so OK can detect that playback switched
        // songs or sources while it was open.
        string? speedSource = PlaybackSpeedSource();
        using CommandKeyForm dialog = new()
        {
            Text = speedSource is null ? "设置播放倍速" : "设置播放倍速 · " + MusicClient.MusicSourceLabel(speedSource),
            Width = 460,
            Height = 260,
            StartPosition = FormStartPosition.CenterParent,
            KeyPreview = true
        };
        Label description = new()
        {
            Left = 16,
            Top = 18,
            Width = 410,
            Height = 36,
            Text = "选择常用倍速，或输入0.2到3之间的倍数。1倍是正常速度。",
            TabStop = false
        };
        PresentationComboBox presets = new()
        {
            Left = 140,
            Top = 60,
            Width = 190,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "常用倍速",
            TabIndex = 0
        };
        presets.Items.Add("自定义");
        foreach (double preset in PlaybackSpeedPolicy.Presets)
            presets.Items.Add(preset.ToString("0.##", CultureInfo.InvariantCulture) + "倍");
        // `IndexOf` uses exact double equality. A current rate such as 1.3 that is not a preset
        // gives -1 + 1 = 0, which selects the custom entry at index 0; a match at preset k selects
        // item k + 1.
        presets.SelectedIndex = Array.IndexOf(PlaybackSpeedPolicy.Presets, PlaybackSpeedRate()) + 1;
        Label inputLabel = new() { Left = 16, Top = 108, Width = 120, Height = 28, Text = "自定义倍数", TabStop = false };
        TextBox input = new()
        {
            Left = 140,
            Top = 104,
            Width = 150,
            Text = PlaybackSpeedRate().ToString("0.###", CultureInfo.InvariantCulture),
            AccessibleName = "自定义倍数，0.2到3",
            TabIndex = 1
        };
        // Picking a preset writes its text into the box. The resulting `TextChanged` sees matching
        // text and leaves the combo alone.
        presets.SelectedIndexChanged += (_, _) =>
        {
            if (presets.SelectedIndex > 0)
                input.Text = PlaybackSpeedPolicy.Presets[presets.SelectedIndex - 1].ToString("0.##", CultureInfo.InvariantCulture);
        };
        // Typing anything that differs from the selected preset's formatted text drops the combo
        // back to custom, so the two controls never disagree.
        input.TextChanged += (_, _) =>
        {
            if (presets.SelectedIndex > 0 && input.Text != PlaybackSpeedPolicy.Presets[presets.SelectedIndex - 1].ToString("0.##", CultureInfo.InvariantCulture))
                presets.SelectedIndex = 0;
        };
        Button ok = new() { Left = 256, Top = 162, Width = 80, Text = "确定", AccessibleName = "确定", TabIndex = 2 };
        Button cancel = new() { Left = 346, Top = 162, Width = 80, Text = "取消", AccessibleName = "取消", DialogResult = DialogResult.Cancel, TabIndex = 3 };
        ok.Click += (_, _) =>
        {
            // `AllowDecimalPoint` rejects signs, exponents, thousands separators and surrounding
            // spaces, hence the `Trim`. The accepted range is 0.2 to 3 inclusive. On bad input the
            // dialog stays open with the text selected.
            if (!double.TryParse(input.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double rate)
                || !double.IsFinite(rate) || rate is < 0.2 or > 3)
            {
                Announce("请输入0.2到3之间的倍数。");
                input.SelectAll();
                input.Focus();
                return;
            }
            // If playback turned live or the song source changed since opening, the rate would
            // land on the wrong setting, so the dialog closes without saving.
            if (_currentPlaybackIsLive || speedSource != PlaybackSpeedSource())
            {
                Announce("播放来源已变化，请重新设置倍速。");
                dialog.Close();
                return;
            }
            // Settings are saved before they are adopted in memory. A failed save leaves
            // `_settings` untouched and keeps the dialog open for another try.
            AppSettings updatedSettings = PlaybackSpeedPolicy.WithRate(_settings, speedSource, rate);
            try { _dataStore.SaveSettings(updatedSettings); }
            catch { Announce("倍速保存失败，请重试。"); return; }
            _settings = updatedSettings;
            _playbackSpeedValue = _settings.PlaybackSpeedValue;
            // When the player cannot take the rate now, the message says it is remembered and will
            // be applied by a controllable player later.
            bool applied = ApplyPlaybackSpeedToCurrentPlayer();
            Announce((applied ? "已设置" : "已记住") + PlaybackSpeedMenuLabel() + (applied ? "。" : "，下次由可控播放器自动应用。"));
            dialog.Close();
        };
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        foreach (Control control in new Control[] { description, presets, inputLabel, input, ok, cancel })
            dialog.Controls.Add(control);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => presets.Focus();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Live playback always gets rate 1. The value is formatted invariantly so the mpv JSON command
    /// and the vlc text command get a dot decimal, e.g. 1.5 sends `["set_property","speed",1.5]` or
    /// `rate 1.5`. Other backends report false.
    /// </summary>
    bool ApplyPlaybackSpeedToCurrentPlayer()
    {
        double rate = _currentPlaybackIsLive ? 1 : PlaybackSpeedRate();
        string value = rate.ToString("0.###", CultureInfo.InvariantCulture);
        return _playerBackend switch
        {
            "mpv" => SendMpvCommand("[\"set_property\",\"speed\"," + value + "]"),
            "vlc" => SendVlcCommand("rate " + value),
            _ => false
        };
    }

    /// <summary>
    /// The menu counts as active when focus is inside it, any top-level item is highlighted, or any
    /// drop-down is showing.
    /// </summary>
    bool IsMainMenuActive()
    {
        return _mainMenu.ContainsFocus ||
               _mainMenu.Items.OfType<ToolStripMenuItem>().Any(item => item.Selected || item.DropDown.Visible);
    }

    static ToolStripMenuItem CreateTopMenuItem(string text, string accessibleName)
    {
        ToolStripMenuItem item = new(text)
        {
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.MenuItem
        };
        return item;
    }

    /// <summary>
    /// Menus are closed before the action runs, so dialogs opened by the command do not sit under
    /// an open drop-down. Focus is restored after the action returns.
    /// </summary>
    ToolStripMenuItem CreateCommandMenuItem(string text, string shortcutDisplay, Action action, Keys shortcutKeys = Keys.None)
    {
        ToolStripMenuItem item = new(text, null, (_, _) =>
        {
            CloseAllMainMenus();
            action();
            RestoreFocusAfterMenuCommand();
        })
        {
            AccessibleName = text,
            AccessibleRole = AccessibleRole.MenuItem
        };
        if (!string.IsNullOrWhiteSpace(shortcutDisplay))
            item.ShortcutKeyDisplayString = shortcutDisplay;
        if (shortcutKeys != Keys.None)
            item.ShortcutKeys = shortcutKeys;
        return item;
    }

    ToolStripMenuItem CreateShortcutCommandMenuItem(string label, string actionId, Action action)
    {
        ToolStripMenuItem item = CreateCommandMenuItem(label, "", action);
        ConfigureShortcutMenuItem(item, label, actionId);
        return item;
    }

    /// <summary>
    /// A null item is ignored. The bound key's display text is appended to the label after a
    /// Chinese comma in both `Text` and `AccessibleName`, so a screen reader announces the
    /// shortcut. With no binding, the label is used alone.
    /// </summary>
    void ConfigureShortcutMenuItem(ToolStripMenuItem? item, string label, string actionId)
    {
        if (item is null)
            return;

        string shortcutDisplay = ShortcutDisplay(ShortcutKeysFor(actionId));
        string title = string.IsNullOrWhiteSpace(shortcutDisplay) ? label : label + "，" + shortcutDisplay;
        item.Text = title;
        item.AccessibleName = title;
        item.ShortcutKeyDisplayString = shortcutDisplay;
    }

    /// <summary>
    /// The async variant restores focus only after the awaited command completes, so focus does not
    /// jump while the command is still running.
    /// </summary>
    ToolStripMenuItem CreateCommandMenuItem(string text, string shortcutDisplay, Func<Task> action)
    {
        ToolStripMenuItem item = new(text, null, async (_, _) =>
        {
            CloseAllMainMenus();
            await action();
            RestoreFocusAfterMenuCommand();
        })
        {
            AccessibleName = text,
            AccessibleRole = AccessibleRole.MenuItem
        };
        if (!string.IsNullOrWhiteSpace(shortcutDisplay))
            item.ShortcutKeyDisplayString = shortcutDisplay;
        return item;
    }

    void CloseAllMainMenus()
    {
        foreach (ToolStripMenuItem item in _mainMenu.Items.OfType<ToolStripMenuItem>())
            item.HideDropDown();
    }

    /// <summary>
    /// Deferred with `BeginInvoke` so it runs after the menu has finished closing. Disposal is
    /// checked again inside because the form can close before the posted work runs. Focus is moved
    /// only when this form is active and focus is in neither the page nor the navigation bar.
    /// </summary>
    void RestoreFocusAfterMenuCommand()
    {
        if (IsDisposed || Disposing)
            return;

        BeginInvoke(new Action(() =>
        {
            if (IsDisposed || Disposing)
                return;
            UpdateTabAccessibility();
            if (ReferenceEquals(Form.ActiveForm, this) && !CurrentMainPage.ContainsFocus && !IsMainNavigationFocused())
                _focusRetention.Restore(CurrentMainPage);
        }));
    }

    /// <summary>
    /// Only the selected navigation button is a tab stop, so Tab enters the bar once and the arrow
    /// keys move within it.
    /// </summary>
    void UpdateTabAccessibility()
    {
        for (int i = 0; i < _mainNavigationButtons.Length; i++)
        {
            _mainNavigationButtons[i].TabStop = i == _mainNavigationIndex;
        }
    }

    void FocusTabsForReader()
    {
        MainNavigationButton? currentButton = CurrentMainNavigationButton();
        if (currentButton is null || !currentButton.IsHandleCreated || !currentButton.CanFocus)
            return;
        ActiveControl = currentButton;
        currentButton.Focus();
    }

    MainNavigationButton? CurrentMainNavigationButton()
    {
        return _mainNavigationIndex >= 0 && _mainNavigationIndex < _mainNavigationButtons.Length
            ? _mainNavigationButtons[_mainNavigationIndex]
            : null;
    }

    MainNavigationButton CreateMainNavigationButton(string title, int index)
    {
        MainNavigationButton button = new(title)
        {
            AccessibleName = title,
            AutoSize = false,
            Width = 108,
            Height = 34,
            Margin = new Padding(2, 0, 2, 6),
            TabIndex = index
        };
        button.Click += (_, _) => SelectMainPage(index);
        // Keys are marked handled and suppressed so Enter, Space and the arrows do not also
        // trigger the button's default click or focus movement. Enter and Space move into the page
        // instead.
        button.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                EnterCurrentTab();
            }
            else if (e.KeyCode is Keys.Left or Keys.Up)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                MoveMainNavigationSelection(-1);
            }
            else if (e.KeyCode is Keys.Right or Keys.Down)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                MoveMainNavigationSelection(1);
            }
        };
        return button;
    }

    /// <summary>
    /// Clamped, not wrapped: Left on the first page or Right on the last leaves the selection where
    /// it is.
    /// </summary>
    void MoveMainNavigationSelection(int offset)
    {
        SelectMainPage(Math.Clamp(_mainNavigationIndex + offset, 0, _mainNavigationButtons.Length - 1));
        FocusTabsForReader();
    }

    bool IsMainNavigationFocused()
    {
        return _mainNavigation.ContainsFocus;
    }

    /// <summary>
    /// Index 0 and any unmapped index show the Haozhui page.
    /// </summary>
    Panel CurrentMainPage => _mainNavigationIndex switch
    {
        1 => _haokanTab,
        2 => _haotingTab,
        3 => _readTab,
        4 => _toolsTab,
        5 => _mineTab,
        _ => _haozhuiTab
    };

    /// <summary>
    /// Maps a panel back to its index. An unknown panel falls to 0, the Haozhui page.
    /// </summary>
    void SelectMainPage(Panel page)
    {
        SelectMainPage(ReferenceEquals(page, _haokanTab)
            ? 1
            : ReferenceEquals(page, _haotingTab)
                ? 2
                : ReferenceEquals(page, _toolsTab)
                    ? 4
                    : ReferenceEquals(page, _mineTab) ? 5 : ReferenceEquals(page, _readTab) ? 3 : 0);
    }

    /// <summary>
    /// Out-of-range indexes are clamped. The stop and cancel steps run only on a real change, but
    /// button state and the shown panel are refreshed either way. The refresh is posted through one
    /// shared `DeferredUiWork` and only once the window handle exists.
    /// </summary>
    void SelectMainPage(int index)
    {
        int nextIndex = Math.Clamp(index, 0, _mainNavigationButtons.Length - 1);
        bool pageChanged = _mainNavigationIndex != nextIndex;
        if (pageChanged)
        {
            StopNotificationSpeech();
            CancelHaokanLineLoad();
            _focusRetention.Invalidate();
            _novelReader?.Deactivate();
        }
        _mainNavigationIndex = nextIndex;
        for (int i = 0; i < _mainNavigationButtons.Length; i++)
            _mainNavigationButtons[i].Selected = i == nextIndex;
        UpdateTabAccessibility();
        ShowCurrentMainPage();
        if (pageChanged && IsHandleCreated)
            (_navigationRefresh ??= new DeferredUiWork(this)).Post(new Action(() => _ = RefreshCurrentMainPageForNavigationAsync()));
    }

    void ShowCurrentMainPage()
    {
        StartCurrentActivityReporting();
        Panel page = CurrentMainPage;
        DesktopListRefresh.ShowPage(_mainPageHost, page);
    }

    /// <summary>
    /// Awaits can let the user switch pages meanwhile, which is why the Mine branch checks the
    /// current page again before its second list refresh. The Haokan page loads nothing in smoke
    /// test mode.
    /// </summary>
    async Task RefreshCurrentMainPageForNavigationAsync()
    {
        UpdateTabAccessibility();
        if (ReferenceEquals(CurrentMainPage, _toolsTab)) await RefreshLuckyToolAsync();
        if (ReferenceEquals(CurrentMainPage, _haokanTab))
        {
            if (_smokeTestMode)
                return;
            await LoadHaokanTabAsync();
        }
        else if (ReferenceEquals(CurrentMainPage, _haotingTab))
            RefreshMusicList(false, false);
        else if (ReferenceEquals(CurrentMainPage, _mineTab))
        {
            // The Mine list is drawn first with the token flag, then redrawn without it after the
            // session refresh completes.
            bool hasToken = _userSession is not null && !string.IsNullOrWhiteSpace(_userSession.Token);
            RefreshMineList(hasToken);
            if (hasToken)
                await RefreshCurrentUserSessionAsync(null, false, false);
            if (ReferenceEquals(CurrentMainPage, _mineTab))
                RefreshMineList(false);
        }
    }

    /// <summary>
    /// The reading page always focuses the reader entry. Other pages first try the remembered
    /// focus, and only if that fails fall back to a default control, restoring the last list
    /// selection where one is kept.
    /// </summary>
    void EnterCurrentTab()
    {
        if (ReferenceEquals(CurrentMainPage, _readTab))
            _novelReader?.FocusEntry();
        else if (_focusRetention.Restore(CurrentMainPage))
            return;
        else if (ReferenceEquals(CurrentMainPage, _haozhuiTab)) _videoSourceCombo.Focus();
        else if (ReferenceEquals(CurrentMainPage, _haokanTab))
        {
            RestoreListSelectionOnly(_haokanList, _lastHaokanIndex);
            _haokanList.Focus();
        }
        else if (ReferenceEquals(CurrentMainPage, _haotingTab)) { RefreshMusicControls(); _musicSourceCombo.Focus(); }
        else if (ReferenceEquals(CurrentMainPage, _toolsTab))
        {
            RestoreListSelectionOnly(_toolsList, _toolsList.SelectedIndex);
            _toolsList.Focus();
        }
        else if (ReferenceEquals(CurrentMainPage, _mineTab))
        {
            RefreshMineList(false);
            if (_mineList.Items.Count > 0) RestoreListSelectionOnly(_mineList, _lastMineIndex);
            _mineList.Focus();
        }
    }
}
