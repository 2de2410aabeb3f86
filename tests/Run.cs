using System.Diagnostics;

namespace RenlaBex.Tests;

// Starts the laid-out programs in bin/ under Mono, as the suite runs them, and pumps the form tests' message loop.
internal static class Run
{
    internal static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "bin"));

    internal sealed record Result(int ExitCode, string Output, string Error);

    internal static Result Program(string relativePath, params string[] args) => Program(relativePath, args, null);

    internal static Result Program(string relativePath, string[] args, string? input, int timeoutMs = 60000)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, StandardOutputEncoding = Encoding.UTF8 };
        info.ArgumentList.Add(Path.Combine(Bin, relativePath));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input != null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(timeoutMs)) { process.Kill(); throw new TimeoutException(relativePath); }
        return new Result(process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Runs this thread's message loop until task ends (60 s at most), then gives its result or its exception.</summary>
    internal static void Pump(Task task)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!task.IsCompleted && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        task.GetAwaiter().GetResult();
    }

    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "renlabex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
