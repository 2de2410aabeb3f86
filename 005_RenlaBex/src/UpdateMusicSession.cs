/*
 * Runs an optional helper process that plays a welcome sound during an update, working from a
 * private per-session folder in the update temp area. TryStart copies the helper and its asset
 * into a new folder, passes the asset path, this process id and four signal-file paths as
 * arguments, and returns a session only after the ready file appears. From there the session talks
 * to the helper only through files: it writes the handoff and stop files and polls for the
 * launcher file. StopAndCleanup ends the helper, by signal or by kill, and removes the folder; old
 * folders are swept at the next start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenlaBex;

/// <summary>
/// Owns the optional welcome sound played by a helper process during updates.
/// </summary>
internal sealed class UpdateMusicSession
{
    internal const string HelperFileName = "HaoZhuiInstallerAudio.exe";
    internal const string AssetFileName = "installer_welcome.hzr";

    private const string SessionDirectoryPrefix = "music_";
    /// <summary>
    /// Longest TryStart waits for the ready file.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Session folders unwritten for longer than this are deleted at the next TryStart.
    /// </summary>
    private static readonly TimeSpan StaleSessionAge = TimeSpan.FromHours(24);
    private Process? _process;
    /// <summary>
    /// Makes StopAndCleanup run once and blocks handoff after stopping.
    /// </summary>
    private bool _stopped;

    private UpdateMusicSession(
        string token,
        string sessionDirectory,
        string stopPath,
        string readyPath,
        string handoffPath,
        string launcherPath,
        Process process)
    {
        Token = token;
        SessionDirectory = sessionDirectory;
        StopPath = stopPath;
        ReadyPath = readyPath;
        HandoffPath = handoffPath;
        LauncherPath = launcherPath;
        _process = process;
    }

    internal string Token { get; }
    internal string SessionDirectory { get; }
    internal string StopPath { get; }
    internal string ReadyPath { get; }
    internal string HandoffPath { get; }
    internal string LauncherPath { get; }

    /// <summary>
    /// Returns null, leaving no folder, when either source file is missing, the helper cannot be
    /// started, it exits early, or the ready file does not appear within three seconds. Exceptions
    /// kill the helper tree and delete the folder.
    /// </summary>
    internal static UpdateMusicSession? TryStart()
    {
        CleanupStaleSessionDirectories();

        string? helperSource = FindHelperSource();
        string? assetSource = FindAssetSource();
        if (helperSource == null || assetSource == null) return null;

        // Process id plus 32 hex digits, e.g. 1234_ followed by the GUID, keeps concurrent
        // sessions apart and passes IsSafeSessionToken.
        string token = Environment.ProcessId + "_" + Guid.NewGuid().ToString("N");
        string directory = SessionDirectoryForToken(token);
        string helperPath = Path.Combine(directory, HelperFileName);
        string assetPath = Path.Combine(directory, AssetFileName);
        string stopPath = Path.Combine(directory, "stop.signal");
        string readyPath = Path.Combine(directory, "ready.signal");
        string handoffPath = Path.Combine(directory, "handoff.signal");
        string launcherPath = Path.Combine(directory, "launcher.signal");
        Process? process = null;

        try
        {
            Directory.CreateDirectory(directory);
            File.Copy(helperSource, helperPath, overwrite: true);
            File.Copy(assetSource, assetPath, overwrite: true);

            var startInfo = new ProcessStartInfo
            {
                FileName = helperPath,
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            startInfo.ArgumentList.Add(assetPath);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add(stopPath);
            startInfo.ArgumentList.Add(readyPath);
            startInfo.ArgumentList.Add(handoffPath);
            startInfo.ArgumentList.Add(launcherPath);

            process = OwnedChildProcesses.Start(startInfo);
            if (process == null)
            {
                TryDeleteDirectory(directory);
                return null;
            }

            var session = new UpdateMusicSession(
                token, directory, stopPath, readyPath, handoffPath, launcherPath, process);
            var timer = Stopwatch.StartNew();
            // Polls every 50 ms; readiness needs both the file and a live process, so a helper
            // that wrote it and died is still rejected.
            while (timer.Elapsed < ReadyTimeout)
            {
                if (File.Exists(readyPath) && IsProcessAlive(process)) return session;
                if (!IsProcessAlive(process)) break;
                Thread.Sleep(50);
            }

            session.StopAndCleanup();
            return null;
        }
        catch
        {
            TryTerminate(process);
            TryDeleteDirectory(directory);
            return null;
        }
    }

    /// <summary>
    /// Writes this process id to the handoff file; false after StopAndCleanup or on any I/O error.
    /// </summary>
    internal bool PrepareInstallerHandoff()
    {
        if (_stopped) return false;
        try
        {
            File.WriteAllText(HandoffPath, Environment.ProcessId.ToString());
            return File.Exists(HandoffPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Drops the handle without stopping the helper, so a later StopAndCleanup can only signal it
    /// and wait 500 ms before deleting the folder.
    /// </summary>
    internal void Detach()
    {
        Process? process = _process;
        _process = null;
        try { process?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Polls every 50 ms, then checks once more, so a zero timeout still tests the file.
    /// </summary>
    internal bool WaitForLauncher(TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < timeout)
        {
            if (File.Exists(LauncherPath)) return true;
            Thread.Sleep(50);
        }
        return File.Exists(LauncherPath);
    }

    /// <summary>
    /// Gives the helper three seconds after the stop signal, then kills its whole tree and waits
    /// one more second before disposing.
    /// </summary>
    internal void StopAndCleanup()
    {
        if (_stopped) return;
        _stopped = true;

        // Ask the helper to stop on its own before falling back to a hard process kill.
        TryWriteStopSignal();
        Process? process = _process;
        _process = null;
        if (process != null)
        {
            try
            {
                if (!process.HasExited && !process.WaitForExit(3000))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(1000);
                }
            }
            catch
            {
                // The process may already have exited between the check and stop.
            }
            finally
            {
                process.Dispose();
            }
        }
        else
        {
            // A detached helper gets a short moment to react to the stop signal.
            Thread.Sleep(500);
        }

        TryDeleteDirectory(SessionDirectory);
    }

    /// <summary>
    /// Non-blank, at most 80 characters, and only ASCII letters, digits, hyphens and underscores,
    /// so no separator or dot can move the folder outside the update area.
    /// </summary>
    internal static bool IsSafeSessionToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80) return false;
        return value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');
    }

    internal static string SessionDirectoryForToken(string token)
        => Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate", SessionDirectoryPrefix + token);

    /// <summary>
    /// Recreates the folder so the stop file can be written even if it was removed.
    /// </summary>
    private void TryWriteStopSignal()
    {
        try
        {
            Directory.CreateDirectory(SessionDirectory);
            File.WriteAllText(StopPath, "");
        }
        catch
        {
            // Process termination is the fallback.
        }
    }

    /// <summary>
    /// The first existing candidate wins: Update under the app directory, installer/build under the
    /// current directory, then installer/build four levels above the app directory; FindAssetSource
    /// uses the same order with its own folders.
    /// </summary>
    private static string? FindHelperSource()
    {
        string appDir = Utils.AppDir();
        return FindExistingFile(
            Path.Combine(appDir, "Update", HelperFileName),
            Path.Combine(Directory.GetCurrentDirectory(), "installer", "build", HelperFileName),
            Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", "installer", "build", HelperFileName)));
    }

    private static string? FindAssetSource()
    {
        string appDir = Utils.AppDir();
        return FindExistingFile(
            Path.Combine(appDir, "Assets", "Protected", AssetFileName),
            Path.Combine(Directory.GetCurrentDirectory(), "installer", "assets", AssetFileName),
            Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", "installer", "assets", AssetFileName)));
    }

    private static string? FindExistingFile(params string[] candidates)
        => candidates.FirstOrDefault(File.Exists);

    private static bool IsProcessAlive(Process process)
    {
        try { return !process.HasExited; }
        catch { return false; }
    }

    private static void CleanupStaleSessionDirectories()
    {
        try
        {
            string root = Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate");
            if (!Directory.Exists(root)) return;
            // Example: a music_ folder last written 25 hours ago is older than the cutoff and
            // deleted.
            DateTime cutoff = DateTime.UtcNow - StaleSessionAge;
            foreach (string directory in Directory.EnumerateDirectories(root, SessionDirectoryPrefix + "*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                        TryDeleteDirectory(directory);
                }
                catch
                {
                    // Malformed or in-use session directories are safe to skip.
                }
            }
        }
        catch
        {
            // Startup cleanup is opportunistic.
        }
    }

    private static void TryTerminate(Process? process)
    {
        if (process == null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(1000);
            }
        }
        catch
        {
            // Nothing else depends on an unstarted or already exited process.
        }
        finally
        {
            process.Dispose();
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Keep cleanup best-effort; a later stale-session sweep can retry.
        }
    }
}
