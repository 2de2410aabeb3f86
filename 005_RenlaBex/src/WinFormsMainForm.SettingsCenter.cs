/*
 * Builds and runs the modal settings dialog, reading its initial values from _settings and writing
 * changes through SaveAndApplySettingsAsync. The quiet-mode and upgrade-prompt toggles save as
 * soon as they change. Theme, download directory and folder organization are saved together by the
 * Save button or Esc, and the dialog closes only when that save succeeds. Every handler first
 * checks settingsCurrent, which compares the account generation and username captured when the
 * dialog opened. This stops a save from reaching another account or a closed window.
 */
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>设置对话框；切换账户或关闭后不再保存，按 Esc 保存设置。</summary>
    private void ShowSettingsDialog(Control? owner)
    {
        // Set only by the FormClosed handler, so handlers still running after an await can tell
        // the dialog is gone.
        bool settingsClosed = false;
        // 设置保存必须落到发起时的会话和账户。
        int settingsAccount = Volatile.Read(ref _accountLoginGeneration);
        // No session becomes an empty name, which settingsCurrent compares case-insensitively.
        string settingsUser = _userSession?.Username ?? "";
        bool savingSettings = false;
        bool resettingAdvertising = false;
        bool resettingQuiet = false;
        // Starts from the stored flag and becomes true only when the user picks a directory or
        // restores the default. It is written on save.
        bool downloadConfirmed = _settings.DownloadRootDirConfirmed;
        using var dialog = CreateDialog(owner, "设置中心", 5, 3, out var content);
        // Returns false once the dialog or form is closing or disposed, the app is closing, or the
        // login generation or username differs from the snapshot.
        bool settingsCurrent() => !settingsClosed && !_appClosing && !IsDisposed && !Disposing
            && !dialog.IsDisposed && !dialog.Disposing && settingsAccount == Volatile.Read(ref _accountLoginGeneration)
            && string.Equals(settingsUser, _userSession?.Username ?? "", StringComparison.OrdinalIgnoreCase);
        dialog.FormClosed += (_, _) => settingsClosed = true;
        var voiceSettings = Sized(CreateButton(content, "声音设置", 1), _layout.Small(124));
        var dark = CreateCheckBox(content, "深色朗读界面", 1); dark.Checked = _settings.DarkMode;
        var quiet = CreateCheckBox(content, "清净模式", 2); quiet.Checked = _settings.QuietMode;
        // Captured once when the dialog opens. An empty value means no owner is eligible, so every
        // toggle is reverted with a notice.
        string advertisingOwner = AnnouncementPreferenceOwner() ?? "";
        var advertising = CreateCheckBox(content, "关闭升级提示", 3);
        advertising.Checked = AnnouncementPreferences.Suppressed(_settings, _userSession);
        var organization = CreatePresentationComboBox(content);
        // Only the stored value "artist" selects index 1. Any other value, including empty, shows
        // index 0, and saving then writes "source".
        organization.Items.AddRange(new object[] { "按站点优先级", "按歌手" }); organization.SelectedIndex = _settings.MusicDownloadOrganization == "artist" ? 1 : 0;
        var organizationNote = CreateLabel(content, "", SmallFont);
        var downloadBox = CreateTextBoxRow(content, "歌曲和MV的下载目录", "book-choose", "选择", 2, 64); var downloadChoose = downloadBox.Button; var downloadPath = downloadBox.TextBox;
        downloadPath.Text = ResolveDownloadRootDir(_settings) ?? "";
        var downloadDefault = Sized(CreateButton(content, "默认路径", 3), _layout.Small(96));
        var shortcuts = Sized(CreateButton(content, It.BtnShortcuts, 4), _layout.Small(92));
        var sourcePriority = Sized(CreateButton(content, CoreText.Get(CoreText.SourcePriorityButton), 5), _layout.Small(124));
        var subtitleDownload = Sized(CreateButton(content, "下载字幕", 6), _layout.Small(92));
        var save = Sized(CreateButton(content, "保存", 7), _layout.Small(72));
        CommandCenter(content, voiceSettings, dark, quiet, advertising, organization, organizationNote, downloadBox.Label, downloadBox.RowPanel, downloadDefault, shortcuts, sourcePriority, subtitleDownload, save);
        // 保存期间禁用设置控件，结束后恢复原有启用状态。
        async Task<bool> PersistAsync(AppSettings next, string failure)
        {
            savingSettings = true;
            AppSettings previous = _settings;
            var controlStates = new Dictionary<Control, bool>();
            // Records each control's Enabled state before disabling it, so the restore leaves
            // already-disabled controls disabled.
            foreach (Control control in content.Controls) { controlStates[control] = control.Enabled; control.Enabled = false; }
            try
            {
                await SaveAndApplySettingsAsync(next, success: false, failureMessage: failure, owner: dialog);
            }
            finally
            {
                savingSettings = false;
                // Disposed controls are skipped because the dialog may have closed during the
                // await.
                foreach (var pair in controlStates) if (!pair.Key.IsDisposed) pair.Key.Enabled = pair.Value;
            }
            // Success means _settings now holds a different instance. If the save failed and left
            // the old reference in place, this returns false.
            return !ReferenceEquals(_settings, previous);
        }

        advertising.CheckedChanged += async (_, _) =>
        {
            // The resetting flag stops the programmatic revert below from re-entering this
            // handler.
            if (resettingAdvertising || savingSettings || !settingsCurrent()) return;
            // The VIP owner must still be the same one captured when the dialog opened.
            if (advertisingOwner.Length == 0 || advertisingOwner != AnnouncementPreferenceOwner())
            {
                resettingAdvertising = true;
                advertising.Checked = AnnouncementPreferences.Suppressed(_settings, _userSession);
                resettingAdvertising = false;
                Announce("此开关仅限有效VIP使用，请核对当前账号。");
                return;
            }
            AppSettings next = AnnouncementPreferences.SetSuppressed(_settings, advertisingOwner, advertising.Checked);
            // On failure the checkbox goes back to the stored value, but only if the dialog is
            // still current.
            if (!await PersistAsync(next, "") && settingsCurrent())
            {
                resettingAdvertising = true;
                advertising.Checked = AnnouncementPreferences.Suppressed(_settings, _userSession);
                resettingAdvertising = false;
            }
        };
        quiet.CheckedChanged += async (_, _) =>
        {
            if (resettingQuiet || savingSettings || !settingsCurrent()) return;
            bool requested = quiet.Checked;
            // The requested value is read before the await so the result matches what was asked,
            // even if the box changes meanwhile.
            if (await PersistAsync(_settings with { QuietMode = requested }, "清净模式保存失败，请重试。"))
            {
                AppSoundPolicy.Apply(requested);
                if (requested)
                {
                    // 清净时关闭临时声音。
                    foreach (var path in _temporarySoundPaths.Keys.ToArray()) CloseSoundAlias(path);
                }
            }
            else if (settingsCurrent())
            {
                resettingQuiet = true; quiet.Checked = _settings.QuietMode; resettingQuiet = false;
            }
        };
        void RefreshOrganizationNote()
        {
            organizationNote.Text = "歌曲和MV按" + (organization.SelectedIndex == 1 ? "歌手保存，缺少歌手时放到“未知歌手”文件夹。" : "站点保存。") + "整张专辑会多一层专辑文件夹，其他内容仍按站点保存。只影响新下载，旧文件和排队任务不变。";
        }
        RefreshOrganizationNote();
        organization.SelectedIndexChanged += (_, _) => RefreshOrganizationNote();
        sourcePriority.Click += (_, _) => ShowSourceOrderCategories(dialog);
        voiceSettings.Click += async (_, _) => await ShowVoiceSettingsAsync(dialog);
        subtitleDownload.Click += (_, _) =>
        {
            using var subtitles = new SubtitleDownloadForm();
            subtitles.ShowDialog(dialog);
            // Only a completed download clears the failure flag and restarts subtitle reading.
            if (subtitles.Completed) { _subtitleFailed = false; StartSubtitleReading(); }
        };
        downloadChoose.Click += (_, _) =>
        {
            if (savingSettings || !settingsCurrent()) return;
            // The predicate is passed on so the directory dialog can test whether this dialog is
            // still current.
            string selected = ShowDownloadDirectoryDialog(dialog, downloadPath.Text, settingsCurrent);
            if (settingsCurrent() && !string.IsNullOrWhiteSpace(selected))
            {
                // A blank selection is ignored, and a chosen path is trimmed before display.
                downloadPath.Text = selected.Trim();
                downloadConfirmed = true;
                Announce("下载目录已选择：" + downloadPath.Text);
            }
        };
        downloadDefault.Click += (_, _) =>
        {
            if (savingSettings || !settingsCurrent()) return;
            downloadPath.Text = DefaultDownloadRootDir();
            downloadConfirmed = true;
            Announce("下载目录已恢复默认。");
        };
        shortcuts.Click += (_, _) => ShowShortcutSettingsDialog(dialog);
        // Shared by the Save button and the Esc callback. The guard blocks a second save while one
        // is running.
        async void SaveAsync()
        {
            if (savingSettings || !settingsCurrent()) return;
            // The typed text is resolved through a modified copy of the settings, so _settings
            // itself is unchanged until the save.
            string? root = ResolveDownloadRootDir(_settings with { DownloadRootDir = downloadPath.Text });
            AppSettings next = _settings with { DarkMode = dark.Checked, DownloadRootDir = root, DownloadRootDirConfirmed = downloadConfirmed, MusicDownloadOrganization = organization.SelectedIndex == 1 ? "artist" : "source" };
            // The theme is reapplied only after a successful save, and a failed save keeps the
            // dialog open.
            if (await PersistAsync(next, "")) { ApplyTheme(); Announce("设置已保存。"); dialog.Close(); }
        }
        save.Click += (_, _) => SaveAsync();
        // Esc saves instead of discarding. The callback returns true only for Escape and false for
        // every other key.
        dialog.Cancelled = keys =>
        {
            if (keys == Keys.Escape)
            {
                SaveAsync();
                return true;
            }
            return false;
        };
        dialog.ShowDialog(owner);
    }
}
