/*
 * Runs a console self-check of the desktop theme and returns 0 only when every named check passed,
 * otherwise 1. Each check prints "name=value" and folds its result into one shared flag, so every
 * check runs and any single false makes the whole run fail. It first repeats an initial-focus test
 * on a fresh form twenty times. It then tests dark-mode colours on a host form and on controls
 * added later, toggles the mode, and scans the assembly for forms. Auxiliary windows, the player,
 * two timer-driven modal prompts and the about dialog follow, and the original dark setting is
 * restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

internal static class DesktopThemeSelfCheck
{
    internal static int Run()
    {
        var passed = true;
        // The &= keeps a false result even when later checks pass.
        void Check(string name, bool value)
        {
            Console.WriteLine(name + "=" + value);
            passed &= value;
        }

        // The original setting is saved so the finally block can put it back.
        var originalDark = DesktopTheme.DarkMode;
        try
        {
            // Each of the twenty rounds builds a new form, so a focus order that only shows up now
            // and then fails at least one numbered check.
            for (var repeat = 0; repeat < 20; repeat++)
            {
                // The off-screen location keeps the window out of view while it is still really
                // shown and processing messages.
                using var page = new ThemedForm { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-10_000, -10_000) };
                // The close button is first in tab order and is set as ActiveControl, yet the
                // checks below pass only if the list gets focus first and is active before Shown
                // fires.
                var pageClose = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, TabIndex = 0 };
                var pageContent = new ListBox { Top = 40, TabIndex = 1 };
                pageContent.Items.Add("内容");
                page.Controls.AddRange([pageClose, pageContent]);
                page.CancelButton = pageClose;
                page.ActiveControl = pageClose;
                var focusedBeforeShown = false;
                var firstFocus = new List<string>();
                // GotFocus events are recorded in order, so firstFocus[0] is the first control
                // that ever received focus.
                pageClose.GotFocus += (_, _) => firstFocus.Add("close");
                pageContent.GotFocus += (_, _) => firstFocus.Add("content");
                page.Shown += (_, _) => focusedBeforeShown = page.ActiveControl == pageContent;
                page.Show();
                // Pumping messages lets Shown and the focus events run before the captured values
                // are checked.
                Application.DoEvents();
                Check("pageContentBeforeShown" + repeat, focusedBeforeShown);
                Check("pageNeverFocusesCloseFirst" + repeat, firstFocus.Count > 0 && firstFocus[0] == "content");
                page.Close();
            }

            // Dark mode is switched on before the host is created, so the colours checked next
            // come from the initial theming.
            DesktopTheme.SetDarkMode(true);
            using var host = new ThemedForm { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-10_000, -10_000) };
            var text = new TextBox { Text = "草稿", TabIndex = 0 };
            var list = new ListBox { Top = 40, TabIndex = 1 };
            list.Items.AddRange(["第一项", "第二项"]);
            // The text and selected index are compared again after the theme toggles to show that
            // state survives.
            list.SelectedIndex = 1;
            var menu = new ContextMenuStrip();
            var item = new ToolStripMenuItem("操作");
            item.DropDownItems.Add("已选择");
            menu.Items.Add(item);
            // The context menu is not a child control, so its colours are checked directly rather
            // than through EnumerateControls.
            list.ContextMenuStrip = menu;
            host.Controls.AddRange([text, list]);
            host.Show();
            text.Focus();
            // EnumerateControls includes the host itself, so the form background must match as
            // well.
            Check(
                "themeInitialControlsAndMenus",
                EnumerateControls(host).All(control => control.BackColor == DesktopTheme.Background && control.ForeColor == DesktopTheme.Foreground) &&
                menu.BackColor == DesktopTheme.Background && item.DropDown.BackColor == DesktopTheme.Background);
            // Added after Show and disabled, to check that later additions are themed and that
            // theming does not re-enable them.
            var late = new Button { Text = "后来添加", Top = 100, Enabled = false };
            host.Controls.Add(late);
            item.DropDownItems.Add("后来添加");
            Check("themeDynamicControlsAndItems", late.BackColor == DesktopTheme.Background && !late.Enabled && item.DropDownItems[1].BackColor == DesktopTheme.Background);
            DesktopTheme.SetDarkMode(false);
            // Light mode must give back system colours: Window for the text box and list, Control
            // for the button.
            Check("themeLightRestoresNativeColors", text.BackColor == SystemColors.Window && list.BackColor == SystemColors.Window && late.BackColor == SystemColors.Control);
            DesktopTheme.SetDarkMode(true);
            Check("themeTogglePreservesFocusAndState", host.ActiveControl == text && text.Text == "草稿" && list.SelectedIndex == 1 && !late.Enabled);
            // Every Form subclass in the assembly that holds WinFormsMainForm must derive from
            // ThemedForm. ThemedForm passes because it is assignable to itself.
            Check(
                "themeEveryApplicationFormUsesSharedBase",
                typeof(WinFormsMainForm).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Form))).All(t => typeof(ThemedForm).IsAssignableFrom(t)));

            // The session delegate returns null and the other delegate returns false.
            var account = new AiConversationAccount(
                new HaoZhuiApiClient(),
                _ => Task.FromResult<UserSession?>(null),
                () => false);
            // The delegates throw if they are ever invoked, so building these windows and creating
            // their handles must not call them.
            using var chat = new AiChatForm((_, _) => throw new InvalidOperationException("No network"), null, null, null);
            using var conversationList = new AiConversationListForm(account, null, null, null);
            using var recharge = new PaidChatWalletForm(account, null, null);
            using var points = new ManagerPointsForm(
                (_, _) => throw new InvalidOperationException("No network"),
                () => false,
                new PointsJournal(Path.Combine(Environment.CurrentDirectory, ".codex_test", "theme-never-saved.json")),
                null);
            using var musicRecognition = new MusicRecognitionForm(
                (_, _, _) => throw new InvalidOperationException("No network"),
                null,
                null);
            using var announcement = new AccessibleAnnouncementDialog("通知", "完整提示", false, null);
            foreach (System.Windows.Forms.Form auxiliary in new System.Windows.Forms.Form[]
            {
                chat,
                conversationList,
                recharge,
                points,
                musicRecognition,
                announcement
            })
            {
                // Reading Handle creates the window handle without showing the form, so
                // handle-time theming has run before the colours are compared.
                _ = auxiliary.Handle;
                Check(
                    "themeWindow_" + auxiliary.GetType().Name,
                    EnumerateControls(auxiliary).All(
                        control => control.BackColor == DesktopTheme.Background &&
                                   control.ForeColor == DesktopTheme.Foreground));
            }

            // Every callback is a stub, so the player can be built without side effects.
            using var player = new WinFormsPlayerForm(
                () => { },
                _ => { },
                _ => { },
                _ => { },
                () => { },
                () => { },
                _ => Task.CompletedTask,
                () => false,
                () => { },
                () => { },
                () => { },
                () => { },
                () => { },
                (_, _) => false,
                () => "1倍",
                null,
                null,
                null);
            _ = player.Handle;
            // The player is checked against a different rule: its background and every Panel
            // inside must be pure black while dark mode is on.
            Check(
                "themePlayerCanvasRemainsBlack",
                player.BackColor == System.Drawing.Color.Black &&
                EnumerateControls(player).OfType<System.Windows.Forms.Panel>().All(
                    panel => panel.BackColor == System.Drawing.Color.Black));

            // ThemedMessageBox.Show blocks, but this timer ticks on the UI thread inside the modal
            // loop. The handler returns until a form with the matching title is open, then
            // inspects and dismisses it.
            using var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "安全确认自检") is not { } prompt)
                    return;
                timer.Stop();
                // Single throws unless exactly one TextBox exists. The catch block then records a
                // failure.
                var body = EnumerateControls(prompt).OfType<TextBox>().Single();
                Check(
                    "themePromptReadableScrollableAndIcon",
                    body.Text.Length == 20_000 && body.ReadOnly && body.ScrollBars == ScrollBars.Vertical &&
                    body.BackColor == DesktopTheme.Background &&
                    EnumerateControls(prompt).OfType<PictureBox>().Single().Image != null);
                // With YesNo and Button2 as the default, Enter and Escape must both map to No.
                Check(
                    "themePromptDefaultNoAndEscape",
                    prompt.AcceptButton is Button { DialogResult: DialogResult.No } &&
                    prompt.CancelButton is Button { DialogResult: DialogResult.No });
                // Calling the protected ProcessDialogKey with Escape acts like a key press and
                // closes the prompt through its CancelButton, so Show can return.
                typeof(Form)
                    .GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(prompt, [Keys.Escape]);
            };
            timer.Start();
            Check(
                "themePromptNoPreserved",
                ThemedMessageBox.Show(
                    host,
                    new string('字', 20_000),
                    "安全确认自检",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.No);
            // This repeats the pattern for OKCancel, where Escape and the default must both give
            // Cancel.
            using var cancelTimer = new System.Windows.Forms.Timer { Interval = 20 };
            cancelTimer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "取消自检") is not { } prompt)
                    return;
                cancelTimer.Stop();
                Check(
                    "themePromptDefaultCancel",
                    prompt.AcceptButton is Button { DialogResult: DialogResult.Cancel } &&
                    prompt.CancelButton is Button { DialogResult: DialogResult.Cancel });
                typeof(Form)
                    .GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(prompt, [Keys.Escape]);
            };
            cancelTimer.Start();
            Check(
                "themePromptEscapeCancels",
                ThemedMessageBox.Show(
                    host,
                    "不执行操作",
                    "取消自检",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Cancel);
            // The main form is built over a local store in a test subdirectory and is never shown.
            // It is only used to open its about dialog.
            using var aboutForm = new WinFormsMainForm(new LocalDataStore(
                Path.Combine(Environment.CurrentDirectory, ".codex_test")));
            DesktopTheme.SetDarkMode(true);
            // A second handler is added to the stopped timer. The first handler stays subscribed
            // but returns early because no prompt with its title is open any more.
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "关于本软件") is not { } about)
                    return;
                timer.Stop();
                var link = EnumerateControls(about)
                    .OfType<Button>()
                    .Single(control => control.Text == "点击进入好追官网");
                Check(
                    "themeAboutWebsiteAccessible",
                    link.AccessibleName == link.Text && link.TabStop &&
                    link.BackColor == DesktopTheme.Background);
                // An 18-point font in a 360×400 client area must leave the about form scrollable,
                // with each auto-sized button at least as tall as its preferred height.
                about.Font = new System.Drawing.Font(about.Font.FontFamily, 18);
                Application.DoEvents();
                about.MinimumSize = new System.Drawing.Size(340, 300);
                about.ClientSize = new System.Drawing.Size(360, 400);
                Application.DoEvents();
                about.PerformLayout();
                Check(
                    "aboutLargeFontCanScrollAndButtonsFit",
                    about.AutoScroll && EnumerateControls(about).OfType<Button>().All(button =>
                        button.AutoSize && button.Height >=
                            button.GetPreferredSize(new System.Drawing.Size(button.Width, 0)).Height));
                // With a client width of 360, the link must be at least 260 wide.
                Check(
                    "aboutActionsUseAvailableWidth",
                    link.Width >= about.ClientSize.Width - 100);
                // Renders the dialog in both modes and saves PNGs to the test subdirectory. The
                // loop ends in light mode, which the finally block later overrides.
                foreach (var dark in new[] { true, false })
                {
                    DesktopTheme.SetDarkMode(dark);
                    using var bitmap = new Bitmap(about.Width, about.Height);
                    about.DrawToBitmap(bitmap, new Rectangle(Point.Empty, about.Size));
                    bitmap.Save(Path.Combine(Environment.CurrentDirectory, ".codex_test",
                        dark ? "about-large-dark.png" : "about-large-light.png"));
                }
                about.Close();
            };
            timer.Start();
            // Opens the about dialog through the private ShowAboutDialog. The timer handler above
            // finds it by title, checks it and closes it.
            aboutForm.GetType().GetMethod("ShowAboutDialog", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(aboutForm, null);
            host.Close();
        }
        catch (Exception exception)
        {
            // Any exception is printed and counted as a failure.
            Console.WriteLine(exception);
            passed = false;
        }
        finally
        {
            DesktopTheme.SetDarkMode(originalDark);
        }

        return passed ? 0 : 1;
    }

    /// <summary>
    /// Yields the root first, then every descendant depth-first. Evaluation is lazy, so controls
    /// added before enumeration are included.
    /// </summary>
    internal static IEnumerable<Control> EnumerateControls(Control root)
    {
        return new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(EnumerateControls));
    }

}
