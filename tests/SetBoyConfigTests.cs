/*
 * Drives SetBoyConfig's MainForm through reflection. The private static ConfigPath is pointed at a
 * temp file before each form is built, private controls are read and set by field name, and the
 * private save handler is invoked directly. ClosingMessageBoxes closes every other open form on a
 * 200 ms WinForms timer while the action runs. The timer ticks inside the modal box's message
 * loop, so the call returns instead of waiting for a user.
 */
using System.Reflection;
using MainForm = SetBoyConfig.MainForm;

namespace RenlaBex.Tests;

public class SetBoyConfigTests
{
    private static string ConfigPath
    {
        // ConfigPath is static, so it must be set before the form is constructed and reads the
        // file.
        get => (string)typeof(MainForm).GetField("ConfigPath", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        set => typeof(MainForm).GetField("ConfigPath", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);
    }

    private static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Runs an action that opens a message box, closing the box when it shows; returns how many
    /// boxes were closed.
    /// </summary>
    private static int ClosingMessageBoxes(MainForm form, Action action)
    {
        var closed = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // The forms are copied to an array first because closing one changes
            // Application.OpenForms during the loop. Any form other than the one tested is
            // counted, not only message boxes.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
            {
                open.Close();
                closed++;
            }
        };
        timer.Start();
        action();
        return closed;
    }

    [Fact]
    public void SaveChangesValuesInPlaceKeepingCommentsLineEndsAndEncoding()
    {
        var dir = Run.TempDir();
        ConfigPath = Path.Combine(dir, "byctrl.conf");
        var original = "# 保益读屏控制\r\nSpeak.UseSlave =  0\r\n# speak.slaveName = commented\r\nspeak.slaveName=reader\r\nanyKeyBreak = 1";
        File.WriteAllBytes(ConfigPath, [.. new UTF8Encoding(true).GetPreamble(), .. Encoding.UTF8.GetBytes(original)]);
        using var form = new MainForm();
        form.Show();
        // The file's value 0 shows as index 1, so index 2 should save 1.
        Assert.Equal(1, Field<ComboBox>(form, "comboBoxUseSlave").SelectedIndex);
        Assert.Equal("reader", Field<TextBox>(form, "textBoxSlaveName").Text);
        Field<ComboBox>(form, "comboBoxUseSlave").SelectedIndex = 2;
        // The surrounding spaces are meant to be trimmed on save.
        Field<TextBox>(form, "textBoxSlaveName").Text = " second ";

        var boxes = ClosingMessageBoxes(form, () => typeof(MainForm).GetMethod("buttonSave_Click", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [null, EventArgs.Empty]));

        // The save opens exactly one message box.
        Assert.Equal(1, boxes);
        var bytes = File.ReadAllBytes(ConfigPath);
        Assert.Equal(new UTF8Encoding(true).GetPreamble(), bytes.Take(3));
        // Key casing, the two spaces after "=", the commented line and CRLF ends all survive, and
        // only the values change. Keys missing from the file (speak.append, speak.allowBreak,
        // logPath) are appended with empty values after a new CRLF, since the original has no
        // final newline.
        Assert.Equal(
            "# 保益读屏控制\r\nSpeak.UseSlave =  1\r\n# speak.slaveName = commented\r\nspeak.slaveName=second\r\nanyKeyBreak = 1\r\nspeak.append = \r\nspeak.allowBreak = \r\nlogPath = ",
            Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        form.Close();
    }

    [Fact]
    public void SaveKeepsTheCommentsOfAFileInGbk()
    {
        // Code page 936 is GBK. The file has no BOM, so it must be rewritten in GBK for the
        // Chinese comment to read back unchanged.
        var gbk = Encoding.GetEncoding(936);
        ConfigPath = Path.Combine(Run.TempDir(), "byctrl.conf");
        File.WriteAllBytes(ConfigPath, gbk.GetBytes("# 保益读屏控制\r\nspeak.slaveName=reader"));
        using var form = new MainForm();
        form.Show();
        Field<TextBox>(form, "textBoxSlaveName").Text = "second";

        ClosingMessageBoxes(form, () => typeof(MainForm).GetMethod("buttonSave_Click", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [null, EventArgs.Empty]));

        // StartsWith is used because the missing keys are appended after these lines.
        Assert.StartsWith("# 保益读屏控制\r\nspeak.slaveName=second\r\n", gbk.GetString(File.ReadAllBytes(ConfigPath)));
        form.Close();
    }

    [Fact]
    public void MissingFileShowsTheErrorAndClosesTheForm()
    {
        ConfigPath = Path.Combine(Run.TempDir(), "byctrl.conf");
        using var form = new MainForm();
        var boxes = ClosingMessageBoxes(form, form.Show);
        // This gives the form a chance to finish closing before Visible is checked.
        Application.DoEvents();
        Assert.Equal(1, boxes);
        Assert.False(form.Visible);
        // A missing file is not created by showing the form.
        Assert.False(File.Exists(ConfigPath));
    }
}
