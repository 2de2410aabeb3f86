using System.Diagnostics;

namespace RenlaBex.Tests;

// Starts the laid-out programs in bin/ under Mono, as the suite runs them.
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

    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "renlabex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
