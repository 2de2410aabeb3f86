/*
 * Copies a note label's text into its setting's accessible description and names the label with
 * the title prefixed, reapplying both on every text change; empty text gives an empty name.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenlaBex;

internal static class SettingsAccessibility
{
    /// <summary>Expose the visual explanation as the setting's own accessible description.</summary>
    internal static void Bind(Control setting, Label note, string title)
    {
        setting.AccessibleDescription = note.Text;
        note.AccessibleRole = AccessibleRole.StaticText;
        note.AccessibleName = string.IsNullOrEmpty(note.Text) ? "" : title + "：" + note.Text;
        note.TextChanged += (_, _) =>
        {
            setting.AccessibleDescription = note.Text;
            note.AccessibleName = string.IsNullOrEmpty(note.Text) ? "" : title + "：" + note.Text;
        };
    }
}
