/*
 * Builds three modal dialogs on CommandKeyForm, each with a key handler that sees keys before the
 * controls do: the shortcut list, the capture of one action's keys, and the help text. The list
 * dialog gives its list, edit button and handlers to a ShortcutDialogState and fills the list
 * before showing. The capture dialog checks a combination with CanUseShortcutForAction, saves it
 * with SaveShortcut and announces the keys read back from the store. While it is open,
 * _timerShortcutCapture stays set. BuildHelpText joins fixed help lines, and BuildHelpTextForTest
 * exposes them.
 */
namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// 自定义快捷键: the list of every action with its current keys; 修改快捷键 (or Enter, or a double
    /// click) captures new keys, 恢复默认 drops the custom keys. The handlers are ShortcutDialogState's.
    /// </summary>
    private void ShowShortcutSettingsDialog(Form owner)
    {
        // The using declaration disposes the dialog, and with it its controls, once ShowDialog
        // returns.
        using var dialog = new CommandKeyForm
        {
            Text = "自定义快捷键",
            Width = 560,
            Height = 480,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        // The state object holds the main form, dialog, list and edit button, so its handlers can
        // reach them; reset and close need only their handlers.
        var state = new ShortcutDialogState
        {
            mainForm = this,
            dialog = dialog,
            list = new PresentationListBox { Left = 16, Top = 16, Width = 510, Height = 340, AccessibleName = "快捷键列表", TabIndex = 0 },
            edit = new Button { Left = 16, Top = 370, Width = 120, Text = "修改快捷键", TabIndex = 1 }
        };
        var reset = new Button { Left = 146, Top = 370, Width = 100, Text = "恢复默认", TabIndex = 2 };
        var close = new Button { Left = 426, Top = 370, Width = 100, Text = "关闭", TabIndex = 3 };
        state.edit.Click += state.OnEditClick;
        reset.Click += state.OnResetClick;
        close.Click += state.OnCloseClick;
        state.list.DoubleClick += state.OnListActivated;
        // With edit as AcceptButton, Enter on the list acts like clicking 修改快捷键.
        dialog.AcceptButton = state.edit;
        dialog.SetCommandKeyHandler(state.HandleDialogKey);
        // Focus is set in Shown because a control cannot take focus before the dialog is visible.
        dialog.Shown += state.FocusList;
        dialog.Controls.AddRange([state.list, state.edit, reset, close]);
        // The list is filled before ShowDialog, so it already has rows when the dialog opens.
        state.RefreshList();
        ApplyTheme(dialog);
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Captures the next key combination for one action. Tab moves between the key box and the
    /// 全局快捷键 box, Space toggles that box while it has focus, Escape cancels; any other
    /// combination is checked and, when usable, saved (with the global choice) and the dialog
    /// closes. Timer and reading shortcuts do not fire while capturing.
    /// </summary>
    private void ShowShortcutCaptureDialog(Form owner, ShortcutDefinition definition)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "设置快捷键：" + definition.Name,
            Width = 460,
            Height = 220,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var prompt = new Label { Left = 16, Top = 16, Width = 410, Height = 24, Text = "请按下你要设置的快捷键" };
        var keysBox = new TextBox
        {
            Left = 16,
            Top = 44,
            Width = 410,
            ReadOnly = true,
            AccessibleName = "请按下你要设置的快捷键",
            Text = "当前：" + ShortcutDisplay(ShortcutKeysFor(definition.Id)),
            TabIndex = 0
        };
        var global = new CheckBox
        {
            Left = 16,
            Top = 84,
            Width = 410,
            Text = "全局快捷键",
            Checked = ShortcutIsGlobal(definition.Id),
            // Playback controls are never global.
            Enabled = !IsPlaybackControlShortcut(definition.Id),
            TabIndex = 1
        };
        dialog.SetCommandKeyHandler(keys =>
        {
            // key drops the modifier bits and keys keeps them: Ctrl+Shift+S gives key S and keys
            // Control|Shift|S.
            var key = keys & Keys.KeyCode;
            // Escape is checked first, so it cancels and is never taken as a shortcut.
            if (CloseDialogOnEscape(dialog, keys))
            {
                return true;
            }
            // && binds tighter than ||, so Tab passes with any modifiers, but Space passes only
            // unmodified and only while the check box has focus.
            if (key == Keys.Tab || global.Focused && keys == Keys.Space)
            {
                return false;
            }
            // A modifier alone is the start of a combination, not a choice.
            if (key is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin)
            {
                return true;
            }
            // A rejected combination is announced and the dialog stays open for another key.
            if (!CanUseShortcutForAction(definition, keys, out var message))
            {
                Announce(message);
                return true;
            }
            // The global flag is the box's current state, and for playback actions it is the
            // disabled box's initial value.
            SaveShortcut(definition.Id, keys, global.Checked);
            // The announced keys are read back from the store, so they report what was actually
            // saved.
            Announce("设置成功 " + definition.Name + " 快捷键：" + ShortcutDisplay(ShortcutKeysFor(definition.Id)) + "。");
            dialog.Close();
            return true;
        });
        dialog.Controls.AddRange([prompt, keysBox, global]);
        dialog.Shown += (_, _) => keysBox.Focus();
        ApplyTheme(dialog);
        // The flag is cleared in finally, so it cannot stay set if ShowDialog throws.
        _timerShortcutCapture = true;
        try
        {
            dialog.ShowDialog(owner);
        }
        finally
        {
            _timerShortcutCapture = false;
        }
    }

    /// <summary>
    /// Builds one row, e.g. name + "，快捷键：" + keys, with "，全局" appended for a global shortcut.
    /// </summary>
    private string ShortcutRowText(ShortcutDefinition definition)
    {
        var current = ShortcutDisplay(ShortcutKeysFor(definition.Id));
        var global = ShortcutIsGlobal(definition.Id) ? "，全局" : "";
        return definition.Name + "，快捷键：" + current + global;
    }

    /// <summary>软件帮助 (F1): the help text in a read-only box; Escape or 关闭 closes it.</summary>
    private void ShowHelpDialog()
    {
        using var dialog = new CommandKeyForm
        {
            Text = "软件帮助",
            Width = 640,
            Height = 520,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            AccessibleName = "软件帮助",
            Text = BuildHelpText(),
            TabIndex = 0
        };
        var close = new Button { Dock = DockStyle.Bottom, Height = 36, Text = "关闭", TabIndex = 1 };
        close.Click += (_, _) => dialog.Close();
        // The Fill box is added before the Bottom button, so the button keeps its strip and the
        // box fills the rest.
        dialog.Controls.Add(text);
        dialog.Controls.Add(close);
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (_, _) =>
        {
            // The caret goes to the start with nothing selected, so reading begins at the top.
            text.Select(0, 0);
            text.Focus();
        };
        ApplyTheme(dialog);
        // The owner is the active form, such as an open settings dialog, so help centres over it;
        // the main form is used when none is active.
        dialog.ShowDialog(Form.ActiveForm ?? this);
    }

    internal static string BuildHelpTextForTest() => BuildHelpText();

    /// <summary>
    /// Each argument becomes one line, and the empty strings give blank lines between sections.
    /// </summary>
    private static string BuildHelpText() => string.Join(Environment.NewLine,
        "好追电脑版 - 使用帮助",
        "",
        "主导航列表：好追、好看、好听、阅读、工具、我的。用左右光标切换页面，回车或下光标进入页面内容，退格返回上一级。",
        "好追：搜索电影和电视剧，回车打开视频后默认全屏播放。",
        "好看：直播、电视回看和广播。好听：搜索和收听音乐。阅读：小说与朗读。工具：好追时钟、听歌识曲、AI聊天等。",
        "我的：账号、播放记录、下载管理、设置、软件帮助和关于。",
        "在列表上按Application（应用）键、Shift+F10可打开操作菜单。",
        "在“设置”中可修改下载保存目录、深色模式、清净模式、自定义快捷键和语音设置。",
        "",
        "以下为默认快捷键，可在“设置”的“自定义快捷键”中修改：",
        "F1：软件帮助",
        "F3：切换音频输出设备",
        "F4：查看当前播放进度",
        "空格：暂停或继续播放",
        "左右光标：快退、快进",
        "上下光标：音量加、音量减",
        "Ctrl+PageDown、Ctrl+PageUp：下一集或下一曲、上一集或上一曲",
        "退格：返回上一级",
        "Ctrl+I：AI分析",
        "Ctrl+Alt+T：好追时钟立即报时（全局）",
        "Esc：最小化并保持后台播放，可用Alt+Tab、任务栏或通知栏返回");
}
