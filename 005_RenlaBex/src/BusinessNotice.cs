/*
 * Routes status text and spoken notifications from any control to the main window, found by
 * walking its form's owner chain. Nothing happens when no owner is the main form.
 */
using System.Windows.Forms;

namespace RenlaBex;

internal static class BusinessNotice
{
    internal static void Status(Control control, string text)
    {
        // Skipping unchanged text keeps a repeated status from being spoken again.
        if (control.IsDisposed || control.Disposing || control.Text == text) return;
        control.Text = text;
        Speak(control, text);
    }

    internal static void Speak(Control control, string text)
    {
        var form = control.FindForm();
        // Needs a live form with a handle. The form itself is passed so that Cancel can later stop
        // speech for it.
        if (form is null || form.IsDisposed || !form.IsHandleCreated) return;
        for (var owner = form; owner is not null; owner = owner.Owner)
            if (owner is WinFormsMainForm main)
            {
                main.SpeakNotification(text, form);
                return;
            }
    }

    internal static void Cancel(Control control)
    {
        var form = control.FindForm();
        for (var owner = form; owner is not null; owner = owner.Owner)
            if (owner is WinFormsMainForm main)
            {
                main.StopNotificationSpeechFor(form);
                return;
            }
    }

    internal static void QuietStatus(Form form, string text)
    {
        for (var owner = form; owner is not null; owner = owner.Owner)
            if (owner is WinFormsMainForm main)
            {
                main.ShowTransientInformation(text);
                return;
            }
    }
}
