using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenlaBex;

/// <summary>
/// The main page look: controls are marked with a role once, and DesktopTheme.Apply calls Apply
/// after its own colours, so a marked control keeps its role's colours in light, dark and high
/// contrast. Unmarked controls are left as DesktopTheme made them.
/// </summary>
internal static class MainPageStyle
{
    internal enum Role { Page, Action, Primary, Secondary, Surface, Heading }

    /// <summary>Weakly keyed, so disposed controls are not kept alive by their mark.</summary>
    private static readonly ConditionalWeakTable<Control, object> Roles = new();
    private static readonly Lazy<float> ScreenDpi = new(() =>
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return graphics.DpiX > 0 ? graphics.DpiX : 96f;
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException)
        {
            return 96f;
        }
    });

    private static bool HighContrast => SystemInformation.HighContrast;

    internal static Color Surface => HighContrast ? SystemColors.Window : DesktopTheme.UseDark ? DesktopTheme.Background : SystemColors.Window;
    internal static Color Text => HighContrast ? SystemColors.WindowText : DesktopTheme.UseDark ? DesktopTheme.Foreground : SystemColors.WindowText;
    internal static Color Muted => HighContrast ? SystemColors.WindowText : DesktopTheme.UseDark ? Color.FromArgb(190, 190, 190) : Color.FromArgb(96, 96, 96);
    internal static Color Accent => HighContrast ? SystemColors.Highlight : DesktopTheme.UseDark ? Color.FromArgb(96, 170, 255) : Color.FromArgb(0, 95, 184);
    internal static Color Selection => HighContrast ? SystemColors.Highlight : Color.FromArgb(0, 95, 184);
    internal static Color SelectedText => HighContrast ? SystemColors.HighlightText : Color.White;
    internal static Color Border => HighContrast ? SystemColors.WindowText : DesktopTheme.UseDark ? Color.FromArgb(64, 64, 64) : Color.FromArgb(224, 224, 224);
    /// <summary>The navigation band sits one shade off the page.</summary>
    private static Color Band => DesktopTheme.UseDark ? Color.FromArgb(43, 43, 43) : Color.FromArgb(243, 243, 243);

    /// <summary>Scales a length given at 96 DPI to the screen's DPI; for example 20 gives 30 at 144 DPI.</summary>
    internal static int Dp(Control control, int value) => (int)Math.Round(value * ScreenDpi.Value / 96f);

    internal static void Mark(Control control, Role role)
    {
        Roles.Remove(control);
        Roles.Add(control, role);
        Apply(control);
    }

    internal static void Apply(Control control)
    {
        if (control.IsDisposed || !Roles.TryGetValue(control, out var mark) || HighContrast) return;
        switch ((Role)mark)
        {
            case Role.Page:
                control.BackColor = Surface;
                control.ForeColor = Text;
                break;
            case Role.Surface:
                control.BackColor = Band;
                control.ForeColor = Text;
                break;
            case Role.Heading:
                control.ForeColor = Text;
                break;
            case Role.Secondary:
                control.ForeColor = Muted;
                break;
            case Role.Primary:
                // A system-drawn face ignores BackColor, so the accent needs the plain face.
                if (control is ButtonBase primary) primary.UseVisualStyleBackColor = false;
                control.BackColor = Selection;
                control.ForeColor = SelectedText;
                break;
            case Role.Action:
                control.ForeColor = Text;
                break;
        }
    }

    /// <summary>
    /// Lays out the search dialog: keyword box and search button on a top bar whose box takes the
    /// free width, the history list filling the middle, and the clear button at the bottom. Tab
    /// order follows that reading order.
    /// </summary>
    internal static void SearchDialog(Form dialog, TextBox input, Button search, Button clear, ListBox history)
    {
        var bar = new ResponsiveToolbar { ElasticControl = input, Padding = new Padding(Dp(dialog, 8)), TabIndex = 0 };
        input.TabIndex = 0;
        search.TabIndex = 1;
        search.AutoSize = true;
        bar.Controls.AddRange([input, search]);
        history.Dock = DockStyle.Fill;
        history.TabIndex = 1;
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(Dp(dialog, 8)),
            TabIndex = 2
        };
        clear.AutoSize = true;
        actions.Controls.Add(clear);
        // Docked controls are laid out from the last added backwards: the bar takes the top, the
        // actions the bottom, and the list fills what is left.
        dialog.Controls.AddRange([history, actions, bar]);
        Mark(dialog, Role.Page);
        Mark(search, Role.Primary);
        Mark(clear, Role.Action);
    }
}
