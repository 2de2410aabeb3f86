/*
 * Applies a dark or light color scheme across WinForms controls and restores each control's own
 * colors when dark mode is turned off. SetDarkMode records the choice and re-themes every open
 * form, and Apply then walks each control tree recursively. On its first visit to a control, Apply
 * saves the control's original colors and hooks events so that controls, menus and items added
 * later get themed too. Tool strips get a custom renderer whose color table matches the dark
 * background, and the window frame and progress bars are themed through native calls.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace RenlaBex;
internal static class DesktopTheme {
    /// <summary>
    /// Weak keys keep this table from holding controls alive. An entry also marks that a control's
    /// event hooks are already attached, so they are added only once.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, OriginalColors> Originals = new();
    private static readonly ToolStripRenderer DarkRenderer = new DarkMenuRenderer();
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window,
        int attribute,
        ref int value,
        int size
    );
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr window, string? subAppName, string? subIdList);
    internal static bool DarkMode { get; private set; }
    /// <summary>
    /// High contrast always wins over the dark preference, so every dark color below falls back to
    /// system colors.
    /// </summary>
    internal static bool UseDark => DarkMode && !SystemInformation.HighContrast;
    internal static Color Background => UseDark ? Color.FromArgb(32, 32, 32) : SystemColors.Control;
    internal static Color Foreground => UseDark ? Color.White : SystemColors.ControlText;
    internal static void SetDarkMode(bool dark) {
        DarkMode = dark;
        // Copies the open forms into an array so the loop works on a fixed list.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) {
            Apply(form);
        }
    }
    /// <summary>
    /// Safe to call repeatedly on the same control: the first call saves its colors and wires its
    /// events, and later calls only recolor it.
    /// </summary>
    internal static void Apply(Control control) {
        if (control.IsDisposed) {
            return;
        }

        if (!Originals.TryGetValue(control, out var originals)) {
            originals = new OriginalColors(control);
            Originals.Add(control, originals);
            control.ControlAdded += (_, e) => {
                if (e.Control is { } added) {
                    Apply(added);
                }
            };
            control.ContextMenuStripChanged += (_, _) => {
                if (control.ContextMenuStrip is { } menu) {
                    Apply(menu);
                }
            };
            if (control is ProgressBar) {
                // The native theme call below needs a window handle, so progress bars are themed
                // again once their handle exists.
                control.HandleCreated += (_, _) => Apply(control);
            }
            if (control is ToolStrip strip) {
                strip.ItemAdded += (_, e) => ApplyItem(e.Item);
                if (strip is ToolStripDropDown dropDown) {
                    MenuBackNavigation.Attach(dropDown);
                    // Re-themes each time the drop-down opens, which also picks up items whose
                    // state changed since the last pass.
                    dropDown.Opening += (_, _) => Apply(dropDown);
                }
            }
        }
        // Controls inside a WinFormsPlayerForm keep their colors unless they are tool strips,
        // although their children, menus and tool strip renderer are still handled below.
        if (control is ToolStrip || control.FindForm() is not WinFormsPlayerForm) {
            control.BackColor = UseDark
                ? Background
                : SystemInformation.HighContrast
                    ? SystemColors.Control
                    : originals.Back;
            control.ForeColor = UseDark
                ? Foreground
                : SystemInformation.HighContrast
                    ? SystemColors.ControlText
                    : originals.Fore;
            if (control is ButtonBase button) {
                button.UseVisualStyleBackColor = !UseDark;
            }
            MainPageStyle.Apply(control);
        }
        if (control is ToolStrip toolStrip) {
            toolStrip.Renderer = UseDark ? DarkRenderer : new ToolStripSystemRenderer();
            foreach (ToolStripItem item in toolStrip.Items) {
                ApplyItem(item);
            }
        }
        if (control.ContextMenuStrip is { } contextMenu) {
            Apply(contextMenu);
        }
        if (control is ProgressBar bar && control.IsHandleCreated) {
            // In dark mode, a non-marquee bar gets empty theme names, which turns off its visual
            // style. In every other case, null names restore the default theme.
            var marquee = UseDark && bar.Style != ProgressBarStyle.Marquee;
            SetWindowTheme(control.Handle, marquee ? "" : null, marquee ? "" : null);
        }
        foreach (Control child in control.Controls) {
            Apply(child);
        }
        if (control is Form form && form.IsHandleCreated) {
            var dark = UseDark ? 1 : 0;
            // Sets DWM attribute 20 on the form's window to 1 in dark mode and 0 otherwise.
            DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
        }
        control.Invalidate();
    }
    private static void ApplyItem(ToolStripItem item) {
        item.BackColor = Background;
        item.ForeColor = Foreground;
        if (item is ToolStripDropDownItem { DropDown: { } dropDown }) {
            Apply(dropDown);
        }
    }
    private sealed class OriginalColors {
        internal readonly Color Back;
        internal readonly Color Fore;
        public OriginalColors(Control control) {
            // ShouldSerializeValue is true only when the color was set on the control itself.
            // Otherwise the system default is stored: Window for text boxes and list controls, and
            // Control for everything else.
            Back = TypeDescriptor.GetProperties(control)["BackColor"]?.ShouldSerializeValue(control) == true
                ? control.BackColor
                : control is TextBoxBase or ListControl ? SystemColors.Window : SystemColors.Control;
            Fore = TypeDescriptor.GetProperties(control)["ForeColor"]?.ShouldSerializeValue(control) == true
                ? control.ForeColor
                : SystemColors.ControlText;
        }
    }
    private sealed class DarkMenuRenderer() : ToolStripProfessionalRenderer(new DarkColors()) {
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
            // Arrows are white on enabled items, or when there is no item, and GrayText on
            // disabled items.
            e.ArrowColor = e.Item?.Enabled ?? true ? Color.White : SystemColors.GrayText;
            base.OnRenderArrow(e);
        }
    }
    private sealed class DarkColors : ProfessionalColorTable {
        /// <summary>
        /// Uses the same gray as DesktopTheme.Background, so menus blend with the themed controls.
        /// </summary>
        private static Color Back => Color.FromArgb(32, 32, 32);
        private static Color Selected => Color.FromArgb(64, 64, 64);
        public override Color ToolStripDropDownBackground => Back;
        public override Color ToolStripGradientBegin => Back;
        public override Color ToolStripGradientMiddle => Back;
        public override Color ToolStripGradientEnd => Back;
        public override Color MenuStripGradientBegin => Back;
        public override Color MenuStripGradientEnd => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuItemSelected => Selected;
        public override Color MenuItemSelectedGradientBegin => Selected;
        public override Color MenuItemSelectedGradientEnd => Selected;
        public override Color MenuItemPressedGradientBegin => Selected;
        public override Color MenuItemPressedGradientMiddle => Selected;
        public override Color MenuItemPressedGradientEnd => Selected;
        public override Color MenuBorder => Color.Gray;
        public override Color MenuItemBorder => Color.Gray;
        public override Color CheckBackground => Selected;
        public override Color CheckSelectedBackground => Selected;
        public override Color CheckPressedBackground => Selected;
        public override Color SeparatorDark => Color.Gray;
        public override Color SeparatorLight => Color.Gray;
    }
}
