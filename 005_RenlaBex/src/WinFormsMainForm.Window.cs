namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Set when hiding to the tray also hid an open player window, so the player comes back with
    /// the main window.
    /// </summary>
    private bool _trayPlayerWasVisible;

    /// <summary>
    /// Minimizing, from the title bar or with Esc at the root, hides the window and its player to
    /// the notification area; playback, the clock and global shortcuts go on. Showing the window
    /// again by any route brings back its last state and the player.
    /// </summary>
    private void InitializeTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开好追", null, (_, _) => RestoreFromTray());
        menu.Items.Add("退出", null, (_, _) => Close());
        _trayIcon = new NotifyIcon { Icon = Icon, Text = AppInfo.AppName, ContextMenuStrip = menu };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        _trayRestoreState = WindowState;
        // A window shown again from the tray still reads as minimized until it is restored; that
        // is no new minimize, so it only hides while the tray icon is not showing.
        Resize += (_, _) =>
        {
            if (WindowState != FormWindowState.Minimized) _trayRestoreState = WindowState;
            else if (Visible && !_appClosing && !_trayIcon.Visible) HideToTray();
        };
        VisibleChanged += (_, _) =>
        {
            if (Visible && _trayIcon is { Visible: true }) ReturnFromTray();
        };
    }

    private void HideToTray()
    {
        if (_playerForm is { IsDisposed: false, Visible: true } player)
        {
            _backgroundPlayer = player;
            _backgroundPlayerRestoreState = player.WindowState;
            _trayPlayerWasVisible = true;
            player.Hide();
        }
        Hide();
        _trayIcon!.Visible = true;
    }

    private void ReturnFromTray()
    {
        _trayIcon!.Visible = false;
        if (WindowState == FormWindowState.Minimized) WindowState = _trayRestoreState;
        if (_trayPlayerWasVisible && _backgroundPlayer is { IsDisposed: false } player)
        {
            player.Show();
            player.WindowState = _backgroundPlayerRestoreState;
        }
        _trayPlayerWasVisible = false;
        _backgroundPlayer = null;
    }

    /// <summary>
    /// Asks on the owner dialog before a change with side effects and runs it only on OK; Cancel
    /// is the default button, so a stray Enter changes nothing. The question comes after the click
    /// that asked for it has been handled.
    /// </summary>
    private async Task ConfirmActionAsync(Form owner, string message, Action accept)
    {
        await Task.Yield();
        if (!owner.IsDisposed && ThemedMessageBox.Show(owner, message, owner.Text, MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            accept();
    }

    /// <summary>
    /// A second start of the program asks the running one to come forward: the window leaves the
    /// tray and opens on the first page with the navigation focused, while playback goes on.
    /// </summary>
    internal void ActivateFromDesktopShortcut()
    {
        if (!Visible || WindowState == FormWindowState.Minimized) RestoreFromTray();
        Activate();
        SelectMainPage(0);
        FocusTabsForReader();
    }
}
