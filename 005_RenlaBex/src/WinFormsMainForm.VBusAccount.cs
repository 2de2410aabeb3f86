/*
 * Builds the music tab's controls and wires their keys and clicks, then runs the VBus account
 * flow: the login dialog, the profile refresh, the "my page" dialog and the paged loading of the
 * user's albums. Account work shares two guards. InvalidateVBusAccountOperations bumps
 * _vbusAccountGeneration and cancels the shared _vbusAccountOperationsCts. Each async step then
 * rechecks IsVBusAccountContextCurrent after it awaits, so results from a replaced or logged-out
 * session are dropped. Profile refreshes also carry a request version, so only the newest one
 * writes _vbusMyProfile. Login and nickname changes persist the session through
 * _vbusCredentialStore; logout clears it.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Creates and lays out the tab's controls and hooks their handlers, so it should run once,
    /// before the tab is shown.
    /// </summary>
    private void InitializeMusicTab()
    {
        _musicHeading.Dock = DockStyle.Top;
        _musicHeading.Height = 30;
        _musicHeading.Padding = new Padding(8, 6, 8, 0);
        _musicHeading.Text = MusicTabTitle;
        _musicHeading.AccessibleName = "好听标题";

        var toolbar = new ResponsiveToolbar
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8),
            WrapContents = true,
            ElasticControl = _musicSearchBox,
            TabIndex = 0
        };
        _musicSourceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _musicSourceCombo.Width = 150;
        _musicSourceCombo.AccessibleName = "来源";
        _musicSourceCombo.AccessibleDescription = "";
        _musicSourceCombo.TabIndex = 0;
        _musicSourceCombo.SelectedIndexChanged += (_, _) => ChangeMusicSourceFromCombo();
        _musicSearchTypeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _musicSearchTypeCombo.Width = 120;
        _musicSearchTypeCombo.AccessibleName = "类型";
        _musicSearchTypeCombo.TabIndex = 1;
        _musicSearchTypeCombo.SelectedIndexChanged += (_, _) => ChangeMusicSearchTypeFromCombo();
        _musicSearchBox.Width = 280;
        _musicSearchBox.TabIndex = 2;
        _musicSearchBox.ImeMode = ImeMode.On;
        _musicSearchBox.AccessibleDescription = "输入关键词后按回车";
        // The Enter check comes first, so Enter always searches. SuppressKeyPress keeps each
        // handled key from also reaching the text box as input.
        _musicSearchBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                await SearchMusicFromInlineBoxAsync();
                return;
            }

            // Modifiers must be None, so Shift+Up or Ctrl+Down keep the text box's own behaviour;
            // only plain Up (passed as -1) and plain Down (+1) step through the search history.
            if (e.Modifiers == Keys.None && e.KeyCode is Keys.Up or Keys.Down)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BrowseMusicSearchHistory(e.KeyCode == Keys.Up ? -1 : 1);
                return;
            }

            // && binds tighter than ||, so this matches the Apps key alone or Shift+F6, not plain
            // F6.
            if (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F6 && e.Shift)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                TryOpenMusicSearchHistoryMenu();
            }
        };
        // A user edit drops the history cursor and draft. The flag is raised while history
        // browsing writes the text itself, so browsing does not reset its own position.
        _musicSearchBox.TextChanged += (_, _) =>
        {
            if (!_settingMusicSearchHistoryText)
            {
                _musicSearchHistoryIndex = -1;
                _musicSearchHistoryDraftText = "";
            }
        };
        toolbar.Controls.Add(_musicSourceCombo);
        toolbar.Controls.Add(_musicSearchTypeCombo);
        toolbar.Controls.Add(_musicSearchBox);

        _musicDiscoveryPanel.Dock = DockStyle.Top;
        _musicDiscoveryPanel.AutoSize = true;
        _musicDiscoveryPanel.Padding = new Padding(8, 0, 8, 8);
        _musicDiscoveryPanel.WrapContents = true;
        _musicDiscoveryPanel.TabIndex = 1;
        // Tab indexes 0 to 5 follow the order in which the buttons are added to the panel.
        ConfigureMusicDiscoveryButton(_musicPlaylistButton, "歌单", 0);
        ConfigureMusicDiscoveryButton(_musicMvButton, "MV", 1);
        ConfigureMusicDiscoveryButton(_musicCategoryButton, "分类推荐", 2);
        ConfigureMusicDiscoveryButton(_musicRankButton, "排行榜", 3);
        ConfigureMusicDiscoveryButton(_musicAccountButton, "账号", 4);
        ConfigureMusicDiscoveryButton(_musicDownloadAlbumButton, "下载整张专辑", 5);
        // The album button's six-character text first gets 96 from the width rule, then is widened
        // here to 136.
        _musicDownloadAlbumButton.Width = 136;
        _musicDownloadAlbumButton.Click += async (_, _) => await CheckSelectedMusicCollectionCompletionAsync(
            MusicClient.DownloadCollectionFor(_currentMusicAlbum), true);
        // With mnemonics off, an ampersand in this button's text is shown literally instead of
        // marking an access key.
        _musicAccountButton.UseMnemonic = false;
        _musicPlaylistButton.Click += (_, _) => ShowMusicPlatformPlaylists();
        _musicMvButton.Click += (_, _) => StartMusicTypedSearch("mv");
        _musicCategoryButton.Click += async (_, _) => await ShowMusicCategoryRecommendationsAsync();
        _musicRankButton.Click += (_, _) => ShowMusicPlatformRanks();
        _musicAccountButton.Click += async (_, _) => await ShowVBusAccountDialogAsync();
        _musicDiscoveryPanel.Controls.Add(_musicPlaylistButton);
        _musicDiscoveryPanel.Controls.Add(_musicMvButton);
        _musicDiscoveryPanel.Controls.Add(_musicCategoryButton);
        _musicDiscoveryPanel.Controls.Add(_musicRankButton);
        _musicDiscoveryPanel.Controls.Add(_musicAccountButton);
        _musicDiscoveryPanel.Controls.Add(_musicDownloadAlbumButton);

        _musicList.Dock = DockStyle.Fill;
        _musicList.Font = _list.Font;
        _musicList.AccessibleName = "列表";
        _musicList.HorizontalScrollbar = true;
        _musicList.IntegralHeight = false;
        _musicList.TabIndex = 2;
        _musicList.Visible = false;
        _musicList.ContextMenuStrip = _musicMenu;
        _musicList.DoubleClick += async (_, _) => await ActivateMusicSelectionAsync();
        // Delete is compared against KeyData, so it only fires with no modifiers and only on a
        // personal playlist page. Enter does not set SuppressKeyPress, unlike the other branches.
        _musicList.KeyDown += async (_, e) =>
        {
            if (e.KeyData == Keys.Delete && IsPersonalPlaylistPage())
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                await ExecutePersonalPlaylistRemoveAsync();
            }
            else if (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F6 && e.Shift)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                TryOpenMusicMenu();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                await ActivateMusicSelectionAsync();
            }
            else if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back)
            {
                // 好听平铺列表中 Backspace 与 Escape 等价
                e.Handled = true;
                e.SuppressKeyPress = true;
                GoBack();
            }
        };
        // The selection is tracked only while the haoting tab is the current page. A negative
        // mapped index means the row maps to no song, so _selectedMusicIndex keeps its previous
        // value while _lastHaotingIndex still follows the raw row.
        _musicList.SelectedIndexChanged += (_, _) =>
        {
            if (ReferenceEquals(CurrentMainPage, _haotingTab)
                && _musicList.SelectedIndex >= 0)
            {
                _lastHaotingIndex = _musicList.SelectedIndex;
                var m = MusicSongIndexFromListIndex(_musicList.SelectedIndex);
                if (m >= 0)
                    _selectedMusicIndex = m;
            }
        };
        _musicNowPlaying.Dock = DockStyle.Bottom;
        _musicNowPlaying.Height = 44;
        _musicNowPlaying.Padding = new Padding(8, 4, 8, 0);
        _musicNowPlaying.Text = "";
        _musicNowPlaying.AccessibleName = "好听播放状态";
        var musicListHost = new Panel { Dock = DockStyle.Fill };
        // WinForms docks controls in reverse order of addition. The heading (added last) takes the
        // top edge, then the toolbar, discovery panel and quality control stack beneath it, the
        // now-playing label holds the bottom, and the Fill list gets what remains.
        musicListHost.Controls.Add(_musicList);
        musicListHost.Controls.Add(_musicNowPlaying);
        musicListHost.Controls.Add(_musicPlaybackQuality);
        _musicPlaybackQuality.Click += async (_, _) => await ShowMusicPlaybackQualityAsync();
        musicListHost.Controls.Add(_musicDiscoveryPanel);
        musicListHost.Controls.Add(toolbar);
        musicListHost.Controls.Add(_musicHeading);
        _haotingTab.Controls.Add(musicListHost);
    }

    /// <summary>
    /// Width depends on text length: four or more characters give 96 (for example the
    /// four-character category button), shorter text such as "MV" gives 72.
    /// </summary>
    private static void ConfigureMusicDiscoveryButton(Button button, string text, int tabIndex)
    {
        button.Text = text;
        button.AccessibleName = text;
        button.Width = text.Length >= 4 ? 96 : 72;
        button.Height = 30;
        button.TabIndex = tabIndex;
        button.Margin = new Padding(0, 0, 8, 0);
    }

    /// <summary>
    /// Does nothing unless VBus is the selected source. Without a usable token it shows the login
    /// dialog instead of the profile page.
    /// </summary>
    private async Task ShowVBusAccountDialogAsync()
    {
        if (_selectedMusicSource != "vbus")
            return;
        if (_vbusAccountSession is null || string.IsNullOrWhiteSpace(_vbusAccountSession.Token))
        {
            await ShowVBusLoginDialogAsync(this);
            return;
        }

        SetPassiveStatus("正在加载声音巴士我的页面。");
        // The source is checked again after the await because the user can switch sources while
        // the profile loads.
        if (!await RefreshVBusMyProfileAsync() || _selectedMusicSource != "vbus")
            return;
        ShowVBusMyPageDialog();
    }

    /// <summary>
    /// Gives false once the app is closing, the form is disposed or the generation has moved on.
    /// With an expected session, the current session must match it on Username, Uid and Token by
    /// ordinal comparison. With a null expected session, there must be no current session.
    /// </summary>
    private bool IsVBusAccountContextCurrent(VBusAccountSession? expected, int generation)
    {
        if (_appClosing || IsDisposed || Disposing || generation != _vbusAccountGeneration)
            return false;
        var current = _vbusAccountSession;
        return expected is not null
            ? current is not null
                && string.Equals(expected.Username, current.Username, StringComparison.Ordinal)
                && string.Equals(expected.Uid, current.Uid, StringComparison.Ordinal)
                && string.Equals(expected.Token, current.Token, StringComparison.Ordinal)
            : current is null;
    }

    /// <summary>
    /// Creates the shared parent source lazily and gives each operation a linked child. One Cancel
    /// on the parent then stops every pending operation, while each caller owns and disposes only
    /// its child.
    /// </summary>
    private CancellationTokenSource CreateVBusAccountOperationCancellation()
    {
        _vbusAccountOperationsCts ??= new CancellationTokenSource();
        return CancellationTokenSource.CreateLinkedTokenSource(_vbusAccountOperationsCts.Token);
    }

    /// <summary>
    /// The generation is bumped first, so context checks fail even for work that never observes a
    /// token. The field is detached before cancelling, so the next operation builds a fresh parent.
    /// Exceptions thrown by cancellation callbacks are swallowed.
    /// </summary>
    private void InvalidateVBusAccountOperations()
    {
        _vbusAccountGeneration++;
        var source = _vbusAccountOperationsCts;
        _vbusAccountOperationsCts = null;
        try { source?.Cancel(); } catch { }
        source?.Dispose();
    }

    private async Task ShowVBusLoginDialogAsync(Form owner)
    {
        // Returns without showing anything if this form or the owner is already closing or
        // disposed.
        if (_appClosing || IsDisposed || Disposing || owner.IsDisposed || owner.Disposing)
            return;
        using var dialog = new CommandKeyForm
        {
            Text = "声音巴士登录",
            Width = 430,
            Height = 270,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        // Closing the dialog cancels this source, which also cancels any login request still in
        // flight through the linked source below.
        using var loginCts = CreateVBusAccountOperationCancellation();
        var loginToken = loginCts.Token;
        dialog.FormClosed += (_, _) => loginCts.Cancel();
        var notice = new Label
        {
            Left = 16,
            Top = 14,
            Width = 380,
            Height = 36,
            Text = "声音巴士账号与好追账号互相独立，密码不会保存。",
            AccessibleName = "说明：声音巴士账号与好追账号互相独立，密码不会保存。"
        };
        var usernameLabel = new Label { Left = 16, Top = 62, Width = 74, Text = "账号" };
        var username = new TextBox
        {
            Left = 96,
            Top = 58,
            Width = 294,
            AccessibleName = "声音巴士账号",
            MaxLength = 200
        };
        var passwordLabel = new Label { Left = 16, Top = 100, Width = 74, Text = "密码" };
        var password = new TextBox
        {
            Left = 96,
            Top = 96,
            Width = 294,
            PasswordChar = '*',
            AccessibleName = "声音巴士密码",
            MaxLength = 512
        };
        var login = new Button { Left = 96, Top = 140, Width = 86, Text = "登录" };
        var register = new Button { Left = 192, Top = 140, Width = 96, Text = "前往注册" };
        var cancel = new Button { Left = 298, Top = 140, Width = 92, Text = "取消", DialogResult = DialogResult.Cancel };
        // Both fields are trimmed before checking. An empty field or one over the VBusLimits
        // maxima gets an information box, and no request is sent.
        login.Click += async (_, _) =>
        {
            var u = username.Text.Trim();
            var p = password.Text.Trim();
            if (u.Length == 0 || p.Length == 0)
            {
                MessageBox.Show(dialog, "请填写声音巴士账号和密码。", "好追提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (u.Length > VBusLimits.MaximumCredentialLength || p.Length > VBusLimits.MaximumPasswordLength)
            {
                MessageBox.Show(dialog, "账号或密码过长。", "好追提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            login.Enabled = false;
            try
            {
                // Each attempt gets its own linked source with a timeout, so a dialog close, an
                // account invalidation or the timeout each cancels it.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(loginToken);
                cts.CancelAfter(VBusLimits.PlaybackControlTimeout);
                var session = await _vbusClient.LoginAsync(u, p, cts.Token);
                // The form or dialog may have closed while the request ran, so the result is
                // discarded then.
                if (IsDisposed || Disposing || dialog.IsDisposed || dialog.Disposing)
                    return;
                // The session is persisted before it becomes current. The dialog then closes as
                // OK, and the profile refresh starts without being awaited; it guards itself with
                // its request version.
                _vbusCredentialStore.Save(session);
                _vbusAccountSession = session;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                _ = RefreshVBusMyProfileAsync();
                RefreshMusicDiscoveryButtons();
            }
            catch (Exception exception)
            {
                if (IsDisposed || Disposing || dialog.IsDisposed || dialog.Disposing)
                    return;
                // A blank exception message falls back to a generic login-failed text.
                MessageBox.Show(dialog, string.IsNullOrWhiteSpace(exception.Message) ? "登录失败。" : exception.Message, "好追提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The button is re-enabled only while the dialog still exists and the button has a
                // handle.
                if (!dialog.IsDisposed && !dialog.Disposing && login.IsHandleCreated)
                    login.Enabled = true;
            }
        };
        register.Click += (_, _) =>
        {
            if (IsDisposed || Disposing || dialog.IsDisposed || dialog.Disposing)
                return;
            // Shell execution opens the registration address with the system's default handler;
            // the returned process object, if any, is disposed at once.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(VBusClient.RegisterUrl) { UseShellExecute = true });
        };
        cancel.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel;
        dialog.AcceptButton = login;
        dialog.CancelButton = cancel;
        dialog.Controls.Add(notice);
        dialog.Controls.Add(usernameLabel);
        dialog.Controls.Add(username);
        dialog.Controls.Add(passwordLabel);
        dialog.Controls.Add(password);
        dialog.Controls.Add(login);
        dialog.Controls.Add(register);
        dialog.Controls.Add(cancel);
        // Alt+Down and Alt+Up move focus forward and backward through tab stops, including nested
        // controls, and wrap at the ends.
        dialog.SetCommandKeyHandler(key =>
        {
            if (key == (Keys.Down | Keys.Alt))
            {
                dialog.SelectNextControl(dialog.ActiveControl, true, true, true, true);
                return true;
            }
            if (key == (Keys.Up | Keys.Alt))
            {
                dialog.SelectNextControl(dialog.ActiveControl, false, true, true, true);
                return true;
            }
            return false;
        });
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => username.Focus();
        try
        {
            // ShowDialog blocks until the dialog closes; the finally cancels a pending login even
            // if showing the dialog throws.
            dialog.ShowDialog(owner);
        }
        finally
        {
            loginCts.Cancel();
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Captures the session and claims a new request version. IsCurrent requires both the account
    /// context and this version to be unchanged, so a later refresh makes this one stale.
    /// </summary>
    private async Task<bool> RefreshVBusMyProfileAsync()
    {
        var session = _vbusAccountSession;
        var requestVersion = ++_vbusProfileRequestVersion;
        bool IsCurrent() => IsVBusAccountContextCurrent(session, _vbusAccountGeneration)
            && requestVersion == _vbusProfileRequestVersion;
        // Returns false when stale or when there is no token. It returns true with no request when
        // the Uid is blank, since there is nothing to fetch.
        if (!IsCurrent() || session is null || string.IsNullOrWhiteSpace(session.Token))
            return false;
        if (string.IsNullOrWhiteSpace(session.Uid))
            return true;
        try
        {
            // This 20-second timeout is not linked to the account source, so after logout only the
            // IsCurrent check keeps the late result from being used.
            using var request = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var profile = await _vbusClient.GetUserProfileAsync(session.Uid, session.Token, request.Token);
            // A stale request, or a profile whose non-blank Uid differs from the session's, is
            // dropped. A blank profile Uid is accepted.
            if (!IsCurrent()
                || (!string.IsNullOrWhiteSpace(profile.Uid) && !profile.Uid.Equals(session.Uid, StringComparison.Ordinal)))
                return false;
            _vbusMyProfile = profile;
            // The with-expression copies the session, changing only Nickname, and a blank profile
            // nickname keeps the old one. Record equality makes updated differ only when the
            // nickname really changed, and only then is it stored, shown and saved, with any save
            // error ignored.
            var updated = session with
            {
                Nickname = string.IsNullOrWhiteSpace(profile.Nickname) ? session.Nickname : profile.Nickname
            };
            if (updated != session)
            {
                _vbusAccountSession = updated;
                RefreshMusicDiscoveryButtons();
                try { _vbusCredentialStore.Save(updated); } catch { }
            }
            return true;
        }
        catch
        {
            // A failed request still counts as success while the context is current, so the caller
            // opens the page with whatever _vbusMyProfile already held.
            return IsCurrent();
        }
    }

    /// <summary>
    /// Takes the session and profile as they are now. The profile Uid falls back to the session
    /// Uid, and the personal-content buttons stay disabled without one.
    /// </summary>
    private void ShowVBusMyPageDialog()
    {
        var session = _vbusAccountSession;
        if (_appClosing || IsDisposed || Disposing || session is null || string.IsNullOrWhiteSpace(session.Token))
            return;
        var profile = _vbusMyProfile;
        var profileUid = string.IsNullOrWhiteSpace(profile?.Uid) ? session.Uid : profile.Uid;
        var canOpenPersonalContent = !string.IsNullOrWhiteSpace(profileUid);
        using var dialog = new CommandKeyForm
        {
            Text = "声音巴士我的页面",
            Width = 470,
            Height = 610,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var profileText = new TextBox
        {
            Left = 16,
            Top = 16,
            Width = 420,
            Height = 150,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Text = BuildVBusMyProfileText(session, profile),
            AccessibleName = "声音巴士个人资料"
        };
        var programs = new Button { Left = 16, Top = 178, Width = 420, Height = 34, Text = "我的节目", Enabled = canOpenPersonalContent };
        var albums = new Button { Left = 16, Top = 220, Width = 420, Height = 34, Text = "我的专辑", Enabled = canOpenPersonalContent };
        var likedPrograms = new Button { Left = 16, Top = 262, Width = 420, Height = 34, Text = "我点赞的节目", Enabled = canOpenPersonalContent };
        var favoritePrograms = new Button { Left = 16, Top = 304, Width = 420, Height = 34, Text = "我收藏的节目", Enabled = canOpenPersonalContent };
        var publish = new Button { Left = 16, Top = 346, Width = 420, Height = 34, Text = "发布节目", Enabled = canOpenPersonalContent };
        var createAlbum = new Button { Left = 16, Top = 388, Width = 420, Height = 34, Text = "新建专辑", Enabled = canOpenPersonalContent };
        var hint = new Label
        {
            Left = 16,
            Top = 434,
            Width = 420,
            Height = 42,
            Text = canOpenPersonalContent ? "在我的节目或专辑列表按 Application 键可编辑、删除；发布和新建会提交线上数据。" : "登录接口没有返回 UID，暂时不能读取个人内容。",
            AccessibleName = canOpenPersonalContent ? "说明：在我的节目或专辑列表按 Application 键可编辑、删除；发布和新建会提交线上数据。" : "说明：登录接口没有返回 UID，暂时不能读取个人内容。"
        };
        var logout = new Button { Left = 16, Top = 488, Width = 110, Text = "退出账号" };
        var close = new Button { Left = 136, Top = 488, Width = 90, Text = "关闭", DialogResult = DialogResult.Cancel };
        // Each personal section passes false for preserveCurrentInBackStack, whose default is
        // true.
        programs.Click += async (_, _) => await OpenVBusMySectionAsync(VBusClient.UserSectionPrograms, false);
        albums.Click += async (_, _) => await OpenVBusMySectionAsync(VBusClient.UserSectionAlbums, false);
        likedPrograms.Click += async (_, _) => await OpenVBusMySectionAsync(VBusClient.UserSectionLiked, false);
        favoritePrograms.Click += async (_, _) => await OpenVBusMySectionAsync(VBusClient.UserSectionCollected, false);
        // The session is read again at click time, since it may have changed while the dialog was
        // open. A missing token closes the dialog; a missing Uid keeps it open with a warning.
        // Otherwise the dialog closes before the editor opens, with null for a new program.
        publish.Click += async (_, _) =>
        {
            var latestSession = _vbusAccountSession;
            if (latestSession is null || string.IsNullOrWhiteSpace(latestSession.Token))
            {
                dialog.Close();
                Announce("请重新登录声音巴士账号后再发布节目。");
                return;
            }
            if (string.IsNullOrWhiteSpace(latestSession.Uid))
            {
                MessageBox.Show(dialog, "登录返回值中没有用户 ID，无法发布节目。", "好追提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            dialog.Close();
            await ShowVBusProgramEditorDialogAsync(null);
        };
        // Same checks as publishing, but it opens the album editor with null for a new album.
        createAlbum.Click += async (_, _) =>
        {
            var latestSession = _vbusAccountSession;
            if (latestSession is null || string.IsNullOrWhiteSpace(latestSession.Token))
            {
                dialog.Close();
                Announce("请重新登录声音巴士账号后再创建专辑。");
                return;
            }
            if (string.IsNullOrWhiteSpace(latestSession.Uid))
            {
                MessageBox.Show(dialog, "登录返回值中没有用户 ID，无法创建专辑。", "好追提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            dialog.Close();
            await ShowVBusAlbumEditorDialogAsync(null);
        };
        // Invalidation runs first, so pending account operations drop their results before the
        // session, profile and stored credentials are cleared.
        logout.Click += (_, _) =>
        {
            InvalidateVBusAccountOperations();
            _vbusAccountSession = null;
            _vbusMyProfile = null;
            _vbusCredentialStore.Clear();
            dialog.Close();
            RefreshMusicDiscoveryButtons();
            // Only while VBus is selected: the album and selection are reset, the search type is
            // normalized for this source, and a new page request loads the hot list without being
            // awaited, using the generation that RequestPage returns.
            if (_selectedMusicSource == MusicClient.SourceVbus)
            {
                _currentMusicAlbum = null;
                _selectedMusicIndex = 0;
                _selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, _selectedMusicSearchType);
                RefreshMusicTypeCombo();
                int generation = RequestPage(true);
                _ = LoadHotMusicSongsAsync(generation, false);
            }
        };
        close.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel;
        dialog.CancelButton = close;
        dialog.Controls.Add(profileText);
        dialog.Controls.Add(programs);
        dialog.Controls.Add(albums);
        dialog.Controls.Add(likedPrograms);
        dialog.Controls.Add(favoritePrograms);
        dialog.Controls.Add(publish);
        dialog.Controls.Add(createAlbum);
        dialog.Controls.Add(hint);
        dialog.Controls.Add(logout);
        dialog.Controls.Add(close);
        dialog.SetCommandKeyHandler(key =>
        {
            if (key == (Keys.Down | Keys.Alt))
            {
                dialog.SelectNextControl(dialog.ActiveControl, true, true, true, true);
                return true;
            }
            if (key == (Keys.Up | Keys.Alt))
            {
                dialog.SelectNextControl(dialog.ActiveControl, false, true, true, true);
                return true;
            }
            return false;
        });
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => programs.Focus();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The nickname and Uid prefer the profile's values and fall back to the session's. With a
    /// profile, both counts are always listed, even at zero. Without a profile but with a Uid, a
    /// note says the refresh failed. With neither, the text is the nickname line alone.
    /// </summary>
    private static string BuildVBusMyProfileText(VBusAccountSession session, VBusUserProfile? profile)
    {
        var lines = new List<string> { "昵称：" + (string.IsNullOrWhiteSpace(profile?.Nickname) ? VBusClient.AccountDisplayName(session) : profile.Nickname) };
        var uid = string.IsNullOrWhiteSpace(profile?.Uid) ? session.Uid : profile.Uid;
        if (!string.IsNullOrWhiteSpace(uid)) lines.Add("UID：" + uid);
        if (profile is not null)
        {
            if (!string.IsNullOrWhiteSpace(profile.GroupName)) lines.Add("用户组：" + profile.GroupName);
            lines.Add("节目数量：" + profile.ProgramCount);
            lines.Add("专辑数量：" + profile.AlbumCount);
            if (!string.IsNullOrWhiteSpace(profile.CreatedAt)) lines.Add("注册时间：" + profile.CreatedAt);
        }
        else if (!string.IsNullOrWhiteSpace(uid))
        {
            lines.Add("个人资料暂时无法刷新，仍可尝试打开下面的内容。");
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Needs a token and a Uid. It switches to the haoting tab, forces the VBus source and the song
    /// type, saves settings and refreshes the controls, then opens page 1 of the section. Any
    /// exception is announced with its message.
    /// </summary>
    private async Task OpenVBusMySectionAsync(string sectionType, bool preserveCurrentInBackStack = true)
    {
        var session = _vbusAccountSession;
        if (session is null || string.IsNullOrWhiteSpace(session.Token) || string.IsNullOrWhiteSpace(session.Uid))
        {
            Announce("请重新登录声音巴士账号后再打开个人内容。");
            return;
        }
        try
        {
            var entry = VBusClient.UserSectionEntry(sectionType, session);
            SelectMainPage(_haotingTab);
            _selectedMusicSource = "vbus";
            _selectedMusicSearchType = "song";
            SaveMusicSettings(false);
            RefreshMusicControls();
            await OpenMusicAlbumPageAsync(entry, 1, preserveCurrentInBackStack);
        }
        catch (Exception exception)
        {
            Announce("打开声音巴士个人内容失败：" + exception.Message);
        }
    }

    private async Task<List<MusicSong>> LoadAllVBusMyAlbumsAsync(
        VBusAccountSession session, CancellationToken cancellationToken)
    {
        // The generation is captured once at the start, so a logout or a new login during the loop
        // aborts it.
        int accountGeneration = _vbusAccountGeneration;
        var albums = new List<MusicSong>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Requests at most 25 pages. Cancellation and account context are checked before and after
        // each request, and a stale context throws OperationCanceledException.
        for (var page = 1; page <= 25; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsVBusAccountContextCurrent(session, accountGeneration))
                throw new OperationCanceledException();
            var result = await _vbusClient.GetUserSectionAsync(
                "albums", session.Uid, session.Token, page, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsVBusAccountContextCurrent(session, accountGeneration))
                throw new OperationCanceledException();
            // Albums with a blank Id are skipped; repeated Ids are kept only the first time,
            // compared ordinally.
            foreach (var album in result)
                if (!string.IsNullOrWhiteSpace(album.Id) && seen.Add(album.Id))
                    albums.Add(album);
            // A page with fewer than 20 items is treated as the last one. Pages of 20, 20 and 7
            // take three requests and yield up to 47 albums.
            if (result.Count < 20)
                break;
        }
        return albums;
    }
}
