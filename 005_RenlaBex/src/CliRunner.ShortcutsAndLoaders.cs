/*
 * Verifies the keyboard-shortcut feature by reading the source text of the main window, player
 * window and model classes. It checks that expected declarations are present and that withdrawn
 * ones are absent. It then deserializes a sample settings JSON and inspects the generated help
 * text. Each check group is printed as name=value, and the self-test returns 0 only when every
 * group passes. The Load helpers each try a fixed list of candidate paths and take the first that
 * exists: C# classes go through ReadClassSource, which joins a class's partial files, while
 * scripts, project, JSON and PHP files are read whole. A missing file yields an empty string
 * instead of an exception, so checks against it fail rather than crash.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Returns 0 when all ten check groups hold and 18 otherwise. Every group is computed before
    /// the result is combined, so all of them are always printed.
    /// </summary>
    private static int RunShortcutSelfTest()
    {
        // The checks are ordinal substring searches on raw source text. Changing spacing, a
        // literal or a name in the checked files fails a group even when behaviour is unchanged. A
        // class whose file is not found comes back as "", so its positive checks fail while its
        // negative checks pass.
        string mainForm = LoadWinFormsMainFormSource();
        string playerForm = LoadWinFormsPlayerFormSource();
        string models = LoadModelsSource();
        // Requires the settings list to be nullable with a null default, and the ShortcutSetting
        // record to carry an int key and a Global flag that defaults to false.
        bool shortcutModel = models.Contains("IReadOnlyList<ShortcutSetting>? ShortcutSettings = null", StringComparison.Ordinal) &&
            models.Contains("public sealed record ShortcutSetting(string ActionId, int KeyData, bool Global = false);", StringComparison.Ordinal);
        // Requires the default table entries for help (F1), audio switch (F3), pause (Space), next
        // (Ctrl+Right), analysis (Ctrl+I) and the context menu (Apps, with a false fourth
        // argument). The negated checks require that the F2 fullscreen entry and any stop action
        // no longer appear anywhere in the class.
        bool shortcutDefinitions = mainForm.Contains("private sealed record ShortcutDefinition", StringComparison.Ordinal) &&
            mainForm.Contains("new(ShortcutHelp, \"软件帮助\", Keys.F1)", StringComparison.Ordinal) &&
            !mainForm.Contains("new(ShortcutFullscreen, \"全屏/普通模式\", Keys.F2)", StringComparison.Ordinal) &&
            mainForm.Contains("new(ShortcutSwitchAudio, \"切换声卡\", Keys.F3)", StringComparison.Ordinal) &&
            mainForm.Contains("new(ShortcutPause, \"暂停或继续播放\", Keys.Space)", StringComparison.Ordinal) &&
            mainForm.Contains("new(ShortcutNext, \"下一集或下一曲\", Keys.Control | Keys.Right)", StringComparison.Ordinal) &&
            mainForm.Contains("new(ShortcutContextMenu, \"打开操作菜单\", Keys.Apps, false)", StringComparison.Ordinal) &&
            mainForm.Contains("new(ShortcutMusicAnalysis, \"AI分析\", Keys.Control | Keys.I)", StringComparison.Ordinal) &&
            !mainForm.Contains("ShortcutStop", StringComparison.Ordinal) &&
            !mainForm.Contains("停止播放或退出播放", StringComparison.Ordinal);
        // The list text must be name plus current key plus the global suffix. Both older formats,
        // one showing the default key and one marking an entry as not editable, must be gone. The
        // TabIndex checks only prove that those three substrings exist somewhere in the class, not
        // on which controls.
        bool shortcutUi = mainForm.Contains("Text = \"自定义快捷键\"", StringComparison.Ordinal) &&
            mainForm.Contains("AccessibleName = \"快捷键列表\"", StringComparison.Ordinal) &&
            mainForm.Contains("Text = \"修改快捷键\"", StringComparison.Ordinal) &&
            mainForm.Contains("Text = \"恢复默认\"", StringComparison.Ordinal) &&
            mainForm.Contains("return definition.Name + \"，快捷键：\" + current + global;", StringComparison.Ordinal) &&
            !mainForm.Contains("return definition.Name + \"，快捷键：\" + current + \"，默认：\"", StringComparison.Ordinal) &&
            !mainForm.Contains("definition.Editable ? \"\" : \"，固定默认，不能修改\"", StringComparison.Ordinal) &&
            mainForm.Contains("TabIndex = 0", StringComparison.Ordinal) &&
            mainForm.Contains("TabIndex = 1", StringComparison.Ordinal) &&
            mainForm.Contains("TabIndex = 2", StringComparison.Ordinal);
        // Covers the capture dialog: the global checkbox label, the prompt label and its
        // accessible name, and the success message. It also requires the pattern that excludes
        // Escape and a branch that tests Space while the global box has focus.
        bool shortcutCapture = mainForm.Contains("Text = \"全局快捷键\"", StringComparison.Ordinal) &&
            mainForm.Contains("Text = \"请按下你要设置的快捷键\"", StringComparison.Ordinal) &&
            mainForm.Contains("AccessibleName = \"请按下你要设置的快捷键\"", StringComparison.Ordinal) &&
            mainForm.Contains("设置成功 \" + definition.Name + \" 快捷键", StringComparison.Ordinal) &&
            mainForm.Contains("and not Keys.Escape", StringComparison.Ordinal) &&
            mainForm.Contains("global.Focused && keys == Keys.Space", StringComparison.Ordinal);
        // Saving must store the key as an int inside a ShortcutSetting, write settings through the
        // data store and re-register global hotkeys. A reset method keyed by action id must also
        // exist.
        bool shortcutPersistence = mainForm.Contains("private void SaveShortcut(string actionId, Keys keys, bool global)", StringComparison.Ordinal) &&
            mainForm.Contains("new ShortcutSetting(actionId, (int)keys, global)", StringComparison.Ordinal) &&
            mainForm.Contains("private void ResetShortcut(string actionId)", StringComparison.Ordinal) &&
            mainForm.Contains("_dataStore.SaveSettings(_settings);", StringComparison.Ordinal) &&
            mainForm.Contains("RegisterGlobalShortcuts();", StringComparison.Ordinal);
        // Global hotkeys must go through user32 RegisterHotKey/UnregisterHotKey with SetLastError.
        // They also need a WndProc override for the 0x0312 message, a no-repeat modifier and a
        // conversion helper from shortcut to hotkey.
        bool shortcutGlobal = mainForm.Contains("DllImport(\"user32.dll\", SetLastError = true)", StringComparison.Ordinal) &&
            mainForm.Contains("RegisterHotKey(IntPtr hWnd", StringComparison.Ordinal) &&
            mainForm.Contains("UnregisterHotKey(IntPtr hWnd", StringComparison.Ordinal) &&
            mainForm.Contains("private const int WmHotKey = 0x0312;", StringComparison.Ordinal) &&
            mainForm.Contains("protected override void WndProc(ref Message m)", StringComparison.Ordinal) &&
            mainForm.Contains("ModNoRepeat", StringComparison.Ordinal) &&
            mainForm.Contains("TryShortcutToGlobalHotKey", StringComparison.Ordinal);
        // Assembled from pieces at run time; the value is "Keys.F11", and neither form's source
        // may contain it.
        string globalF11 = "Keys." + "F" + "11";
        // The main form must route help, analysis, audio, pause, next and previous through
        // ShortcutMatches. Playback keys must be gated by focus checks such as a focused text box,
        // a focused music list or the current page. The fullscreen and normal mode switching
        // methods must be absent, and a key code constant must be filtered out. The player form
        // must take a matcher delegate, keep its four arrow-key cases, drop its F2 case and return
        // to the desktop.
        bool shortcutRouting = mainForm.Contains("ShortcutMatches(ShortcutHelp, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("ShortcutMatches(ShortcutMusicAnalysis, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("if (IsPlaybackShortcutKey(keyData))", StringComparison.Ordinal) &&
            mainForm.Contains("if (!CanHandlePlaybackShortcutInMainWindow(keyData))", StringComparison.Ordinal) &&
            mainForm.Contains("if (HandlePlaybackShortcutInMainWindow(keyData))", StringComparison.Ordinal) &&
            mainForm.Contains("ContainsFocusedControlOfType<TextBoxBase>(this)", StringComparison.Ordinal) &&
            mainForm.Contains("return CurrentMainPage == _haotingTab", StringComparison.Ordinal) &&
            mainForm.Contains("_musicList.Visible && _musicList.Focused", StringComparison.Ordinal) &&
            mainForm.Contains("_localMusicSelected && _localMusicBrowser?.PlaybackListFocused == true", StringComparison.Ordinal) &&
            mainForm.Contains("ShortcutMatches(ShortcutSwitchAudio, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("ShortcutMatches(ShortcutPause, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("ShortcutMatches(ShortcutNext, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("ShortcutMatches(ShortcutPrevious, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("ReturnToDesktopWithoutStopping", StringComparison.Ordinal) &&
            !mainForm.Contains("private bool IsPlaybackModeShortcut(Keys keyData)", StringComparison.Ordinal) &&
            !mainForm.Contains("private bool IsLegacyFullscreenShortcut(Keys keyData)", StringComparison.Ordinal) &&
            !mainForm.Contains("!IsShortcutKeyClaimedByDifferentAction(ShortcutFullscreen, keyData)", StringComparison.Ordinal) &&
            !mainForm.Contains("private bool CanSwitchVideoPlaybackMode()", StringComparison.Ordinal) &&
            !mainForm.Contains("private void SwitchPlaybackToFullscreenMode()", StringComparison.Ordinal) &&
            !mainForm.Contains("private void SwitchPlaybackToNormalMode()", StringComparison.Ordinal) &&
            mainForm.Contains("RemovedFullscreenKeyCode = 122", StringComparison.Ordinal) &&
            mainForm.Contains("(int)keyCode != RemovedFullscreenKeyCode", StringComparison.Ordinal) &&
            !mainForm.Contains(globalF11, StringComparison.Ordinal) &&
            playerForm.Contains("Func<string, Keys, bool> shortcutMatches", StringComparison.Ordinal) &&
            !playerForm.Contains("case Keys.F2:", StringComparison.Ordinal) &&
            !playerForm.Contains("_switchToNormalMode();", StringComparison.Ordinal) &&
            playerForm.Contains("case Keys.Left:", StringComparison.Ordinal) &&
            playerForm.Contains("case Keys.Right:", StringComparison.Ordinal) &&
            playerForm.Contains("case Keys.Up:", StringComparison.Ordinal) &&
            playerForm.Contains("case Keys.Down:", StringComparison.Ordinal) &&
            playerForm.Contains("_shortcutMatches(ShortcutPause, keyData)", StringComparison.Ordinal) &&
            playerForm.Contains("_shortcutMatches(ShortcutSwitchAudio, keyData)", StringComparison.Ordinal) &&
            playerForm.Contains("_shortcutMatches(ShortcutNext, keyData)", StringComparison.Ordinal) &&
            playerForm.Contains("_shortcutMatches(ShortcutPrevious, keyData)", StringComparison.Ordinal) &&
            playerForm.Contains("_returnToDesktop();", StringComparison.Ordinal) &&
            !playerForm.Contains(globalF11, StringComparison.Ordinal) &&
            !playerForm.Contains("ShortcutStop", StringComparison.Ordinal);
        // IndexOf gives -1 when the text is absent; the priority check below relies on that.
        int playerCustomIndex = playerForm.IndexOf("_shortcutMatches(ShortcutPause, keyData)", StringComparison.Ordinal);
        // Position of the fixed plain-key switch in the player source. It is compared with the
        // custom-match position to prove that order.
        int playerFixedIndex = playerForm.IndexOf("switch (PlainKey(keyData))", StringComparison.Ordinal);
        // Key lookup must be layered as fixed, custom, then default. The legacy Ctrl+Up volume and
        // Shift+F10 menu keys apply only while no other action claims that key. The player must
        // also define and match a back action. The final two terms require the custom pause match
        // to appear before the fixed switch: custom at 500 and fixed at 900 passes, custom at -1
        // fails, and fixed at -1 fails because -1 is not greater.
        bool shortcutPriority = mainForm.Contains("private string? ShortcutActionForKey(Keys keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("FixedShortcutActionForKey(keys)", StringComparison.Ordinal) &&
            mainForm.Contains("CustomShortcutActionForKey(keys)", StringComparison.Ordinal) &&
            mainForm.Contains("DefaultShortcutActionForKey(keys)", StringComparison.Ordinal) &&
            mainForm.Contains("private bool IsLegacyVolumeUpShortcut(Keys keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("private bool IsLegacyVolumeDownShortcut(Keys keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("keyData == (Keys.Control | Keys.Up) && !IsShortcutKeyClaimedByDifferentAction(ShortcutVolumeUp, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("keyData == (Keys.Shift | Keys.F10) && !IsShortcutKeyClaimedByDifferentAction(ShortcutContextMenu, keyData)", StringComparison.Ordinal) &&
            mainForm.Contains("private static bool CanUseShortcutForAction(ShortcutDefinition definition, Keys keys, out string message)", StringComparison.Ordinal) &&
            mainForm.Contains("return ExecuteShortcutAction(ShortcutSwitchAudio);", StringComparison.Ordinal) &&
            mainForm.Contains("return IsPlayingActiveInternal();", StringComparison.Ordinal) &&
            playerForm.Contains("private const string ShortcutBack = \"back\";", StringComparison.Ordinal) &&
            playerForm.Contains("_shortcutMatches(ShortcutBack, keyData)", StringComparison.Ordinal) &&
            playerCustomIndex >= 0 &&
            playerFixedIndex > playerCustomIndex;
        // CamelCase naming lets the JSON keys shortcutSettings, actionId, keyData and global bind
        // to the PascalCase members.
        var shortcutOptions = new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
        var shortcutSettings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>("{\"shortcutSettings\":[{\"actionId\":\"switch_audio\",\"keyData\":114,\"global\":true}]}", shortcutOptions);
        // Passes only with exactly one entry whose three values all arrive. Global must read true,
        // which proves the JSON value overrides the record's false default. A null list makes
        // ?.Count compare as null, so the result is false rather than an exception.
        bool shortcutJson = shortcutSettings is not null &&
            shortcutSettings.ShortcutSettings?.Count == 1 &&
            shortcutSettings.ShortcutSettings[0].ActionId == "switch_audio" &&
            shortcutSettings.ShortcutSettings[0].KeyData == 114 &&
            shortcutSettings.ShortcutSettings[0].Global;
        // Unlike the other groups, this is a run-time check: it calls the form's static builder
        // instead of reading source text.
        string helpText = WinFormsMainForm.BuildHelpTextForTest();
        // The help text must describe the main navigation as a list and must not use the tab
        // wording. It must also mention F3, Esc minimising with background playback, the
        // Application key with Shift+F10, and the download folder option.
        bool helpText_ok = helpText.Contains("好追电脑版 - 使用帮助", StringComparison.Ordinal) &&
            helpText.Contains("以下为默认快捷键", StringComparison.Ordinal) &&
            helpText.Contains("主导航列表", StringComparison.Ordinal) &&
            !helpText.Contains("选项卡", StringComparison.Ordinal) &&
            helpText.Contains("回车打开视频后默认全屏播放", StringComparison.Ordinal) &&
            helpText.Contains("F3：切换音频输出设备", StringComparison.Ordinal) &&
            helpText.Contains("Esc：最小化并保持后台播放，可用Alt+Tab、任务栏或通知栏返回", StringComparison.Ordinal) &&
            helpText.Contains("Application（应用）键、Shift+F10", StringComparison.Ordinal) &&
            helpText.Contains("修改下载保存目录", StringComparison.Ordinal);
        // One line per group, so a failing run shows which group is False.
        Console.WriteLine($"shortcutModel={shortcutModel}");
        Console.WriteLine($"shortcutDefinitions={shortcutDefinitions}");
        Console.WriteLine($"shortcutSettingsUi={shortcutUi}");
        Console.WriteLine($"shortcutCaptureUi={shortcutCapture}");
        Console.WriteLine($"shortcutPersistence={shortcutPersistence}");
        Console.WriteLine($"shortcutGlobalHotKey={shortcutGlobal}");
        Console.WriteLine($"shortcutRouting={shortcutRouting}");
        Console.WriteLine($"shortcutPriority={shortcutPriority}");
        Console.WriteLine($"shortcutJson={shortcutJson}");
        Console.WriteLine($"helpText={helpText_ok}");
        // 18 is the failure code of this self-test; any single false group produces it.
        return shortcutModel && shortcutDefinitions && shortcutUi && shortcutCapture && shortcutPersistence &&
            shortcutGlobal && shortcutRouting && shortcutPriority && shortcutJson && helpText_ok
            ? 0
            : 18;
    }

    /// <summary>
    /// The class stands in several partial files: the found file and every file of its folder
    /// declaring a partial class of the file's name are read as one, leaving out files the project
    /// file above the folder removes from its build. "" when no path was found.
    /// </summary>
    private static string ReadClassSource(string? path)
    {
        // A null path means no candidate location existed. Returning "" lets callers' Contains
        // checks simply fail.
        if (path is null) return "";
        // The partial files are searched only in the same folder as the found file.
        var folder = Path.GetDirectoryName(path)!;
        // The project file is expected one level above the source folder. When it is absent,
        // removed stays "" and no file is excluded.
        var project = Path.Combine(folder, "..", "RenlaBex.csproj");
        var removed = File.Exists(project) ? File.ReadAllText(project) : "";
        // The file name without extension is taken as the class name and inserted into the pattern
        // unescaped. The trailing \b stops a longer class name, such as WinFormsMainFormHelper,
        // from matching WinFormsMainForm.
        var partial = new System.Text.RegularExpressions.Regex(@"\bpartial\s+class\s+" + Path.GetFileNameWithoutExtension(path) + @"\b");
        // && binds tighter than ||, so the found file is always included even if the project
        // removes it. Every other file needs both conditions: not removed, and a matching partial
        // declaration. The removal test matches only the literal Remove="src\Name.cs" form.
        // Ordinal sorting keeps the concatenation order stable, which keeps IndexOf comparisons on
        // the joined text reproducible. Each candidate is read once for the pattern test and again
        // for the result.
        return string.Concat(Directory.GetFiles(folder, "*.cs").OrderBy(file => file, StringComparer.Ordinal)
            .Where(file => file == path || !removed.Contains("Remove=\"src\\" + Path.GetFileName(file) + "\"", StringComparison.Ordinal) && partial.IsMatch(File.ReadAllText(file)))
            .Select(File.ReadAllText));
    }

    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can reuse the main form's
    /// source text.
    /// </summary>
    internal static string LoadWinFormsMainFormSource()
    {
        // Candidates are tried in order: a csharp_desktop subfolder of the working directory, the
        // working directory itself, the app base directory, then three levels above the base
        // directory. The first existing file wins, and later ones are never looked at.
        var winFormsPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "WinFormsMainForm.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "WinFormsMainForm.cs"),
                Path.Combine(AppContext.BaseDirectory, "WinFormsMainForm.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "WinFormsMainForm.cs"))
            }
            .FirstOrDefault(File.Exists);
        // Merging partial files means checks see the whole class, not just this one file.
        return ReadClassSource(winFormsPath);
    }

    private static string LoadCustomerSupportPagesSource()
    {
        // Same four-step candidate order as the main form loader.
        var customerSupportPagesPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "CustomerSupportPages.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "CustomerSupportPages.cs"),
                Path.Combine(AppContext.BaseDirectory, "CustomerSupportPages.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "CustomerSupportPages.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(customerSupportPagesPath);
    }

    private static string LoadWinFormsPlayerFormSource()
    {
        // Same four-step candidate order; the player class is merged from its partial files as
        // well.
        var playerFormPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "WinFormsPlayerForm.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "WinFormsPlayerForm.cs"),
                Path.Combine(AppContext.BaseDirectory, "WinFormsPlayerForm.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "WinFormsPlayerForm.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(playerFormPath);
    }

    private static string LoadModelsSource()
    {
        // Same four-step candidate order for the models file; ShortcutSetting and AppSettings are
        // checked in its text.
        var modelsPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "Models.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "Models.cs"),
                Path.Combine(AppContext.BaseDirectory, "Models.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Models.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(modelsPath);
    }

    private static string LoadHaozhuiClockCoreSource()
    {
        // Same candidate order, but the file name differs from the loader's name. ReadClassSource
        // then matches partial classes named after the file, not after the method.
        var clockPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "HaozhuiClockPolicy.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "HaozhuiClockPolicy.cs"),
                Path.Combine(AppContext.BaseDirectory, "HaozhuiClockPolicy.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "HaozhuiClockPolicy.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(clockPath);
    }

    private static string LoadMusicClientSource()
    {
        // Same four-step candidate order for the music client class.
        var musicClientPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "MusicClient.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "MusicClient.cs"),
                Path.Combine(AppContext.BaseDirectory, "MusicClient.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "MusicClient.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(musicClientPath);
    }


    private static string LoadVBusPublishingSource()
    {
        // Same four-step candidate order for the publishing class.
        var vbusPublishingPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "VBusPublishing.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "VBusPublishing.cs"),
                Path.Combine(AppContext.BaseDirectory, "VBusPublishing.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "VBusPublishing.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(vbusPublishingPath);
    }

    private static string LoadHaoZhuiApiClientSource()
    {
        // Same four-step candidate order for the API client class.
        var haoZhuiApiClientPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "HaoZhuiApiClient.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "HaoZhuiApiClient.cs"),
                Path.Combine(AppContext.BaseDirectory, "HaoZhuiApiClient.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "HaoZhuiApiClient.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(haoZhuiApiClientPath);
    }

    private static string LoadMusicServerSource()
    {
        // Five candidates walk up from the working directory and the base directory to a server
        // folder, some through a sibling folder named 好追安卓. The first existing one wins.
        var musicServerPath = new[]
            {
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "好追安卓", "server", "haozhui_api", "public", "index.php")),
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "好追安卓", "server", "haozhui_api", "public", "index.php")),
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "server", "haozhui_api", "public", "index.php")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "server", "haozhui_api", "public", "index.php")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "好追安卓", "server", "haozhui_api", "public", "index.php"))
            }
            .FirstOrDefault(File.Exists);
        // A PHP file is no C# class, so it is read whole without partial-file merging.
        return musicServerPath is null ? "" : File.ReadAllText(musicServerPath);
    }

    private static string LoadOnlineTvClientSource()
    {
        // Same four-step candidate order for the online TV client class.
        var onlineTvClientPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "OnlineTvClient.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "OnlineTvClient.cs"),
                Path.Combine(AppContext.BaseDirectory, "OnlineTvClient.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "OnlineTvClient.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(onlineTvClientPath);
    }

    private static string LoadDesktopLiveConfigSource()
    {
        // Only three candidates, all under server/haozhui_update.
        var configPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "server", "haozhui_update", "live_config.json"),
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "server", "haozhui_update", "live_config.json")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "server", "haozhui_update", "live_config.json"))
            }
            .FirstOrDefault(File.Exists);
        // Returned as raw JSON text, not parsed.
        return configPath is null ? "" : File.ReadAllText(configPath);
    }

    private static string LoadEpisodeDownloadServiceSource()
    {
        // Same four-step candidate order for the download service class.
        var downloadServicePath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "EpisodeDownloadService.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "EpisodeDownloadService.cs"),
                Path.Combine(AppContext.BaseDirectory, "EpisodeDownloadService.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "EpisodeDownloadService.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(downloadServicePath);
    }

    private static string LoadHHKanClientSource()
    {
        // Same four-step candidate order for the HHKan client class.
        var hhKanClientPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "HHKanClient.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "HHKanClient.cs"),
                Path.Combine(AppContext.BaseDirectory, "HHKanClient.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "HHKanClient.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(hhKanClientPath);
    }

    private static string LoadZheYinSpeechSource()
    {
        // Same four-step candidate order for the speech class.
        var zheYinSpeechPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "ZheYinSpeech.cs"),
                Path.Combine(Directory.GetCurrentDirectory(), "ZheYinSpeech.cs"),
                Path.Combine(AppContext.BaseDirectory, "ZheYinSpeech.cs"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "ZheYinSpeech.cs"))
            }
            .FirstOrDefault(File.Exists);
        return ReadClassSource(zheYinSpeechPath);
    }

    private static string LoadBuildScriptSource()
    {
        // Four candidates: working directory, its parent, base directory, and four levels above
        // the base directory.
        var buildScriptPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "build-csharp.ps1"),
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "build-csharp.ps1")),
                Path.Combine(AppContext.BaseDirectory, "build-csharp.ps1"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "build-csharp.ps1"))
            }
            .FirstOrDefault(File.Exists);
        // The script is read whole; "" if no candidate exists.
        return buildScriptPath is null ? "" : File.ReadAllText(buildScriptPath);
    }

    private static string LoadProjectSource()
    {
        // Unlike ReadClassSource, which always looks one level above the source folder, this
        // loader searches its own candidate list.
        var projectPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "csharp_desktop", "RenlaBex.csproj"),
                Path.Combine(Directory.GetCurrentDirectory(), "RenlaBex.csproj"),
                Path.Combine(AppContext.BaseDirectory, "RenlaBex.csproj"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "RenlaBex.csproj"))
            }
            .FirstOrDefault(File.Exists);
        // Whole project text; "" when none of the candidates exists.
        return projectPath is null ? "" : File.ReadAllText(projectPath);
    }

    private static string LoadInstallerScriptSource()
    {
        // Only three candidates, all under an installer folder.
        var scriptPath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "installer", "haozhui-desktop.iss"),
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "installer", "haozhui-desktop.iss")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "installer", "haozhui-desktop.iss"))
            }
            .FirstOrDefault(File.Exists);
        // Whole installer script text; "" when none of the candidates exists.
        return scriptPath is null ? "" : File.ReadAllText(scriptPath);
    }

    /// <summary>
    /// Shared by the text loader and the BOM check, so both look at the same file.
    /// </summary>
    private static string FindInstallerLanguageSourcePath()
    {
        var sourcePath = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "installer", "languages", "ChineseSimplified.isl"),
                Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "installer", "languages", "ChineseSimplified.isl")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "installer", "languages", "ChineseSimplified.isl"))
            }
            .FirstOrDefault(File.Exists);
        // "" instead of null, so callers test Length rather than null.
        return sourcePath ?? "";
    }

    private static string LoadInstallerLanguageSource()
    {
        var sourcePath = FindInstallerLanguageSourcePath();
        // An empty path means no file was found, so no read is attempted.
        return sourcePath.Length == 0 ? "" : File.ReadAllText(sourcePath);
    }

    /// <summary>
    /// Raw bytes are needed here because File.ReadAllText detects and strips a byte order mark,
    /// which would hide it.
    /// </summary>
    private static bool InstallerLanguageHasUtf8Bom()
    {
        var sourcePath = FindInstallerLanguageSourcePath();
        // A missing file counts as having no byte order mark.
        if (sourcePath.Length == 0)
        {
            return false;
        }
        var bytes = File.ReadAllBytes(sourcePath);
        // Tests for the UTF-8 byte order mark EF BB BF. The length test keeps files shorter than
        // three bytes, such as an empty file, from indexing out of range; those return false.
        return bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf;
    }
}
