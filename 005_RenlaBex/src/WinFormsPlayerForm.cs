/*
 * Hosts a borderless, fullscreen video window and turns keystrokes and a context menu into calls
 * on delegates passed to the constructor. The form keeps no playback state of its own. ShowEpisode
 * ends any preparation, sets the title and goes fullscreen on the current screen. Before going
 * fullscreen it saves the old border, position, size and window state so that
 * SetPlayerFullscreen(false) can restore them. While SetPreparing(true) is in effect, only the
 * back, help and a few dialog keys work, and every menu item is disabled. Fullscreen bounds stay
 * pinned to a screen chosen by device name, and are refreshed after moves, DPI changes and a
 * display message, with queued refreshes coalesced through BeginInvoke.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed class WinFormsPlayerForm : ThemedForm
{
    private const string ShortcutHelp = "help";
    private const string ShortcutSwitchAudio = "switch_audio";
    private const string ShortcutPause = "pause";
    private const string ShortcutProgress = "playback_progress";
    /// <summary>
    /// Never null: the constructor puts a no-op here when no callback is given, so the menu item
    /// and the shortcut can call it without checks.
    /// </summary>
    private readonly Action _reportProgress;
    private const string ShortcutSeekBackward = "seek_backward";
    private const string ShortcutSeekForward = "seek_forward";
    private const string ShortcutVolumeUp = "volume_up";
    private const string ShortcutVolumeDown = "volume_down";
    private const string ShortcutNext = "next";
    private const string ShortcutPrevious = "previous";
    private const string ShortcutBack = "back";
    private readonly Panel _videoPanel;
    private readonly Label _titleLabel;
    private readonly Label _helpLabel;
    private readonly Action _togglePause;
    private readonly Action<int> _seek;
    private readonly Action<int> _changeVolume;
    private readonly Action<int> _playRelativeEpisode;
    private readonly Action _switchAudioDevice;
    private readonly Action _showHelp;
    private readonly Func<Form, Task> _showPlaybackSkip;
    private readonly Func<bool> _playbackSkipAvailable;
    private readonly Action _showPlaybackSpeed;
    private readonly Action _stopPlayback;
    private readonly Action _returnToDesktop;
    private readonly Action _closedByUser;
    private readonly Action _resized;
    /// <summary>
    /// Takes one of the shortcut name constants above and the pressed key. The key bindings
    /// themselves live with the caller, not in this form.
    /// </summary>
    private readonly Func<string, Keys, bool> _shortcutMatches;
    private readonly Func<string> _playbackSpeedLabel;
    private readonly ContextMenuStrip _playerOperationMenu;
    private readonly ToolStripMenuItem _playbackSkipItem;
    private readonly ToolStripMenuItem _playbackSpeedItem;
    private readonly ToolStripMenuItem _subtitleItem;
    private readonly Action? _toggleSubtitles;
    private readonly Func<bool>? _subtitlesEnabled;
    /// <summary>
    /// Set only by CloseFromOwner, so that OnFormClosing does not report that close as a user
    /// close.
    /// </summary>
    private bool _closingFromOwner;
    /// <summary>
    /// Controls both the reduced key handling in ProcessCmdKey and the disabled state of the menu.
    /// </summary>
    private bool _preparing;
    private readonly Button _cancelPreparing;
    private bool _fullscreen;
    /// <summary>
    /// These _old* fields are captured when entering fullscreen and read back when leaving it.
    /// </summary>
    private FormBorderStyle _oldBorderStyle;
    private FormWindowState _oldWindowState;
    private System.Drawing.Rectangle _oldBounds;
    private FormStartPosition _oldStartPosition;
    private System.Drawing.Size _oldMinimumSize;
    /// <summary>
    /// Device name of the screen that fullscreen is pinned to. It is refreshed after moves and
    /// cleared when leaving fullscreen.
    /// </summary>
    private string? _fullscreenScreenName;
    /// <summary>
    /// Reentrancy guard: assigning Bounds raises LocationChanged, which would otherwise queue
    /// another refit from inside the current one.
    /// </summary>
    private bool _updatingFullscreenBounds;
    /// <summary>
    /// Keeps at most one queued refresh pending at a time.
    /// </summary>
    private bool _fullscreenRefreshPending;

    public WinFormsPlayerForm(Action togglePause, Action<int> seek, Action<int> changeVolume, Action<int> playRelativeEpisode, Action switchAudioDevice, Action showHelp, Func<Form, Task> showPlaybackSkip, Func<bool> playbackSkipAvailable, Action showPlaybackSpeed, Action stopPlayback, Action returnToDesktop, Action closedByUser, Action resized, Func<string, Keys, bool> shortcutMatches, Func<string> playbackSpeedLabel, Action? toggleSubtitles = null, Func<bool>? subtitlesEnabled = null, Action? reportProgress = null)
    {
        _videoPanel = new Panel { BackColor = System.Drawing.Color.Black, Dock = DockStyle.Fill };
        _titleLabel = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = System.Drawing.Color.White, BackColor = System.Drawing.Color.Black, Padding = new Padding(8, 6, 8, 0) };
        _helpLabel = new Label { Dock = DockStyle.Bottom, Height = 34, ForeColor = System.Drawing.Color.White, BackColor = System.Drawing.Color.Black, Padding = new Padding(8, 6, 8, 0), Text = "F1 帮助" };
        // Mono's Show(control, point) leaves SourceControl unset, and without a source or an owner
        // DialogContextMenu shows nothing: the player form is the menu's owner.
        _playerOperationMenu = new DialogContextMenu { AccessibleName = "播放器操作菜单", DialogOwner = this };
        _playbackSkipItem = new ToolStripMenuItem("跳过片头片尾");
        _playbackSpeedItem = new ToolStripMenuItem("播放倍速");
        _subtitleItem = new ToolStripMenuItem("字幕识别");
        _cancelPreparing = new Button { Text = "取消", AccessibleName = "取消准备播放", Dock = DockStyle.Bottom, Height = 42, Visible = false };
        _togglePause = togglePause;
        _seek = seek;
        _changeVolume = changeVolume;
        _playRelativeEpisode = playRelativeEpisode;
        _switchAudioDevice = switchAudioDevice;
        _showHelp = showHelp;
        _showPlaybackSkip = showPlaybackSkip;
        _playbackSkipAvailable = playbackSkipAvailable;
        _showPlaybackSpeed = showPlaybackSpeed;
        _stopPlayback = stopPlayback;
        _returnToDesktop = returnToDesktop;
        _closedByUser = closedByUser;
        _resized = resized;
        _shortcutMatches = shortcutMatches;
        _playbackSpeedLabel = playbackSpeedLabel;
        _toggleSubtitles = toggleSubtitles;
        _subtitlesEnabled = subtitlesEnabled;
        _reportProgress = reportProgress ?? (() => { });
        Text = "好追播放器";
        Width = 900;
        Height = 560;
        MinimumSize = new System.Drawing.Size(560, 360);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.Black;
        KeyPreview = true;
        // The Fill panel is added before the docked button and labels, so it is laid out last and
        // takes only the space they leave. Changing the order of these Add calls changes the
        // layout.
        Controls.Add(_videoPanel);
        Controls.Add(_cancelPreparing);
        _cancelPreparing.Click += (_, _) => _stopPlayback();
        Controls.Add(_titleLabel);
        Controls.Add(_helpLabel);
        // Any change in panel size, whether from fullscreen, a DPI change or the title and help
        // labels hiding, goes to the caller.
        _videoPanel.SizeChanged += (_, _) => _resized();
        _playbackSkipItem.AccessibleName = "跳过片头片尾";
        _playbackSkipItem.AccessibleRole = AccessibleRole.MenuItem;
        // The skip dialog gets this form as its owner.
        _playbackSkipItem.Click += async (_, _) => await _showPlaybackSkip(this);
        _playbackSpeedItem.AccessibleRole = AccessibleRole.MenuItem;
        _playbackSpeedItem.Click += (_, _) => _showPlaybackSpeed();
        _playerOperationMenu.Items.Add(_playbackSkipItem);
        _playerOperationMenu.Items.Add(_playbackSpeedItem);
        // The item text is refreshed right after toggling, so it reflects the new subtitle state.
        _subtitleItem.Click += (_, _) =>
        {
            _toggleSubtitles?.Invoke();
            UpdatePlayerOperationMenu();
        };
        _playerOperationMenu.Items.Add(_subtitleItem);
        var progressItem = new ToolStripMenuItem("查看当前播放进度");
        progressItem.Click += (_, _) => _reportProgress();
        _playerOperationMenu.Items.Add(progressItem);
        // Text and enabled state are recomputed on every opening, including a right-click on the
        // panel.
        _playerOperationMenu.Opening += (_, _) => UpdatePlayerOperationMenu();
        _videoPanel.ContextMenuStrip = _playerOperationMenu;
    }

    public IntPtr VideoWindowHandle
    {
        get
        {
            // Reading Handle creates the native window, so a handle exists even before the form
            // has been shown.
            if (!_videoPanel.IsHandleCreated)
            {
                _ = _videoPanel.Handle;
            }

            return _videoPanel.Handle;
        }
    }

    public System.Drawing.Size VideoSize => _videoPanel.ClientSize;

    /// <summary>
    /// The panel's client area in screen coordinates, not form coordinates.
    /// </summary>
    public System.Drawing.Rectangle VideoScreenBounds => _videoPanel.RectangleToScreen(_videoPanel.ClientRectangle);

    public void ShowEpisode(Episode? episode)
    {
        // Showing an episode always leaves preparation mode, which restores the help text and
        // re-enables the menu items.
        SetPreparing(false);
        SetEpisodeTitle(episode);
        PrepareVideoPresentation();
        if (!Visible)
        {
            Show();
        }
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        BringToFront();
        Activate();
    }

    internal void SetEpisodeTitle(Episode? episode)
    {
        _titleLabel.Text = episode?.Name ?? "播放";
        // The caption stays fixed. Only the label carries the episode name, or the fallback text
        // when episode or its Name is null.
        Text = "好追播放器";
    }

    internal void SetPreparing(bool preparing)
    {
        _preparing = preparing;
        _cancelPreparing.Visible = preparing;
        _helpLabel.Text = preparing ? "正在准备播放，可按返回键或点击取消。" : "F1 帮助";
        // Disables every item, including the progress item, while preparing.
        foreach (ToolStripItem item in _playerOperationMenu.Items)
        {
            item.Enabled = !preparing;
        }
    }

    internal void SetPreparationStatus(string text)
    {
        // Status text that arrives after preparation has ended, or after the form is disposed, is
        // dropped.
        if (_preparing && !IsDisposed)
        {
            _helpLabel.Text = text + " 按返回键或点击取消。";
        }
    }

    internal void PrepareVideoPresentation()
    {
        SetPlayerFullscreen(true);
        // SetPlayerFullscreen returns early when already fullscreen. This refresh still re-fits
        // the saved screen in that case.
        RefreshFullscreenBounds();
    }

    public void CloseFromOwner()
    {
        _closingFromOwner = true;
        Close();
    }

    public void SetPlayerFullscreen(bool full)
    {
        // Repeat calls do nothing, so the saved window state is never overwritten with fullscreen
        // values.
        if (full == _fullscreen)
        {
            return;
        }

        _fullscreen = full;
        if (full)
        {
            var screen = Screen.FromControl(this);
            _fullscreenScreenName = screen.DeviceName;
            _oldBorderStyle = FormBorderStyle;
            _oldStartPosition = StartPosition;
            _oldWindowState = WindowState;
            // When the window is maximized, Bounds is the maximized rectangle. RestoreBounds gives
            // the normal-size rectangle to return to.
            _oldBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _oldMinimumSize = MinimumSize;
            _titleLabel.Visible = false;
            _helpLabel.Visible = false;
            // MinimumSize is cleared so it cannot clamp the bounds assigned below.
            MinimumSize = System.Drawing.Size.Empty;
            StartPosition = FormStartPosition.Manual;
            // The window is made Normal before its bounds are set, because bounds set on a
            // maximized window would not take effect as the window's size.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            ApplyFullscreenBounds(screen.Bounds);
        }
        else
        {
            _fullscreenScreenName = null;
            // The window returns to Normal first so the saved bounds apply to the normal window.
            // The saved state, for example Maximized, is applied last.
            WindowState = FormWindowState.Normal;
            _titleLabel.Visible = true;
            _helpLabel.Visible = true;
            FormBorderStyle = _oldBorderStyle;
            StartPosition = _oldStartPosition;
            MinimumSize = _oldMinimumSize;
            // A zero-width or zero-height saved rectangle is skipped rather than assigned.
            if (_oldBounds.Width > 0 && _oldBounds.Height > 0)
            {
                Bounds = _oldBounds;
            }

            WindowState = _oldWindowState;
        }

        // Layout is forced, then the caller is told, so the video can match the new panel size.
        PerformLayout();
        _resized();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_preparing)
        {
            // While preparing, Escape and Back are hard-wired to stop in addition to the
            // configured back shortcut. Outside preparation they differ (see below).
            if (keyData == Keys.Escape || keyData == Keys.Back || _shortcutMatches(ShortcutBack, keyData))
            {
                _stopPlayback();
                return true;
            }
            if (_shortcutMatches(ShortcutHelp, keyData))
            {
                _showHelp();
                return true;
            }
            // Space and Enter can press the focused cancel button, Tab moves focus, and Alt+F4
            // closes. Every other key is swallowed by returning true.
            if (keyData is Keys.Space or Keys.Enter or Keys.Tab or (Keys.Shift | Keys.Tab) or (Keys.Alt | Keys.F4))
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }
            return true;
        }

        // The menu keys are tested before the configurable shortcuts, so no binding can take them
        // over.
        if (keyData is Keys.Apps or (Keys.Shift | Keys.F10))
        {
            ShowPlayerOperationMenu();
            return true;
        }
        // The shortcuts are tested in this fixed order and the first match wins. A key bound to
        // two actions triggers only the earlier one.
        if (_shortcutMatches(ShortcutPause, keyData))
        {
            _togglePause();
            return true;
        }
        if (_shortcutMatches(ShortcutProgress, keyData))
        {
            _reportProgress();
            return true;
        }
        if (_shortcutMatches(ShortcutSeekBackward, keyData))
        {
            // Seeks use steps of 10 and volume changes steps of 5, in whatever units the callbacks
            // apply.
            _seek(-10);
            return true;
        }
        if (_shortcutMatches(ShortcutSeekForward, keyData))
        {
            _seek(10);
            return true;
        }
        if (_shortcutMatches(ShortcutVolumeUp, keyData))
        {
            _changeVolume(5);
            return true;
        }
        if (_shortcutMatches(ShortcutVolumeDown, keyData))
        {
            _changeVolume(-5);
            return true;
        }
        if (_shortcutMatches(ShortcutNext, keyData))
        {
            _playRelativeEpisode(1);
            return true;
        }
        if (_shortcutMatches(ShortcutPrevious, keyData))
        {
            _playRelativeEpisode(-1);
            return true;
        }
        if (_shortcutMatches(ShortcutHelp, keyData))
        {
            _showHelp();
            return true;
        }
        if (_shortcutMatches(ShortcutSwitchAudio, keyData))
        {
            _switchAudioDevice();
            return true;
        }
        if (_shortcutMatches(ShortcutBack, keyData))
        {
            _stopPlayback();
            return true;
        }
        // Arrow keys are a fallback that only applies to a key no shortcut matched, and only
        // without modifiers. For example, Shift+Left gives PlainKey Keys.None, so no case matches.
        switch (PlainKey(keyData))
        {
            case Keys.Left:
                _seek(-10);
                return true;
            case Keys.Right:
                _seek(10);
                return true;
            case Keys.Up:
                _changeVolume(5);
                return true;
            case Keys.Down:
                _changeVolume(-5);
                return true;
        }
        // Outside preparation, Escape leaves for the desktop while Back stops playback.
        if (keyData == Keys.Escape)
        {
            _returnToDesktop();
            return true;
        }
        if (keyData == Keys.Back)
        {
            _stopPlayback();
            return true;
        }
        // Unhandled keys go to the base form, for example for menu mnemonics and dialog
        // navigation.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void UpdatePlayerOperationMenu()
    {
        // The items stay disabled while preparing, however the menu was opened.
        if (_preparing)
        {
            foreach (ToolStripItem item in _playerOperationMenu.Items)
            {
                item.Enabled = false;
            }
            return;
        }
        _playbackSkipItem.Enabled = _playbackSkipAvailable();
        _subtitleItem.Text = _subtitlesEnabled?.Invoke() == true ? "关闭字幕识别" : "开启字幕识别";
        _subtitleItem.AccessibleName = _subtitleItem.Text;
        // The item is enabled only when a toggle callback was supplied. With no state callback,
        // the text shows the enable wording.
        _subtitleItem.Enabled = _toggleSubtitles is not null;
        _playbackSpeedItem.Text = _playbackSpeedLabel();
        _playbackSpeedItem.AccessibleName = _playbackSpeedItem.Text;
    }

    private void ShowPlayerOperationMenu()
    {
        UpdatePlayerOperationMenu();
        // The menu opens at a fixed point inside the panel. Focus then goes to the skip item when
        // it is available, and to the speed item otherwise.
        _playerOperationMenu.Show(_videoPanel, new System.Drawing.Point(8, 8));
        (_playbackSkipItem.Enabled ? (ToolStripItem)_playbackSkipItem : _playbackSpeedItem).Select();
    }

    private static Keys PlainKey(Keys keyData)
    {
        // Example: Control+Left has a modifier bit set, so the result is Keys.None. A plain Left
        // returns Keys.Left.
        var key = keyData & Keys.KeyCode;
        return (keyData & (Keys.Control | Keys.Alt | Keys.Shift)) == Keys.None ? key : Keys.None;
    }

    // WM_DPICHANGED (0x02E0), after the base form has scaled: Mono's forms have no DpiChangedEventArgs,
    // and a class overriding OnDpiChanged fails to load there.
    private void RefitAfterDpiChange()
    {
        // The window refits now and again after the pending messages are handled, so the final
        // screen geometry wins.
        RefreshFullscreenBounds();
        QueueFullscreenBoundsRefresh();
    }

    private void ApplyFullscreenBounds(System.Drawing.Rectangle bounds)
    {
        // Does nothing outside fullscreen, during a refit already in progress, or for a screen
        // rectangle with no area.
        if (!_fullscreen || _updatingFullscreenBounds || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        _updatingFullscreenBounds = true;
        try
        {
            // A minimized window stays minimized. Any other state becomes Normal so the bounds
            // apply.
            if (WindowState != FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Bounds are only assigned when they differ, to avoid extra move and resize events.
            if (Bounds != bounds) Bounds = bounds;
            PerformLayout();
            _resized();
        }
        finally
        {
            _updatingFullscreenBounds = false;
        }
    }

    private void RefreshFullscreenBounds()
    {
        if (!_fullscreen || IsDisposed || Disposing)
        {
            return;
        }

        // The saved screen is preferred. If no screen has that name any more, the screen holding
        // the form is used and becomes the pinned one.
        var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _fullscreenScreenName) ?? Screen.FromControl(this);
        _fullscreenScreenName = screen.DeviceName;
        ApplyFullscreenBounds(screen.Bounds);
    }

    private void QueueFullscreenBoundsRefresh()
    {
        if (!_fullscreen || !IsHandleCreated || IsDisposed || Disposing || _fullscreenRefreshPending)
        {
            return;
        }

        _fullscreenRefreshPending = true;
        // The flag is cleared before refreshing, so a move caused by this refresh can queue
        // another one.
        BeginInvoke(new Action(() =>
        {
            _fullscreenRefreshPending = false;
            RefreshFullscreenBounds();
        }));
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        // Moves made by ApplyFullscreenBounds are ignored through the guard flag. Other moves
        // re-pin to the screen now holding the form, so dragging the window onto another monitor
        // snaps it to that monitor.
        if (!_fullscreen || _updatingFullscreenBounds || WindowState == FormWindowState.Minimized)
        {
            return;
        }

        _fullscreenScreenName = Screen.FromControl(this).DeviceName;
        QueueFullscreenBoundsRefresh();
    }

    protected override void WndProc(ref Message m)
    {
        // The base form handles the message first, so any DPI scaling it does is finished before
        // the refit.
        base.WndProc(ref m);
        if (m.Msg == 0x02E0) RefitAfterDpiChange();
        // Message 0x007E also queues a fullscreen refit.
        if (m.Msg == 0x007E)
        {
            QueueFullscreenBoundsRefresh();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Runs for every close not started by CloseFromOwner, including Alt+F4 and the window's
        // close box.
        base.OnFormClosing(e);
        if (!_closingFromOwner)
        {
            _closedByUser();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The menu is not one of the form's child controls, so it is disposed here when the form
        // closes.
        _playerOperationMenu.Dispose();
        base.OnFormClosed(e);
    }
}
