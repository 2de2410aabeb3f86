/*
 * Records each downloaded update installer in a sibling JSON receipt holding the installer's size,
 * last write time, and the id and start time of its owning process, and later deletes installers
 * whose owner has gone. Track writes the first receipt for the current process, and Transfer
 * rewrites it so a relay process becomes the owner. CleanupOnStartup sweeps the folder, and
 * RelayCleanupScript builds a PowerShell script that repeats the same checks outside this process.
 * Every path must pass SafeFile first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>
/// Tracks downloaded update installers with a receipt so leftovers can be removed
/// once the process that owns them is gone.
/// </summary>
internal static class UpdateInstallerCleanup
{
    /// <summary>
    /// The receipt name is the installer's full name plus this suffix, so a.exe pairs with
    /// a.exe.cleanup.json in the same folder.
    /// </summary>
    private const string Suffix = ".cleanup.json";
    /// <summary>
    /// Whole-name match for two shapes ending in .exe: a fixed prefix plus exactly 32 lowercase hex
    /// digits, or a fixed prefix plus v and two to four numeric parts, e.g. v1.2.3 but not v1.
    /// </summary>
    private const string NamePattern = @"\A(?:haozhui_beta_[a-f0-9]{32}|好追电脑版_v[0-9]+(?:\.[0-9]+){1,3})\.exe\z";

    internal static string Root => Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate");

    /// <summary>
    /// True only when path is a direct child of root (case-insensitive, trailing separator
    /// trimmed), no folder from root up to the drive root is a reparse point such as a junction,
    /// and path is not one if it exists. A not-yet-existing path passes, which new receipts need;
    /// any exception gives false.
    /// </summary>
    internal static bool SafeFile(string root, string path)
    {
        try
        {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            path = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)) return false;

            for (var directory = new DirectoryInfo(root); directory != null; directory = directory.Parent)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }

            return !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws IOException unless the installer sits directly in root with a NamePattern name, then
    /// records its current size and timestamp with the current process as owner and returns the
    /// receipt path.
    /// </summary>
    internal static string Track(string installer, string? root = null)
    {
        root ??= Root;
        if (!SafeFile(root, installer) || !Regex.IsMatch(Path.GetFileName(installer), NamePattern))
            throw new IOException("更新安装包清理路径无效。");

        var info = new FileInfo(installer);
        using Process current = Process.GetCurrentProcess();
        var receipt = new Receipt(
            info.Name,
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            current.Id,
            current.StartTime.ToUniversalTime().Ticks);
        string marker = installer + Suffix;
        Write(root, marker, receipt);
        return marker;
    }

    /// <summary>
    /// Serializes into a uniquely named temp file beside the receipt, flushes it to disk, then
    /// moves it over the receipt, so readers never see a half-written receipt; the finally only
    /// removes a temp file left by a failed write or move.
    /// </summary>
    private static void Write(string root, string marker, Receipt receipt)
    {
        if (!SafeFile(root, marker)) throw new IOException("更新清理记录路径无效。");

        string tempPath = marker + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, receipt);
                stream.Flush(flushToDisk: true);
            }
            File.Move(tempPath, marker, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Rewrites the receipt with relay's id and start time so sweeps skip the installer while the
    /// relay runs; uses the default Root and throws if the receipt fails Read.
    /// </summary>
    internal static void Transfer(string marker, Process relay)
    {
        Receipt receipt = Read(Root, marker) ?? throw new IOException("更新清理记录无效。");
        Write(Root, marker, receipt with
        {
            OwnerPid = relay.Id,
            OwnerStartedTicks = relay.StartTime.ToUniversalTime().Ticks,
        });
    }

    private static Receipt? Read(string root, string marker)
    {
        if (!SafeFile(root, marker) || !File.Exists(marker) || new FileInfo(marker).Length > 4096) return null;

        Receipt? receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(marker));
        // A receipt is valid only for its own sibling: x.exe.cleanup.json must name exactly x.exe,
        // so it cannot point at another file.
        if (receipt == null
            || !Regex.IsMatch(receipt.FileName, NamePattern)
            || Path.GetFileName(marker) != receipt.FileName + Suffix)
            return null;
        return receipt;
    }

    /// <summary>
    /// Comparing start time as well as id means a reused id, whose process started later, counts as
    /// gone.
    /// </summary>
    private static bool OwnerAlive(Receipt receipt)
    {
        try
        {
            using Process owner = Process.GetProcessById(receipt.OwnerPid);
            return !owner.HasExited && owner.StartTime.ToUniversalTime().Ticks == receipt.OwnerStartedTicks;
        }
        catch (ArgumentException)
        {
            // No process with that id is running.
            return false;
        }
        catch
        {
            // When in doubt, treat the owner as alive and keep its files.
            return true;
        }
    }

    /// <summary>
    /// Deletes each installer whose receipt is valid, whose owner is gone and whose size and
    /// timestamp are unchanged, then its receipt; a receipt whose installer is already missing is
    /// removed uncounted. Returns the installers deleted, 0 if root is missing.
    /// </summary>
    internal static int CleanupOnStartup(string? root = null)
    {
        root ??= Root;
        if (!Directory.Exists(root)) return 0;

        int deleted = 0;
        try
        {
            foreach (string marker in Directory.EnumerateFiles(root, "*" + Suffix, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Receipt? receipt = Read(root, marker);
                    if (receipt == null || OwnerAlive(receipt)) continue;

                    string installer = Path.Combine(root, receipt.FileName);
                    if (!SafeFile(root, installer)) continue;

                    if (File.Exists(installer))
                    {
                        var info = new FileInfo(installer);
                        if (info.Length != receipt.Length || info.LastWriteTimeUtc.Ticks != receipt.LastWriteTicks) continue;
                        File.Delete(installer);
                        // If the file survives Delete, the receipt stays so a later sweep retries.
                        if (File.Exists(installer)) continue;
                        deleted++;
                    }

                    File.Delete(marker);
                }
                catch
                {
                    // A single unreadable or locked receipt must not stop the sweep.
                }
            }
        }
        catch
        {
            // Startup cleanup is opportunistic.
        }
        return deleted;
    }

    internal static string RelayCleanupScript(string installer, string marker, string? root = null)
    {
        // Doubling quotes turns a'b into 'a''b', a PowerShell literal with no expansion.
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

        root ??= Root;
        if (!SafeFile(root, installer) || !SafeFile(root, marker))
            throw new IOException("更新清理路径无效。");

        // The script tries up to 30 deletions, sleeping 250 ms while the file remains, at most
        // about 7.5 seconds; a size, timestamp or reparse mismatch stops it, the receipt goes only
        // once the installer is gone, and all errors are swallowed.
        return "$cleanupRoot = " + Quote(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)) + "\r\n"
            + "$cleanupInstaller = " + Quote(Path.GetFullPath(installer)) + "\r\n"
            + "$cleanupReceipt = " + Quote(Path.GetFullPath(marker)) + "\r\n"
            + "try {\n"
            + "    $safe = ([IO.Path]::GetDirectoryName($cleanupInstaller) -eq $cleanupRoot) -and ([IO.Path]::GetDirectoryName($cleanupReceipt) -eq $cleanupRoot)\n"
            + "    $directory = [IO.DirectoryInfo]::new($cleanupRoot)\n"
            + "    while ($null -ne $directory) {\n"
            + "        if (($directory.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { $safe = $false; break }\n"
            + "        $directory = $directory.Parent\n"
            + "    }\n"
            + "    if ($safe -and (Test-Path -LiteralPath $cleanupReceipt -PathType Leaf)) {\n"
            + "        $receiptItem = Get-Item -LiteralPath $cleanupReceipt -Force -ErrorAction Stop\n"
            + "        if ($receiptItem.Length -gt 4096 -or ($receiptItem.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { $safe = $false }\n"
            + "        if ($safe) {\n"
            + "            $receipt = Get-Content -LiteralPath $cleanupReceipt -Raw -Encoding UTF8 | ConvertFrom-Json\n"
            + "            $safe = $receipt.FileName -ceq [IO.Path]::GetFileName($cleanupInstaller)\n"
            + "            for ($attempt = 0; $safe -and $attempt -lt 30; $attempt++) {\n"
            + "                if (-not (Test-Path -LiteralPath $cleanupInstaller -PathType Leaf)) { break }\n"
            + "                $package = Get-Item -LiteralPath $cleanupInstaller -Force -ErrorAction Stop\n"
            + "                if (($package.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0 -or $package.Length -ne $receipt.Length -or $package.LastWriteTimeUtc.Ticks -ne $receipt.LastWriteTicks) { $safe = $false; break }\n"
            + "                try { Remove-Item -LiteralPath $cleanupInstaller -Force -ErrorAction Stop } catch { }\n"
            + "                if (Test-Path -LiteralPath $cleanupInstaller) { Start-Sleep -Milliseconds 250 }\n"
            + "            }\n"
            + "            if ($safe -and -not (Test-Path -LiteralPath $cleanupInstaller)) {\n"
            + "                Remove-Item -LiteralPath $cleanupReceipt -Force -ErrorAction Stop\n"
            + "            }\n"
            + "        }\n"
            + "    }\n"
            + "} catch { }\r\n";
    }

    internal sealed record Receipt(
        string FileName,
        long Length,
        long LastWriteTicks,
        int OwnerPid,
        long OwnerStartedTicks);
}
