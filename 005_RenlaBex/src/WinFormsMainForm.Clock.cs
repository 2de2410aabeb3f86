using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// 好追时钟's chime settings: automatic scheme and hours, 12-hour speech, announce now, preview,
    /// the clips' download and the shortcut. The handlers live in ClockSettingsScope, which checks
    /// the dialog, the account and the login before each change.
    /// </summary>
    private void ShowHaozhuiClockChimeSettings()
    {
        using var dialog = new CommandKeyForm
        {
            Text = "好追时钟", Width = 560, Height = 520, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var hours = Enumerable.Range(0, 24).Select(hour => hour + "点").ToArray();
        var scope = new ClockSettingsScope
        {
            form = this, dialog = dialog, settingsOwner = ClockAccount, settingsGeneration = Volatile.Read(ref _accountLoginGeneration),
            scheme = new PresentationComboBox { Left = 145, Top = 14, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "自动报时方案", TabIndex = 0 },
            start = new PresentationComboBox { Left = 145, Top = 54, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "报时开始时间", TabIndex = 1 },
            end = new PresentationComboBox { Left = 375, Top = 54, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "报时结束时间", TabIndex = 2 },
            shortcut = new Label { Left = 16, Top = 94, Width = 500, Height = 28 },
            twelveHour = new CheckBox { Left = 16, Top = 124, AutoSize = true, Text = "12小时制报时", AccessibleName = "12小时制报时", Checked = _settings.ClockTwelveHour, TabIndex = 3 },
            status = new TextBox { Left = 16, Top = 164, Width = 510, Height = 120, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "好追时钟状态", TabIndex = 4 },
            save = new Button { Left = 16, Top = 296, Width = 110, Height = 34, Text = "保存设置", TabIndex = 5 },
            announceNow = new Button { Left = 136, Top = 296, Width = 110, Height = 34, Text = "立即报时", TabIndex = 6 },
            preview = new Button { Left = 256, Top = 296, Width = 110, Height = 34, Text = "试听方案", TabIndex = 7 },
            download = new Button { Left = 376, Top = 296, Width = 150, Height = 34, Text = "下载并校验素材", TabIndex = 8 }
        };
        scope.scheme.Items.AddRange(["关闭", "方案一，只播整点小时", "方案二，完整报时"]);
        // Stored values are clamped so out-of-range settings still select a valid item.
        scope.scheme.SelectedIndex = Math.Clamp(_settings.ClockAutomaticScheme, 0, 2);
        scope.start.Items.AddRange(hours);
        scope.start.SelectedIndex = Math.Clamp(_settings.ClockStartHour, 0, 23);
        scope.end.Items.AddRange(hours);
        scope.end.SelectedIndex = Math.Clamp(_settings.ClockEndHour, 0, 23);
        var schemeLabel = new Label { Left = 16, Top = 18, Width = 120, Text = "自动报时方案" };
        var startLabel = new Label { Left = 16, Top = 58, Width = 120, Text = "报时开始时间" };
        var endLabel = new Label { Left = 250, Top = 58, Width = 120, Text = "报时结束时间" };
        var shortcutButton = new Button { Left = 16, Top = 342, Width = 150, Height = 34, Text = "设置快捷键", TabIndex = 9 };
        var close = new Button { Left = 176, Top = 342, Width = 100, Height = 34, Text = "关闭", DialogResult = DialogResult.Cancel, TabIndex = 10 };
        dialog.FormClosed += scope.OnClosed;
        scope.save.Click += scope.OnSaveClick;
        scope.announceNow.Click += scope.OnAnnounceNowClick;
        scope.preview.Click += scope.OnPreviewClick;
        scope.download.Click += scope.OnDownloadClick;
        shortcutButton.Click += scope.OnShortcutClick;
        scope.scheme.SelectedIndexChanged += scope.OnSchemeChanged;
        scope.start.SelectedIndexChanged += scope.OnStartChanged;
        scope.end.SelectedIndexChanged += scope.OnEndChanged;
        dialog.Shown += scope.OnShown;
        dialog.Controls.AddRange([schemeLabel, scope.scheme, startLabel, scope.start, endLabel, scope.end, scope.shortcut, scope.twelveHour,
            scope.status, scope.save, scope.announceNow, scope.preview, scope.download, shortcutButton, close]);
        dialog.CancelButton = close;
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Posts to the business API as the signed-in account (the clock's sync and sounds); without a
    /// session the sync cannot run.
    /// </summary>
    private async Task<JsonObject> Post(string path, JsonObject body) =>
        await ExecuteAuthenticatedRequestAsync((session, cancellation) => _apiClient.PostObjectAsync(session, path, body, cancellation))
        ?? throw new IOException("请先登录后再同步。");

    /// <summary>
    /// A custom timer sound travels under its SHA-256 (lowercase hex): uploaded once from the device
    /// that chose it, downloaded by a device that lacks it as timer-sound-{hash}.wav, the name the
    /// clock sync gives it.
    /// </summary>
    private static class ClockSoundTransfer
    {
        internal static Task Upload(Func<string, JsonObject, Task<JsonObject>> post, string hash, byte[] bytes) =>
            post("/api/clock/sound/upload", new JsonObject { ["hash"] = hash, ["data"] = Convert.ToBase64String(bytes) });

        internal static async Task Download(Func<string, JsonObject, Task<JsonObject>> post, string hash)
        {
            var path = ClockTimerAudio.Custom("timer-sound-" + hash + ".wav");
            if (File.Exists(path)) return;
            var reply = await post("/api/clock/sound/download", new JsonObject { ["hash"] = hash });
            var bytes = Convert.FromBase64String(reply["data"]!.GetValue<string>());
            // Only the sound that was asked for, and a whole PCM WAV, is kept.
            if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != hash) throw new IOException("音效校验失败。");
            using (var stream = new MemoryStream(bytes)) ClockTimerAudio.WaveDuration(stream);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".part";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
    }
}
