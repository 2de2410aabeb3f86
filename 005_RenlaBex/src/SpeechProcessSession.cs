using System.ComponentModel;
using System.Diagnostics;

namespace RenlaBex;

/// <summary>语音进程（PririRiaNovelSpeech.exe）的结束与失败记录，小说朗读和哲音语音共用。</summary>
internal static class SpeechProcessSession
{
    /// <summary>
    /// Ends a speech helper: "Q" asks it to stop its engine and quit; one that has not exited
    /// within two seconds is killed. The process is disposed either way.
    /// </summary>
    internal static void Terminate(Process process)
    {
        try
        {
            try
            {
                process.StandardInput.WriteLine("Q");
                process.StandardInput.Flush();
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or ObjectDisposedException)
            {
                // The helper has already gone, or its input is closed.
            }
            if (!process.WaitForExit(2000))
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// One line for the diagnostic log: the failure's type and message (the helper's messages
    /// name the engine problem, never the text being read).
    /// </summary>
    internal static string FailureDetail(Exception error)
    {
        var cause = error.GetBaseException();
        return "type=" + cause.GetType().Name + " message=" + cause.Message.Replace("\r", " ").Replace("\n", " ");
    }
}
