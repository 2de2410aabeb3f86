/*
 * A modal dialog for the speech settings kept in SpeechConfig.json under the given directory. It
 * reads the default engine and the voice switch on a worker thread once the dialog is shown. The
 * user can then pick and save an engine, toggle voice, or run an external program that sets
 * per-engine parameters. The flags busy, editing and loaded gate every action, and UpdateControls
 * rebuilds the enabled states and button texts from them after each change. Every await is
 * followed by a CurrentPage check, so results that arrive after the dialog has closed or been
 * disposed are dropped.
 */
namespace RenlaBex;

using System.Diagnostics;
using System.Text.Json.Nodes;

internal sealed class SpeechSettingsForm : ThemedForm
{
    /// <summary>
    /// Parallel to EngineNames by index: the combo box index selects an entry here, and the entry
    /// at that index is what gets saved.
    /// </summary>
    internal static readonly string[] EngineIds = [
        "", "NVDA", "争渡ZDSR", "保益Boy", "之多云ZDCloud", "Tolk", "讯飞AisoundTTS", "VVTTS", "微软MicrosoftTTS"];
    private static readonly string[] EngineNames = [
        "自动（优先内置语音）", "NVDA", "争渡读屏", "保益读屏", "之多云", "Tolk 读屏接口", "讯飞 AiSound", "VVTTS", "微软系统语音"];
    private readonly string directory;
    private readonly ComboBox engines = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
        AccessibleName = "语音引擎"
    };
    private readonly Button parameters = new() { Text = "发音人和参数", AutoSize = true };
    private readonly Button save = new() { Text = "保存", AutoSize = true };
    private readonly Button done = new() { Text = "关闭", AutoSize = true, DialogResult = DialogResult.Cancel };
    private readonly Button voiceEnabled = new() { Text = "关闭语音", AutoSize = true };
    /// <summary>
    /// editing is true while the external parameter program runs; busy is true during a background
    /// read or write.
    /// </summary>
    private bool editing;
    private bool busy;
    /// <summary>
    /// loaded becomes true only after a successful read and is never reset, so loading happens at
    /// most once.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// loadFailed only chooses the save button's retry label.
    /// </summary>
    private bool loadFailed;
    private bool closed;
    private bool speechEnabled;
    /// <summary>
    /// Held so that the closing and dispose handlers can kill a parameter program that is still
    /// running.
    /// </summary>
    private Process? parameterProcess;

    private bool CurrentPage => !closed && !IsDisposed && !Disposing;

    internal SpeechSettingsForm(string directory)
    {
        this.directory = directory;
        Text = "语音设置";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(520, 180);
        MinimumSize = new(480, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new(12)
        };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = "语音引擎", AutoSize = true }, 0, 0);
        engines.Items.AddRange(EngineNames);
        layout.Controls.Add(engines, 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        buttons.Controls.AddRange([parameters, voiceEnabled, save, done]);
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);
        engines.SelectedIndex = 0;
        engines.SelectedIndexChanged += (_, _) => UpdateParameters();
        // Until settings are loaded, the save button acts as the load and retry button.
        save.Click += async (_, _) =>
        {
            if (!loaded)
            {
                await LoadSettingsAsync();
                return;
            }
            if (engines.SelectedIndex < 0) return;
            var engine = EngineIds[engines.SelectedIndex];
            await SaveChangeAsync(
                () => SaveSelection(directory, engine),
                () => BusinessNotice.QuietStatus(this, "语音引擎已保存。"),
                "语音设置保存失败，请重试。");
        };
        voiceEnabled.Click += async (_, _) =>
        {
            // The new value is computed before the await, but speechEnabled changes only in the
            // apply step, which runs after the write succeeds.
            var enabled = !speechEnabled;
            await SaveChangeAsync(
                () => SpeechRuntimePreparation.SetVoiceEnabled(directory, enabled),
                () => speechEnabled = enabled,
                "语音开关保存失败，请重试。");
        };
        parameters.Click += async (_, _) => await EditParametersAsync();
        // FormClosing, FormClosed and Disposed all stop the child process. Repeated calls do no
        // harm, because StopParameterProcess checks HasExited and ignores errors.
        FormClosing += (_, _) => StopParameterProcess();
        FormClosed += (_, _) =>
        {
            closed = true;
            StopParameterProcess();
        };
        Disposed += (_, _) =>
        {
            closed = true;
            StopParameterProcess();
        };
        // Loading waits for Shown so that any error box has a visible owner.
        Shown += async (_, _) => await LoadSettingsAsync();
        UpdateControls();
        AcceptButton = save;
        CancelButton = done;
        DesktopTheme.Apply(this);
        ActiveControl = engines;
    }

    internal async Task LoadSettingsAsync()
    {
        if (!CurrentPage || busy || editing || loaded) return;
        busy = true;
        UpdateControls();
        try
        {
            var values = await Task.Run(() =>
            {
                var config = SpeechRuntimePreparation.ReadConfig(Path.Combine(directory, "SpeechConfig.json"));
                return (
                    config["DefaultEngine"]?.GetValue<string>() ?? "",
                    SpeechRuntimePreparation.VoiceEnabled(directory));
            });
            if (!CurrentPage) return;
            var engine = values.Item1;
            speechEnabled = values.Item2;
            loaded = true;
            loadFailed = false;
            // A stored id that is not in EngineIds gives IndexOf -1, which Math.Max turns into 0,
            // the first entry.
            engines.SelectedIndex = Math.Max(0, Array.IndexOf(EngineIds, engine));
        }
        catch
        {
            // loaded stays false, so the save button reads as a retry and the engine list stays
            // disabled.
            if (CurrentPage)
            {
                loadFailed = true;
                MessageBox.Show(this, "语音设置读取失败，请点击“重试读取”。", "语音设置");
            }
        }
        finally
        {
            busy = false;
            if (CurrentPage) UpdateControls();
        }
    }

    /// <summary>
    /// Runs write on the thread pool, then runs apply on the UI thread only if the dialog is still
    /// current. It needs loaded and refuses to run while another operation is in progress.
    /// </summary>
    private async Task SaveChangeAsync(Action write, Action apply, string failure)
    {
        if (!CurrentPage || !loaded || busy || editing) return;
        busy = true;
        UpdateControls();
        try
        {
            await Task.Run(write);
            if (CurrentPage) apply();
        }
        catch
        {
            if (CurrentPage) MessageBox.Show(this, failure, "语音设置");
        }
        finally
        {
            busy = false;
            if (CurrentPage) UpdateControls();
        }
    }

    private void UpdateControls()
    {
        var ready = !busy && !editing;
        // The engine list and voice toggle need loaded settings, but save needs only ready, so it
        // can still trigger a load.
        engines.Enabled = voiceEnabled.Enabled = loaded && ready;
        voiceEnabled.Text = loaded ? speechEnabled ? "关闭语音" : "开启语音" : "语音开关";
        save.Enabled = ready;
        done.Enabled = !editing;
        // Before loading, the label shows in turn: reading while busy, retry after a failure, and
        // otherwise load.
        save.Text = loaded ? "保存" : busy ? "正在读取…" : loadFailed ? "重试读取" : "读取设置";
        UpdateParameters();
    }

    private void StopParameterProcess()
    {
        var process = parameterProcess;
        if (process is null) return;
        // Errors are ignored, for example when the process exits between the HasExited check and
        // Kill.
        try { if (!process.HasExited) process.Kill(); }
        catch { }
    }

    internal static void SaveSelection(string directory, string engine)
    {
        // Reads the whole config, replaces one key and writes it back, so other keys are kept. An
        // empty id is written as null.
        if (!EngineIds.Contains(engine)) throw new ArgumentException("Unavailable speech engine");
        var config = Path.Combine(directory, "SpeechConfig.json");
        var values = SpeechRuntimePreparation.ReadConfig(config);
        values["DefaultEngine"] = engine.Length == 0 ? null : engine;
        SpeechRuntimePreparation.WriteConfig(config, values);
    }

    private void UpdateParameters()
    {
        // Only five engine ids enable the parameters button, and only while speech is enabled. The
        // first four entries never enable it.
        var supported = loaded && !busy && !editing && speechEnabled
            && engines.SelectedIndex >= 0
            && EngineIds[engines.SelectedIndex] is "争渡ZDSR" or "保益Boy"
                or "讯飞AisoundTTS" or "VVTTS" or "微软MicrosoftTTS";
        parameters.Enabled = supported;
    }

    private async Task EditParametersAsync()
    {
        // Checking parameters.Enabled again repeats the supported-engine test from
        // UpdateParameters.
        if (!CurrentPage || busy || editing || !loaded
            || !parameters.Enabled) return;
        var engine = EngineIds[engines.SelectedIndex];
        // Two engines have their own programs. All others share SetTTSConfig.exe, which gets the
        // engine id as its only argument, for example "VVTTS".
        var program = engine == "争渡ZDSR" ? "SetZDSRConfig.exe"
            : engine == "保益Boy" ? "SetBoyConfig.exe" : "SetTTSConfig.exe";
        editing = true;
        UpdateControls();
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(directory, program))
            {
                WorkingDirectory = directory,
                UseShellExecute = false
            };
            if (program == "SetTTSConfig.exe") startInfo.ArgumentList.Add(engine);
            using var process = OwnedChildProcesses.Start(startInfo)!;
            parameterProcess = process;
            await process.WaitForExitAsync();
            // A nonzero exit code goes to the catch and shows the error box.
            if (process.ExitCode != 0)
                throw new IOException("Voice parameter process failed");
            if (CurrentPage)
            {
                // After the program exits, the voice switch is read again from the files so the
                // toggle shows the current value.
                var enabled = await Task.Run(() => SpeechRuntimePreparation.VoiceEnabled(directory));
                if (CurrentPage) speechEnabled = enabled;
            }
        }
        catch
        {
            if (CurrentPage) MessageBox.Show(this, "所选语音的参数设置无法打开，请检查对应引擎。", "语音设置");
        }
        finally
        {
            // Cleared before the using block disposes the process, so the close handlers never
            // touch a disposed object.
            parameterProcess = null;
            editing = false;
            if (CurrentPage)
            {
                UpdateControls();
                // Activate and Focus return focus to this dialog and its parameters button after
                // the external window has been used.
                Activate();
                parameters.Focus();
            }
        }
    }
}
