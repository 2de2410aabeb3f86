/*
 * Turns key presses into named shortcut actions and runs them, keeps the user's custom key
 * bindings, registers system-wide hotkeys for them, and builds the main menu bar. A key is first
 * normalized to Ctrl/Shift/Alt plus a key code, then resolved in three tiers: non-editable fixed
 * definitions first, then the last matching saved custom binding, then editable defaults that no
 * valid custom binding has replaced. SaveShortcut and ResetShortcut rewrite the settings list,
 * persist it, re-register global hotkeys and refresh the playback menu labels, in that order, so
 * live behaviour follows the stored bindings. Registered hotkey ids map to action ids in
 * _registeredGlobalShortcuts, and every registration pass releases the previous ones first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Net.Http;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Ctrl+Down acts as volume down unless the resolver maps that combination to some other
    /// action; if nothing claims it, or volume down claims it, this returns true.
    /// </summary>
    private bool IsLegacyVolumeDownShortcut(Keys keyData)
    {
        return keyData == (Keys.Control | Keys.Down)
               && !IsShortcutKeyClaimedByDifferentAction(ShortcutVolumeDown, keyData);
    }

    private static bool ShouldKeepListNavigationKey(Keys keyData)
    {
        // Any modifier bit makes keyData differ from the bare key code, so Shift+Up or Ctrl+Down
        // give false and only plain Up or Down give true.
        var key = keyData & Keys.KeyCode;
        return keyData == key && (key == Keys.Up || key == Keys.Down);
    }

    private static bool IsPlainKey(Keys keyData, Keys expected)
    {
        // Unlike an equality test on keyData, this splits modifiers and key code so the check
        // reads as no modifiers plus the expected key.
        var modifiers = keyData & Keys.Modifiers;
        var key = keyData & Keys.KeyCode;
        return modifiers == Keys.None && key == expected;
    }

    private bool IsContextMenuShortcut(Keys keyData)
    {
        // Besides the configured binding, Shift+F10 and Ctrl+D open the context menu as fallbacks,
        // but only while no different action owns them.
        return ShortcutMatches(ShortcutContextMenu, keyData)
               || (keyData == (Keys.Shift | Keys.F10) && !IsShortcutKeyClaimedByDifferentAction(ShortcutContextMenu, keyData))
               || (keyData == (Keys.Control | Keys.D) && !IsShortcutKeyClaimedByDifferentAction(ShortcutContextMenu, keyData));
    }

    /// <summary>
    /// Returns true when the key was consumed, so the caller stops further handling; unknown ids
    /// and a context-menu request that finds no menu return false. globalHotKey marks a call from a
    /// registered hotkey and only matters for Back.
    /// </summary>
    private bool ExecuteShortcutAction(string actionId, bool globalHotKey = false)
    {
        switch (actionId)
        {
            case ShortcutHelp:
                ShowHelpDialog();
                return true;
            case ShortcutSwitchAudio:
                SwitchAudioDevice();
                return true;
            case ShortcutPause:
                TogglePause();
                return true;
            case ShortcutProgress:
                ReportPlaybackProgressAsync();
                return true;
            case ShortcutSeekBackward:
                // Seek steps are ±10 and volume steps ±5, the same values the playback menu items
                // pass.
                Seek(-10);
                return true;
            case ShortcutSeekForward:
                Seek(10);
                return true;
            case ShortcutVolumeUp:
                ChangeVolume(5);
                return true;
            case ShortcutVolumeDown:
                ChangeVolume(-5);
                return true;
            case ShortcutNext:
                PlayRelativeMedia(1);
                return true;
            case ShortcutPrevious:
                PlayRelativeMedia(-1);
                return true;
            case ShortcutBack:
                // A global hotkey can arrive while another window has focus, so the form is
                // activated before navigating back.
                if (globalHotKey && !ContainsFocus)
                    Activate();
                GoBack();
                return true;
            case ShortcutContextMenu:
                // Search-history menus are tried before the page menus, so with the search box
                // focused the history list opens instead of the item menu.
                if (CurrentMainPage == _haozhuiTab
                    && _videoSearchBox.Focused
                    && TryOpenVideoSearchHistoryMenu())
                    return true;
                if (CurrentMainPage == _haozhuiTab && TryOpenCurrentMenu()) return true;
                if (CurrentMainPage == _haotingTab
                    && _musicSearchBox.Focused
                    && TryOpenMusicSearchHistoryMenu())
                    return true;
                if (CurrentMainPage == _haotingTab && TryOpenMusicMenu()) return true;
                return false;
            case ShortcutMusicAnalysis:
                SubmitSelectedMusicAnalysisAsync();
                return true;
            case ShortcutHaozhuiClock:
                RequestHaozhuiClockAsync(ClockTrigger.Shortcut, DateTimeOffset.Now);
                return true;
            case ShortcutNovelToggle:
                // While _timerShortcutCapture is set the key is swallowed without toggling
                // reading.
                if (_timerShortcutCapture) return true;
                // The comparison with true covers both a null reader and a false result, and both
                // cases announce the prompt.
                if (_novelReader?.ControlReading(14) != true)
                    Announce("请先在阅读中打开章节正文。");
                return true;
            case ShortcutTimerStart:
            case ShortcutTimerStop:
            case ShortcutTimerReport:
                ExecuteClockTimerControl(actionId);
                return true;
            default:
                return false;
        }
    }

    private bool ShortcutMatches(string actionId, Keys keyData)
    {
        var matchedActionId = ShortcutActionForKey(keyData);
        // Action ids are compared case-insensitively here and in every lookup below.
        return matchedActionId != null && matchedActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase);
    }

    private string? ShortcutActionForKey(Keys keyData)
    {
        // Unusable combinations such as a bare modifier, Escape or no key resolve to no action
        // before any table is searched.
        var keys = NormalizeShortcutKeys(keyData);
        if (!CanUseShortcut(keys)) return null;
        // Fixed shortcuts cannot be overridden by custom bindings, and custom bindings take
        // precedence over editable defaults.
        return FixedShortcutActionForKey(keys)
               ?? CustomShortcutActionForKey(keys)
               ?? DefaultShortcutActionForKey(keys);
    }

    /// <summary>Shortcuts that always keep their default combination.</summary>
    private string? FixedShortcutActionForKey(Keys keys)
    {
        // Only non-editable definitions are checked, and the first one whose default matches wins.
        foreach (var definition in ShortcutDefinitions)
        {
            if (definition.Editable) continue;
            if (NormalizeShortcutKeys(definition.DefaultKeys) == keys) return definition.Id;
        }
        return null;
    }

    private string? CustomShortcutActionForKey(Keys keys)
    {
        var settings = _settings.ShortcutSettings;
        if (settings == null) return null;
        // Walking backwards makes the most recently added setting win when several entries share
        // the same keys.
        for (var i = settings.Count - 1; i >= 0; i--)
        {
            var setting = settings[i];
            var definition = ShortcutDefinitionFor(setting.ActionId);
            // Entries for unknown or non-editable actions are skipped, so a stored setting can
            // never take over a fixed shortcut.
            if (definition?.Editable != true) continue;
            var custom = NormalizeShortcutKeys((Keys)setting.KeyData);
            if (CanUseShortcut(custom) && custom == keys) return definition.Id;
        }
        return null;
    }

    private string? DefaultShortcutActionForKey(Keys keys)
    {
        foreach (var definition in ShortcutDefinitions)
        {
            if (!definition.Editable) continue;
            // An action with a valid custom binding gives up its default combination; pressing the
            // old default no longer runs it.
            if (HasValidCustomShortcut(definition.Id)) continue;
            if (NormalizeShortcutKeys(definition.DefaultKeys) == keys) return definition.Id;
        }
        return null;
    }

    private bool IsShortcutKeyClaimedByDifferentAction(string actionId, Keys keyData)
    {
        // Returns false both when no action owns the keys and when the owner is actionId itself,
        // which is what lets the fallback combinations above fire.
        var matchedActionId = ShortcutActionForKey(keyData);
        return matchedActionId != null && !matchedActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase);
    }

    private Keys ShortcutKeysFor(string actionId)
    {
        // Unknown actions yield Keys.None, and non-editable or unset actions yield their
        // normalized default.
        var definition = ShortcutDefinitionFor(actionId);
        var defaults = definition?.DefaultKeys ?? Keys.None;
        if (definition == null || !definition.Editable)
            return NormalizeShortcutKeys(defaults);
        var setting = ShortcutSettingFor(actionId);
        if (setting == null) return NormalizeShortcutKeys(defaults);
        var keys = NormalizeShortcutKeys((Keys)setting.KeyData);
        // A stored binding that CanUseShortcut rejects falls back to the default, matching
        // HasValidCustomShortcut.
        return CanUseShortcut(keys) ? keys : NormalizeShortcutKeys(defaults);
    }

    private bool ShortcutIsGlobal(string actionId)
    {
        // Playback controls and non-editable actions are never global; they only work while the
        // window has focus.
        if (IsPlaybackControlShortcut(actionId)) return false;
        if (ShortcutDefinitionFor(actionId)?.Editable != true) return false;
        var setting = ShortcutSettingFor(actionId);
        // With a stored setting its Global flag decides, provided its keys are usable; with no
        // setting only the HaozhuiClock action is global, which SaveShortcut mirrors when deciding
        // what to store.
        return setting != null
            ? setting.Global && CanUseShortcut((Keys)setting.KeyData)
            : actionId == ShortcutHaozhuiClock;
    }

    private ShortcutSetting? ShortcutSettingFor(string actionId)
    {
        // LastOrDefault means a later duplicate entry for the same action shadows earlier ones.
        return _settings.ShortcutSettings?
            .LastOrDefault(item => item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase));
    }

    private bool HasValidCustomShortcut(string actionId)
    {
        var setting = ShortcutSettingFor(actionId);
        return setting != null && CanUseShortcut((Keys)setting.KeyData);
    }

    private static bool IsPlaybackControlShortcut(string actionId)
    {
        return actionId is ShortcutSwitchAudio
               || actionId is ShortcutSeekForward
               || actionId is ShortcutProgress
               || actionId is ShortcutPause
               || actionId is ShortcutSeekBackward
               || actionId is ShortcutVolumeUp
               || actionId is ShortcutVolumeDown
               || actionId is ShortcutNext
               || actionId is ShortcutPrevious;
    }

    private static ShortcutDefinition? ShortcutDefinitionFor(string actionId)
    {
        return ShortcutDefinitions
            .FirstOrDefault(item => item.Id.Equals(actionId, StringComparison.OrdinalIgnoreCase));
    }

    private static Keys NormalizeShortcutKeys(Keys keys)
    {
        // Only the Control, Shift and Alt flags and the key code survive, so comparisons ignore
        // any other bits in keyData.
        var key = keys & Keys.KeyCode;
        var modifiers = Keys.None;
        if ((keys & Keys.Control) == Keys.Control) modifiers |= Keys.Control;
        if ((keys & Keys.Shift) == Keys.Shift) modifiers |= Keys.Shift;
        if ((keys & Keys.Alt) == Keys.Alt) modifiers |= Keys.Alt;
        return modifiers | key;
    }

    private static bool CanUseShortcut(Keys keys)
    {
        var normalized = NormalizeShortcutKeys(keys);
        var key = normalized & Keys.KeyCode;
        // Bare modifier keys, Windows keys, Escape and the code held in RemovedFullscreenKeyCode
        // cannot serve as a shortcut's main key.
        if (key == Keys.None) return false;
        if (key is Keys.ShiftKey or Keys.ControlKey or Keys.Menu
            or Keys.LMenu or Keys.RMenu or Keys.LWin or Keys.RWin or Keys.Escape)
            return false;
        return key != (Keys)RemovedFullscreenKeyCode;
    }

    private static bool CanUseShortcutForAction(ShortcutDefinition definition, Keys keys, out string message)
    {
        keys = NormalizeShortcutKeys(keys);
        // Timer actions pressed without Ctrl or Alt must use a function key: Shift+T is rejected,
        // Shift+F5 or plain F9 pass on to the general checks.
        if (definition.Id is ShortcutTimerStart or ShortcutTimerStop or ShortcutTimerReport
            && (keys & (Keys.Control | Keys.Alt)) == Keys.None)
        {
            var key = keys & Keys.KeyCode;
            if (key < Keys.F1 || key > Keys.F24)
            {
                message = "计时快捷键请使用Ctrl或Alt组合键，或F1至F24功能键。";
                return false;
            }
        }

        if (!CanUseShortcut(keys))
        {
            message = "快捷键无效，请重新按。";
            return false;
        }
        // A binding may not reuse the default of another fixed shortcut, since fixed shortcuts
        // resolve first and would hide it.
        foreach (var other in ShortcutDefinitions)
        {
            if (other.Editable) continue;
            if (other.Id.Equals(definition.Id, StringComparison.OrdinalIgnoreCase)) continue;
            if (NormalizeShortcutKeys(other.DefaultKeys) != keys) continue;
            message = ShortcutDisplay(keys) + " 是 " + other.Name + " 的固定默认快捷键，请换一个。";
            return false;
        }
        // On success message is empty, so callers can show it only on failure.
        message = "";
        return true;
    }

    private static string ShortcutDisplay(Keys keys)
    {
        keys = NormalizeShortcutKeys(keys);
        // Unusable keys show the "not set" text instead of a combination.
        if (!CanUseShortcut(keys)) return "未设置";
        var parts = new List<string>();
        // Modifiers are listed in the order Ctrl, Alt, Shift regardless of how they were pressed,
        // e.g. Ctrl+Shift+F5 shows as "Ctrl+Shift+F5".
        if ((keys & Keys.Control) == Keys.Control) parts.Add("Ctrl");
        if ((keys & Keys.Alt) == Keys.Alt) parts.Add("Alt");
        if ((keys & Keys.Shift) == Keys.Shift) parts.Add("Shift");
        parts.Add(ShortcutKeyName(keys & Keys.KeyCode));
        return string.Join("+", parts);
    }

    private static string ShortcutKeyName(Keys keyCode)
    {
        // Keys without an entry fall back to their enum name, e.g. F5 gives "F5" and A gives "A".
        return keyCode switch
        {
            Keys.Left => "左光标",
            Keys.Right => "右光标",
            Keys.Up => "上光标",
            Keys.Down => "下光标",
            Keys.Space => "空格",
            Keys.Escape => "Esc",
            Keys.Back => "退格",
            Keys.Apps => "Application",
            Keys.Enter => "回车",
            Keys.Delete => "Delete",
            Keys.PageUp => "PageUp",
            Keys.PageDown => "PageDown",
            Keys.Home => "Home",
            Keys.End => "End",
            Keys.Tab => "Tab",
            _ => keyCode.ToString()
        };
    }

    private void SaveShortcut(string actionId, Keys keys, bool global)
    {
        var definition = ShortcutDefinitionFor(actionId);
        // Unknown, non-editable or rejected bindings return silently without changing settings;
        // callers wanting a reason use CanUseShortcutForAction directly.
        if (definition == null || !definition.Editable) return;
        keys = NormalizeShortcutKeys(keys);
        if (!CanUseShortcutForAction(definition, keys, out _)) return;
        if (IsPlaybackControlShortcut(actionId)) global = false;
        // All existing entries for the action are removed first, so at most one remains after
        // saving.
        var settings = (_settings.ShortcutSettings ?? Array.Empty<ShortcutSetting>())
            .Where(item => !item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An entry is stored only when it differs from the default state: the default keys with
        // global off, or for HaozhuiClock with global on, leave no entry, which is the same as a
        // reset.
        if (keys != NormalizeShortcutKeys(definition.DefaultKeys) || global != (actionId == ShortcutHaozhuiClock))
            settings.Add(new ShortcutSetting(actionId, (int)keys, global));
        // The record copy is persisted before hotkeys are re-registered, because registration
        // reads the new _settings.
        _settings = _settings with { ShortcutSettings = settings };
        _dataStore.SaveSettings(_settings);
        RegisterGlobalShortcuts();
        UpdatePlaybackMenuLabels();
    }

    private void ResetShortcut(string actionId)
    {
        var settings = (_settings.ShortcutSettings ?? Array.Empty<ShortcutSetting>())
            .Where(item => !item.ActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _settings = _settings with { ShortcutSettings = settings };
        _dataStore.SaveSettings(_settings);
        RegisterGlobalShortcuts();
        UpdatePlaybackMenuLabels();
    }

    private void RegisterGlobalShortcuts()
    {
        // Without a window handle RegisterHotKey cannot be called, so registration is skipped; it
        // must run again once the handle exists.
        if (!IsHandleCreated) return;
        UnregisterGlobalShortcuts();
        // Ids restart at 0x4800 on every pass, which is safe because all earlier registrations
        // were just released.
        _nextGlobalShortcutId = 0x4800;
        foreach (var definition in ShortcutDefinitions)
        {
            if (!ShortcutIsGlobal(definition.Id)) continue;
            if (!TryShortcutToGlobalHotKey(ShortcutKeysFor(definition.Id), out var modifiers, out var key)) continue;
            var id = _nextGlobalShortcutId++;
            // A failed registration, such as a combination already taken system-wide, leaves the
            // action out of the map, which IsGlobalShortcutRegistered then reports.
            if (RegisterHotKey(Handle, id, modifiers, key))
                _registeredGlobalShortcuts[id] = definition.Id;
        }
        UpdateNovelMediaKeys();
    }

    private void UnregisterGlobalShortcuts()
    {
        // Novel media keys are released here and re-acquired at the end of
        // RegisterGlobalShortcuts, so the two always move together.
        ReleaseNovelMediaKeys();
        // Without a handle there is nothing to unregister against, so only the map is cleared.
        if (!IsHandleCreated || _registeredGlobalShortcuts.Count == 0)
        {
            _registeredGlobalShortcuts.Clear();
            return;
        }
        // A snapshot of the ids is iterated and failures are ignored, so one bad id cannot stop
        // the rest from being released.
        foreach (var id in _registeredGlobalShortcuts.Keys.ToList())
        {
            try
            {
                UnregisterHotKey(Handle, id);
            }
            catch
            {
            }
        }
        _registeredGlobalShortcuts.Clear();
    }

    private bool IsGlobalShortcutRegistered(string actionId)
    {
        return _registeredGlobalShortcuts.Values.Any(item =>
            item.Equals(actionId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryShortcutToGlobalHotKey(Keys keys, out uint modifiers, out uint virtualKey)
    {
        keys = NormalizeShortcutKeys(keys);
        // Starts from ModNoRepeat, so holding the keys does not fire the hotkey repeatedly.
        // ModAlt, ModControl and ModShift are then added for the modifier keys in the shortcut.
        modifiers = ModNoRepeat;
        // On failure the out values are ModNoRepeat and 0, and the caller skips registration.
        virtualKey = 0;
        if (!CanUseShortcut(keys)) return false;
        if ((keys & Keys.Alt) == Keys.Alt) modifiers |= ModAlt;
        if ((keys & Keys.Control) == Keys.Control) modifiers |= ModControl;
        if ((keys & Keys.Shift) == Keys.Shift) modifiers |= ModShift;
        // WinForms key codes equal Windows virtual-key codes, so the masked key code is passed
        // straight to RegisterHotKey.
        virtualKey = (uint)(keys & Keys.KeyCode);
        return virtualKey != 0;
    }

    private bool ShouldHandleMainBackKey(Keys keyData)
    {
        // Open menus handle their own Back and Escape, so the main back action stays out of their
        // way.
        if (IsAnyMenuActive()) return false;
        if (keyData == Keys.Escape &&
            (_videoSourceCombo.DroppedDown || _musicSourceCombo.DroppedDown || _musicSearchTypeCombo.DroppedDown))
            return false;
        // In the reading tab back works unless an editing control there has focus.
        if (_readTab.ContainsFocus)
            return !MenuBackNavigation.HasEditingFocus(_readTab);
        // Back or Escape inside any text box belongs to the text box, not to page navigation.
        if (ContainsFocusedControlOfType<TextBoxBase>(this)) return false;
        return _mainNavigation.ContainsFocus || _haozhuiTab.ContainsFocus || _haokanTab.ContainsFocus ||
               _haotingTab.ContainsFocus || _toolsTab.ContainsFocus || _mineTab.ContainsFocus;
    }

    private static bool ContainsFocusedControlOfType<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            // Only branches that contain focus are searched, so the walk follows the single path
            // down to the focused control.
            if (!child.ContainsFocus) continue;
            if (child is T) return true;
            if (ContainsFocusedControlOfType<T>(child)) return true;
        }
        return false;
    }

    private bool IsAnyMenuActive()
    {
        return MenuBackNavigation.HasOpenMenu || IsMainMenuActive() || _episodeMenu.Visible || _musicMenu.Visible;
    }

    private static bool IsMenuNavigationKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        return key is Keys.Enter or Keys.Escape or Keys.Space or Keys.Back
            or Keys.Left or Keys.Right or Keys.Up or Keys.Down;
    }

    private bool ShouldKeepNavigationKeysInMainWindow(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Left, Up, Right and Down have consecutive key codes, so one range test covers all four
        // arrows, with or without modifiers.
        var isArrow = key >= Keys.Left && key <= Keys.Down;
        // Space and Enter count only when pressed without modifiers, while Ctrl+Left and
        // Ctrl+Right are kept for context-menu use.
        var isActivate = keyData == Keys.Space || keyData == Keys.Enter;
        var isContextMenu = keyData == (Keys.Control | Keys.Left) || keyData == (Keys.Control | Keys.Right);
        if (!isArrow && !isActivate && !isContextMenu) return false;

        var active = ActiveControl;
        if (active == null) return false;
        if (active == _list || active == _haokanList || active == _musicList || active == _toolsList ||
            active == _mineList || active == _mainNavigation || active == _backButton)
            return true;
        if (_mainMenu.ContainsFocus || _episodeMenu.Visible || _musicMenu.Visible)
            return true;
        // Any other list, button or text box also keeps these keys, while other controls let them
        // pass.
        return active is ListControl or ButtonBase or TextBoxBase;
    }

    private void InitializeMainMenu()
    {
        var fileMenu = CreateTopMenuItem("文件(&F)", "文件");
        _networkTimeSyncItem = CreateCommandMenuItem("网络对时", "", SynchronizeNetworkTimeAsync);
        fileMenu.DropDownItems.Add(_networkTimeSyncItem);
        fileMenu.DropDownItems.Add(CreateCommandMenuItem("公告栏", "", ShowAnnouncementBoard));
        // Open menus are closed before Close so the form does not shut down with a dropdown still
        // showing.
        var exit = new ToolStripMenuItem("退出软件(&X)", null, (_, _) =>
        {
            CloseAllMainMenus();
            Close();
        })
        {
            AccessibleName = "退出软件",
            AccessibleRole = AccessibleRole.MenuItem,
            ShortcutKeys = Keys.Alt | Keys.F4
        };
        fileMenu.DropDownItems.Add(exit);
        fileMenu.DropDown.AccessibleName = "文件菜单";

        var playMenu = CreateTopMenuItem("播放控制(&P)", "播放控制");
        playMenu.DropDown.AccessibleName = "播放控制菜单";
        // Playback items keep references so UpdatePlaybackMenuLabels can show each action's
        // current binding.
        _playbackVolumeUpItem = CreateShortcutCommandMenuItem("音量加", ShortcutVolumeUp, () => ChangeVolume(5));
        _playbackVolumeDownItem = CreateShortcutCommandMenuItem("音量减", ShortcutVolumeDown, () => ChangeVolume(-5));
        playMenu.DropDownItems.Add(_playbackVolumeUpItem);
        playMenu.DropDownItems.Add(_playbackVolumeDownItem);
        playMenu.DropDownItems.Add(new ToolStripSeparator());
        _playbackSeekForwardItem = CreateShortcutCommandMenuItem("快进", ShortcutSeekForward, () => Seek(10));
        _playbackSeekBackwardItem = CreateShortcutCommandMenuItem("快退", ShortcutSeekBackward, () => Seek(-10));
        playMenu.DropDownItems.Add(_playbackSeekForwardItem);
        playMenu.DropDownItems.Add(_playbackSeekBackwardItem);
        playMenu.DropDownItems.Add(new ToolStripSeparator());
        _playbackNextItem = CreateShortcutCommandMenuItem("下一级", ShortcutNext, () => PlayRelativeMedia(1));
        _playbackPreviousItem = CreateShortcutCommandMenuItem("上一级", ShortcutPrevious, () => PlayRelativeMedia(-1));
        playMenu.DropDownItems.Add(_playbackNextItem);
        playMenu.DropDownItems.Add(_playbackPreviousItem);
        playMenu.DropDownItems.Add(new ToolStripSeparator());
        _playbackSkipItem = CreateCommandMenuItem("片头片尾", "", async () =>
        {
            if (_currentPlaybackIsMusic) ShowMusicSkipSettings();
            else await ShowPlaybackSkipRuleDialogAsync();
        });
        playMenu.DropDownItems.Add(_playbackSkipItem);
        _playbackSpeedItem = CreateCommandMenuItem("播放倍速", "", ShowPlaybackSpeedDialog);
        playMenu.DropDownItems.Add(_playbackSpeedItem);
        var favoriteVideo = new ToolStripMenuItem("收藏当前视频");
        favoriteVideo.Click += async (_, _) =>
        {
            if (ActiveVideoFavorite() is { } favorite)
                await ShowPersonalPlaylistsAsync(null, null, null, true, favorite);
        };
        playMenu.DropDownItems.Add(favoriteVideo);
        // Both handlers run every time the menu opens, so the favorite item's enabled state and
        // the shortcut labels reflect the current playback and bindings.
        playMenu.DropDownOpening += (_, _) => favoriteVideo.Enabled = ActiveVideoFavorite() != null;
        playMenu.DropDownOpening += (_, _) => UpdatePlaybackMenuLabels();

        var aboutMenu = CreateTopMenuItem("关于(&A)", "关于");
        aboutMenu.DropDown.AccessibleName = "关于菜单";
        aboutMenu.DropDownItems.Add(CreateCommandMenuItem("用户中心", "", async () => await ShowUserCenterDialogAsync()));
        aboutMenu.DropDownItems.Add(CreateCommandMenuItem("软件帮助", "F1", ShowHelpDialog, Keys.F1));
        aboutMenu.DropDownItems.Add(CreateCommandMenuItem("关于本软件", "", ShowAboutDialog, Keys.None));

        _mainMenu.Dock = DockStyle.Top;
        _mainMenu.AccessibleName = "主菜单";
        _mainMenu.AccessibleRole = AccessibleRole.MenuBar;
        _mainMenu.Items.Add(fileMenu);
        _mainMenu.Items.Add(playMenu);
        _mainMenu.Items.Add(aboutMenu);
    }
}
