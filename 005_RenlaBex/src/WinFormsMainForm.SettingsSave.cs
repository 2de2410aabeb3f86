using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// The settings dialog's save scope: the dialog, whether a save runs, and whether the dialog is
    /// still current (open, same login). Its state machine SaveAndApplySettingsStateMachine (.DialogStates) holds the save.
    /// </summary>
    private sealed partial class SettingsSaveScope
    {
        public WinFormsMainForm form = null!;
        public Form dialog = null!;
        public bool savingSettings;
        public Func<bool> current = () => false;

        internal bool IsCurrent() => current();

        [StructLayout(LayoutKind.Auto)]
        internal partial struct SaveAndApplySettingsStateMachine
        {
            public int machineState;
            public AsyncTaskMethodBuilder<bool> builder;
            public SettingsSaveScope saveScope;
            public AppSettings next;
            public string failure;
            private AppSettings? previousSettings;
            private Dictionary<Control, bool>? enabledBeforeSave;
            private TaskAwaiter saveAwaiter;
        }
    }

    /// <summary>
    /// Publishes next as the settings and writes it, with the dialog's controls locked meanwhile.
    /// True when it was written while the dialog stayed current and nothing replaced it; on a
    /// failed write the previous settings come back and failure is announced.
    /// </summary>
    [AsyncStateMachine(typeof(SettingsSaveScope.SaveAndApplySettingsStateMachine))]
    private Task<bool> SaveAndApplySettingsAsync(SettingsSaveScope scope, AppSettings next, string failure)
    {
        SettingsSaveScope.SaveAndApplySettingsStateMachine stateMachine = default;
        stateMachine.builder = AsyncTaskMethodBuilder<bool>.Create();
        stateMachine.saveScope = scope;
        stateMachine.next = next;
        stateMachine.failure = failure;
        stateMachine.machineState = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>Applies the quiet-mode setting: app sounds stop, and temporary sounds close.</summary>
    private void UpdateQuietModeUi()
    {
        AppSoundPolicy.Apply(_settings.QuietMode);
        if (_settings.QuietMode)
        {
            CloseAllTemporarySounds();
        }
    }

    /// <summary>
    /// Reads the announcements published since the start once and delivers the first one that
    /// can be shown; with requireUnseen, those already shown are not asked for. showToast tells the
    /// user when there is none or the read failed. Nothing happens while announcements are
    /// suppressed.
    /// </summary>
    private async Task RefreshAnnouncementsAsync(bool showToast, bool requireUnseen)
    {
        if (_appClosing || IsDisposed || AnnouncementPreferences.Suppressed(_settings, _userSession))
        {
            return;
        }
        IReadOnlyList<AnnouncementItem> announcements;
        try
        {
            announcements = await _apiClient.WaitAnnouncementsAsync(
                _announcementClientStartedAt,
                requireUnseen ? SnapshotShownAnnouncementIds() : Array.Empty<long>(),
                wait: false);
        }
        catch (Exception ex)
        {
            LogDiagnostic("announcement_refresh_failed", SanitizeLogText(ex.Message));
            if (showToast)
            {
                ShowTransientInformation("公告读取失败，请稍后重试。");
            }
            return;
        }
        foreach (var announcement in announcements)
        {
            if (BeginAnnouncementDelivery(announcement.Id))
            {
                ShowAnnouncementAndMark(announcement);
                return;
            }
        }
        if (showToast)
        {
            ShowTransientInformation("暂时没有新公告。");
        }
    }

    /// <summary>
    /// Opens the subtitle components dialog, which checks the installed models and downloads what
    /// is missing. True once they are ready; subtitle reading then starts again.
    /// </summary>
    private Task<bool> EnsureDialogueSubtitleModelAsync(bool announceExisting)
    {
        using var subtitles = new SubtitleDownloadForm();
        ApplyTheme(subtitles);
        subtitles.ShowDialog(Form.ActiveForm ?? this);
        if (!subtitles.Completed)
        {
            return Task.FromResult(false);
        }
        _subtitleFailed = false;
        if (announceExisting)
        {
            Announce("字幕所需模型已就绪。");
        }
        StartSubtitleReading();
        return Task.FromResult(true);
    }
}
