/*
 * Runs an in-process keyboard and accessibility self-check of the main window's menu bar. Run
 * builds the form and then blocks in Application.Run; once the form is shown, an async handler
 * reaches private members by reflection, drives the menu with synthesized key messages and
 * accessibility calls, and prints one name=bool line per check. Any failed check or thrown
 * exception clears the shared passed flag, and the handler then disposes the form and exits the
 * message loop so that Run can map the flag to exit code 0 or 1. The checks run in sequence, and
 * each relies on the menu state the previous one left.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace RenlaBex;

internal static class AltMenuSelfCheck
{
    /// <summary>
    /// UI Automation pattern and property ids, converted at runtime to whatever enum type the
    /// private accessibility methods take.
    /// </summary>
    private const int InvokePatternId = 10000;
    private const int ExpandCollapsePatternId = 10005;
    private const int IsEnabledPropertyId = 30010;
    private const int WmKeyDown = 0x0100;

    /// <summary>
    /// Returns 0 when every reported check passed and 1 otherwise, after the message loop ends.
    /// </summary>
    internal static int Run()
    {
        WinFormsMainForm form = new();
        try
        {
            form.PrepareForSmokeTest();
            // Runs outside the handler's catch, so a renamed field surfaces as a
            // NullReferenceException thrown from Run itself.
            MenuStrip menu = (MenuStrip)typeof(WinFormsMainForm).GetField("_mainMenu",
                BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            // Captured by the Shown handler and by Report; it is only ever cleared, so a single
            // failure fails the whole run.
            bool passed = true;
            form.Shown += async (_, _) =>
            {
                try
                {
                    // Yields for 100 ms so the checks run after the Shown event has returned.
                    await Task.Delay(100);
                    form.GetType().GetMethod("FocusTabsForReader", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
                    Console.WriteLine("keyboardTestMode=InProcessPreprocessing; physical keyboard and screen reader not tested");
                    // Items are read by position, so the bar must hold exactly these three
                    // top-level entries in this order, as the accessible-name check below also
                    // requires.
                    var file = (ToolStripMenuItem)menu.Items[0];
                    var playback = (ToolStripMenuItem)menu.Items[1];
                    var about = (ToolStripMenuItem)menu.Items[2];
                    // Looks up a non-public instance method by name on the target's runtime type;
                    // a failed lookup throws and is caught below as a run failure.
                    static object Invoke(object target, string method, params object[] args) =>
                        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args)!;
                    object? Main(string name) => typeof(WinFormsMainForm).GetMethod(name,
                        BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
                    void Report(string name, bool ok)
                    {
                        Console.WriteLine(name + "=" + ok);
                        passed &= ok;
                    }
                    // IsPatternSupported takes an enum parameter, so the raw id is first converted
                    // to that parameter's enum type.
                    bool Pattern(AccessibleObject accessible, int id)
                    {
                        MethodInfo method = accessible.GetType().GetMethod("IsPatternSupported",
                            BindingFlags.Instance | BindingFlags.NonPublic)!;
                        object value = Enum.ToObject(method.GetParameters()[0].ParameterType, id);
                        return (bool)method.Invoke(accessible, [value])!;
                    }

                    AccessibleObject native = menu.AccessibilityObject;
                    Report("nativeMenuChildrenExposed", native.GetChildCount() is 3
                        && native.GetChild(0) is { Role: AccessibleRole.MenuItem });
                    Console.WriteLine("menuAccessibleChildren=" + native.GetChildCount());
                    // Passes only when the menu's accessibility object comes from the WinForms
                    // assembly itself.
                    Report("nativeMenuProvider",
                        native.GetType().Assembly == typeof(MenuStrip).Assembly);
                    Report("submenuExpandCollapsePattern",
                        Pattern(file.AccessibilityObject, ExpandCollapsePatternId));
                    Report("commandInvokePattern",
                        Pattern(file.DropDownItems[0].AccessibilityObject, InvokePatternId));
                    Report("menuSemanticNames", menu.Items.Cast<ToolStripItem>().Select(item => item.AccessibleName)
                        .SequenceEqual(["文件", "播放控制", "关于"]));
                    // Enters the menu as the menu key would; the checks that follow expect File to
                    // be selected and the form to report its main menu as active.
                    Invoke(menu, "OnMenuKey");
                    Report("nativeMenuEntrySelectsFile", file.Selected && (bool)Main("IsMainMenuActive")!);
                    Report("nativeMenuAccessibleFocusedItem",
                        native.GetFocused()?.Name == file.AccessibilityObject.Name);

                    // For each key, offers a WM_KEYDOWN message to the form's ProcessCmdKey first;
                    // only if the form returns false does the key go to ProcessDialogKey on the
                    // open drop-down, or on the bar when none is open. The 30 ms pause after each
                    // key lets the UI settle before the next one.
                    async Task Send(params Keys[] keys)
                    {
                        foreach (Keys key in keys)
                        {
                            ToolStrip? active = menu.Items.OfType<ToolStripMenuItem>()
                                .FirstOrDefault(item => item.DropDown.Visible)?.DropDown;
                            active ??= menu;
                            object result = Invoke(form, "ProcessCmdKey", Message.Create(
                                form.Handle, WmKeyDown, (IntPtr)(int)key, IntPtr.Zero), key);
                            if (!(bool)result)
                            {
                                Invoke(active, "ProcessDialogKey", key);
                            }
                            await Task.Delay(30);
                        }
                    }
                    // Right moves File to Playback and then to About; two Lefts return to File,
                    // and Down must open its drop-down with the first item selected.
                    await Send(Keys.Right);
                    Report("rightSelectsPlayback", playback.Selected);
                    await Send(Keys.Right);
                    Report("rightSelectsAbout", about.Selected);
                    await Send(Keys.Left, Keys.Left, Keys.Down);
                    Report("downOpensFile", file.DropDown.Visible && file.DropDownItems[0].Selected);
                    Report("fileItemsAccessible",
                        file.DropDownItems[0].AccessibilityObject.Name == "网络对时"
                        && file.DropDownItems[0].AccessibilityObject.Role == AccessibleRole.MenuItem
                        && file.DropDownItems[1].AccessibilityObject.Name == "公告栏"
                        && file.DropDownItems[2].AccessibilityObject.Name == "退出软件");
                    // Down on the announcement and exit items must only move the selection;
                    // form.IsDisposed staying false shows that exit was not run.
                    await Send(Keys.Down);
                    Report("downSelectsAnnouncementWithoutInvoking",
                        file.DropDownItems[1].Selected && !form.IsDisposed);
                    await Send(Keys.Down);
                    Report("downSelectsExitWithoutInvoking",
                        file.DropDownItems[2].Selected && !form.IsDisposed);
                    // Up then Escape must close just the drop-down while leaving the form visible
                    // and not minimized; a second Escape must leave the menu so that accessible
                    // focus reports null.
                    await Send(Keys.Up, Keys.Escape);
                    Report("escapeClosesSubmenuOnly", !file.DropDown.Visible && form.Visible
                        && form.WindowState != FormWindowState.Minimized);
                    await Send(Keys.Escape);
                    Report("escapeReturnsContent",
                        !(bool)Main("IsMainMenuActive")! && form.Visible);
                    Report("closedMenuDoesNotReportFocus", native.GetFocused() is null);
                    Invoke(menu, "OnMenuKey");
                    Report("nativeMenuKeyEntry", (bool)Main("IsMainMenuActive")!);
                    // Leaves the menu again so that the modifier checks start from the content
                    // area.
                    await Send(Keys.Escape);
                    // A modified Alt does not open the menu.
                    foreach (Keys modifier in new Keys[] { Keys.Control, Keys.Shift })
                    {
                        // Ctrl+Alt and Shift+Alt press-and-release pairs must not activate the
                        // menu; the Escape after each one resets the state if they did.
                        Invoke(form, "OnKeyDown", new KeyEventArgs(modifier | Keys.Menu | Keys.Alt));
                        Invoke(form, "OnKeyUp", new KeyEventArgs(modifier | Keys.Menu));
                        Report("modifiedAltDoesNotOpenMenu_" + modifier,
                            !(bool)Main("IsMainMenuActive")!);
                        await Send(Keys.Escape);
                    }
                    // With Alt held down, Alt+F is sent and the mnemonic is also given directly to
                    // File before Alt is released; File's drop-down must open, and two Escapes
                    // then close it and leave the menu.
                    Invoke(form, "OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Menu));
                    await Send(Keys.Alt | Keys.F);
                    Invoke(file, "ProcessMnemonic", 'f');
                    Invoke(form, "OnKeyUp", new KeyEventArgs(Keys.Menu));
                    Report("nativeFileMnemonicExpandsFile", file.DropDown.Visible);
                    await Send(Keys.Escape, Keys.Escape);

                    Invoke(menu, "OnMenuKey");
                    System.Reflection.FieldInfo backend = typeof(WinFormsMainForm)
                        .GetField("_playerBackend", BindingFlags.NonPublic | BindingFlags.Instance)!;
                    System.Reflection.FieldInfo alias = typeof(WinFormsMainForm)
                        .GetField("_nativeMediaAlias", BindingFlags.NonPublic | BindingFlags.Instance)!;
                    // Forcing the native backend with an alias that names no media lets a Space
                    // reaching playback flip _paused; the finally clears both fields even if Send
                    // throws.
                    backend.SetValue(form, "native");
                    alias.SetValue(form, "haozhui_menu_selfcheck_no_media");
                    try
                    {
                        await Send(Keys.Space);
                        Report("menuSpaceDoesNotPausePlayback",
                            !(bool)typeof(WinFormsMainForm)
                                .GetField("_paused", BindingFlags.NonPublic | BindingFlags.Instance)!
                                .GetValue(form)!);
                    }
                    finally
                    {
                        backend.SetValue(form, "");
                        alias.SetValue(form, "");
                    }

                    // The drop-down is shown first so the disabled item's accessibility object is
                    // queried while it is visible.
                    file.ShowDropDown();
                    file.DropDownItems[0].Enabled = false;
                    AccessibleObject disabled = file.DropDownItems[0].AccessibilityObject;
                    var getValue = disabled.GetType().GetMethod("GetPropertyValue",
                        BindingFlags.NonPublic | BindingFlags.Instance)!;
                    // GetPropertyValue likewise takes an enum, so the id is converted to its
                    // parameter type; `enabled is false` fails on null as well as on true.
                    object? enabled = getValue.Invoke(disabled, [
                        Enum.ToObject(getValue.GetParameters()[0].ParameterType, IsEnabledPropertyId)
                    ]);
                    Report("disabledCommandExposesUiaDisabled", enabled is false);
                    var fileItem = file.DropDownItems[0];
                    bool invoked = false;
                    fileItem.Click += (_, _) => invoked = true;
                    // Stays set through the disabled and Enter checks and is cleared only at the
                    // end of the sequence.
                    typeof(WinFormsMainForm).GetField("_networkTimeSyncBusy",
                        BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, true);
                    disabled.DoDefaultAction();
                    Report("disabledCommandCannotInvoke", !invoked);
                    // Once re-enabled and selected, Enter must raise Click, close the drop-down
                    // and return focus to the current main navigation button.
                    fileItem.Enabled = true;
                    fileItem.Select();
                    await Send(Keys.Enter);
                    Report("enterInvokesSelectedCommand", invoked && !file.DropDown.Visible);
                    Report("commandRestoresContentActiveControl",
                        form.ActiveControl == Main("CurrentMainNavigationButton"));
                    typeof(WinFormsMainForm).GetField("_networkTimeSyncBusy",
                        BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, false);
                }
                catch (Exception failure)
                {
                    // GetBaseException prints the innermost cause, since reflection wraps failures
                    // in TargetInvocationException.
                    Console.WriteLine("altMenuRuntimeError=" + failure.GetBaseException().Message);
                    passed = false;
                }
                finally
                {
                    // Runs even after a failure, so Application.Run below always returns instead
                    // of leaving the window open.
                    form.Dispose();
                    Application.ExitThread();
                }
            };
            Application.Run(form);
            return passed ? 0 : 1;
        }
        finally
        {
            form?.Dispose();
        }
    }
}
