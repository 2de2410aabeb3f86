/*
 * Shows a CommandKeyForm modally and feeds it key-down messages from a WinForms timer. The test
 * checks that the handler given to SetCommandKeyHandler sees command keys before the form acts on
 * them, and that Escape reaches CancelButton only when the handler returns false.
 */
namespace RenlaBex.Tests;

public class CommandKeyFormTests
{
    [Fact]
    public void CommandKeysReachTheHandlerFirstAndEscapeClosesOnlyWhenTheHandlerLeavesIt()
    {
        using var dialog = new CommandKeyForm { Text = "按键自检", ShowInTaskbar = false };
        var input = new TextBox { TabIndex = 0 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Top = 40, TabIndex = 1 };
        dialog.Controls.AddRange([input, cancel]);
        dialog.CancelButton = cancel;
        var seen = new List<Keys>();
        var busy = true;
        // Claims F5, and Escape while busy; everything else takes the normal route.
        dialog.SetCommandKeyHandler(keys =>
        {
            seen.Add(keys);
            // && binds tighter than ||, so F5 is claimed every time and Escape only while busy is
            // true.
            return keys == Keys.F5 || keys == Keys.Escape && busy;
        });
        var stillOpenWhileBusy = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        var step = 0;
        // Ticks run inside ShowDialog's message loop, one step every 50 ms. The first step sends
        // F5 and then Escape while busy; the second sends Escape after busy is cleared, which
        // should close the dialog as Cancel.
        timer.Tick += (_, _) =>
        {
            switch (step++)
            {
                case 0: input.Focus(); Press(input, Keys.F5); Press(input, Keys.Escape); break;
                case 1: stillOpenWhileBusy = dialog.Visible; busy = false; Press(input, Keys.Escape); break;
                // Only reached when Escape did not close the dialog.
                default: timer.Stop(); dialog.DialogResult = DialogResult.Abort; break;
            }
        };
        timer.Start();
        var result = dialog.ShowDialog();
        timer.Stop();
        Assert.True(stillOpenWhileBusy);
        Assert.Equal(DialogResult.Cancel, result);
        Assert.Equal([Keys.F5, Keys.Escape, Keys.Escape], seen);
    }

    /// <summary>A key press as the message loop hands it to the focused control.</summary>
    private static void Press(Control target, Keys key)
    {
        // 0x100 is WM_KEYDOWN, with the key code as wParam and no lParam data.
        var message = Message.Create(target.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero);
        target.PreProcessMessage(ref message);
    }
}
