/*
 * Decrypts an authenticated, AES-encrypted MP3 asset and loops it through the Windows MCI API
 * until told to stop; a verify mode only checks that the asset decrypts to MP3 data. Main parses
 * arguments and calls DecryptFile. It writes the plaintext to a hidden temp file, plays it under a
 * per-process alias, writes an optional ready signal, then blocks in WaitForStop, which polls a
 * stop file, a watched process and a twelve-hour cap. In playback mode the temp file and signal
 * files are deleted on the way out, buffers holding keys or audio are zeroed, and the exit code
 * reports the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class InstallerAudioPlayer
{
    /// <summary>
    /// Both keys are decoded from Base64 on each DecryptFile call; a value that isn't valid Base64
    /// makes Convert.FromBase64String throw, which Main turns into exit code 1.
    /// </summary>
    private const string EncryptionKeyBase64 = "ENCRYPTION_KEY_BASE64_PLACEHOLDER";
    private const string AuthenticationKeyBase64 = "AUTHENTICATION_KEY_BASE64_PLACEHOLDER";
    /// <summary>
    /// The header is Magic (8 bytes), a 16-byte IV and an 8-byte declared plaintext size, so 8 + 16
    /// + 8 = 32; the last 32 bytes of the file are the HMAC-SHA256 tag.
    /// </summary>
    private const int HeaderLength = 32;
    private const int AuthenticationTagLength = 32;
    /// <summary>
    /// Caps WaitForStop, so playback still ends if no stop signal ever arrives.
    /// </summary>
    private static readonly TimeSpan MaximumPlaybackTime = TimeSpan.FromHours(12.0);
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("HZRES001");

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(
        string command,
        StringBuilder returnValue,
        int returnLength,
        IntPtr callback
    );

    /// <summary>
    /// Returns 0 on success, 1 on any exception, 2 for bad arguments, 4 when the decrypted data
    /// isn't MP3 and 5 when MCI can't open or play it.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Verify mode needs exactly two arguments and plays nothing; a failed authentication
            // or padding check throws and yields 1 rather than 4.
            if (
                args.Length == 2
                && string.Equals(args[0], "--verify", StringComparison.OrdinalIgnoreCase)
            )
            {
                byte[] verified = DecryptFile(args[1]);
                try
                {
                    return LooksLikeMp3(verified) ? 0 : 4;
                }
                finally
                {
                    Array.Clear(verified, 0, verified.Length);
                }
            }

            // Playback mode expects the asset path and a process id to watch, then optionally the
            // stop, ready, handoff and launcher signal paths in that order.
            if (args.Length < 2)
            {
                return 2;
            }

            int processId;
            if (!int.TryParse(args[1], out processId) || processId < 0)
            {
                return 2;
            }

            string stopSignalPath = args.Length > 2 ? args[2] : string.Empty;
            string readySignalPath = args.Length > 3 ? args[3] : string.Empty;
            string handoffSignalPath = args.Length > 4 ? args[4] : string.Empty;
            string launcherSignalPath = args.Length > 5 ? args[5] : string.Empty;
            // With id 0 no process is watched, so without a stop file only the twelve-hour cap
            // could end playback; that combination is rejected.
            if (processId == 0 && string.IsNullOrEmpty(stopSignalPath))
            {
                return 2;
            }

            // Runs before this run's file is written, and only removes leftovers older than an
            // hour.
            CleanupOldTemporaryFiles();
            byte[] mp3 = DecryptFile(args[0]);
            // The GUID keeps names unique across runs that watch the same id, and the prefix is
            // what CleanupOldTemporaryFiles matches.
            string temporaryPath = Path.Combine(
                Path.GetTempPath(),
                "TallaNo_"
                    + processId
                    + "_"
                    + Guid.NewGuid().ToString("N")
                    + ".mp3"
            );
            // Including this process's id keeps concurrent players from clashing over one MCI
            // alias.
            string alias = "PririRiaSetupMusic" + Process.GetCurrentProcess().Id;

            try
            {
                if (!LooksLikeMp3(mp3))
                {
                    return 4;
                }

                File.WriteAllBytes(temporaryPath, mp3);
                try
                {
                    File.SetAttributes(
                        temporaryPath,
                        FileAttributes.Hidden | FileAttributes.Temporary
                    );
                }
                catch
                {
                    // The file remains temporary; attribute failures are cosmetic.
                }

                // The path is quoted and escaped so spaces or quotes in the temp directory don't
                // split the MCI command; any nonzero result counts as failure.
                if (Mci("open \"" + EscapeMci(temporaryPath) + "\" type mpegvideo alias " + alias) != 0)
                {
                    return 5;
                }

                if (Mci("play " + alias + " repeat") != 0)
                {
                    // Open already succeeded, so the device is closed before returning.
                    Mci("close " + alias);
                    return 5;
                }

                // Written only after play succeeded, so whoever waits on it knows audio has
                // started.
                TryWriteSignal(readySignalPath);
                WaitForStop(processId, stopSignalPath, handoffSignalPath, launcherSignalPath);
                Mci("stop " + alias);
                Mci("close " + alias);
                return 0;
            }
            finally
            {
                // Runs on every exit once decryption succeeded, including the 4 and 5 returns; the
                // stop file is deleted too so a stale one can't end a later run at once.
                Array.Clear(mp3, 0, mp3.Length);
                TryDelete(temporaryPath);
                TryDelete(readySignalPath);
                TryDelete(handoffSignalPath);
                TryDelete(launcherSignalPath);
                TryDelete(stopSignalPath);
            }
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Checks the magic and HMAC before touching the ciphertext, then decrypts with CBC and
    /// compares the plaintext length with the header. Example: a 1,088-byte file gives 1,056
    /// authenticated bytes and 1,024 bytes of ciphertext at offset 32.
    /// </summary>
    private static byte[] DecryptFile(string path)
    {
        byte[] envelope = File.ReadAllBytes(path);
        try
        {
            if (envelope.Length <= HeaderLength + AuthenticationTagLength || !StartsWith(envelope, Magic))
            {
                throw new InvalidDataException("Invalid protected asset.");
            }

            int authenticatedLength = envelope.Length - AuthenticationTagLength;
            byte[] authenticationKey = Convert.FromBase64String(AuthenticationKeyBase64);
            byte[] expectedTag;
            using (HMACSHA256 hmac = new HMACSHA256(authenticationKey))
            {
                // The tag covers header and ciphertext, so a changed IV or declared size is also
                // rejected.
                expectedTag = hmac.ComputeHash(envelope, 0, authenticatedLength);
            }
            Array.Clear(authenticationKey, 0, authenticationKey.Length);

            if (!FixedTimeEquals(expectedTag, 0, envelope, authenticatedLength, AuthenticationTagLength))
            {
                Array.Clear(expectedTag, 0, expectedTag.Length);
                throw new InvalidDataException("Protected asset authentication failed.");
            }

            Array.Clear(expectedTag, 0, expectedTag.Length);

            byte[] iv = new byte[16];
            Buffer.BlockCopy(envelope, Magic.Length, iv, 0, iv.Length);
            // BitConverter reads the size in the machine's byte order.
            long declaredSize = BitConverter.ToInt64(envelope, Magic.Length + iv.Length);
            int encryptedLength = authenticatedLength - HeaderLength;
            // CBC ciphertext must be a nonzero whole number of 16-byte blocks, and a size outside
            // 0 to int.MaxValue could never match an array length.
            if (declaredSize < 0 || declaredSize > int.MaxValue || encryptedLength <= 0 || encryptedLength % 16 != 0)
            {
                throw new InvalidDataException("Protected asset length is invalid.");
            }

            byte[] key = Convert.FromBase64String(EncryptionKeyBase64);
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // PKCS7 padding is stripped here; bad padding throws a
                        // CryptographicException.
                        byte[] decrypted = decryptor.TransformFinalBlock(envelope, HeaderLength, encryptedLength);
                        if (decrypted.Length != declaredSize)
                        {
                            Array.Clear(decrypted, 0, decrypted.Length);
                            throw new InvalidDataException("Protected asset size check failed.");
                        }

                        return decrypted;
                    }
                }
            }
            finally
            {
                Array.Clear(key, 0, key.Length);
                Array.Clear(iv, 0, iv.Length);
            }
        }
        finally
        {
            // Only the returned plaintext leaves this method; the envelope is zeroed on every
            // path.
            Array.Clear(envelope, 0, envelope.Length);
        }
    }

    /// <summary>
    /// Polls every 200 ms and returns when the stop file appears, when the watched process exits,
    /// or when the cap passes. If the process exits while both handoff and launcher files exist,
    /// watching stops and only the stop file and cap remain.
    /// </summary>
    private static void WaitForStop(
        int processId,
        string stopSignalPath,
        string handoffSignalPath,
        string launcherSignalPath
    )
    {
        Process parent = null;
        try
        {
            if (processId > 0)
            {
                // GetProcessById throws when no such process runs, which lands in the catch and
                // ends playback immediately.
                parent = Process.GetProcessById(processId);
            }

            DateTime maximumEnd = DateTime.UtcNow.Add(MaximumPlaybackTime);
            while (true)
            {
                if (!string.IsNullOrEmpty(stopSignalPath) && File.Exists(stopSignalPath))
                {
                    return;
                }

                if (parent != null && parent.HasExited)
                {
                    bool handoffRunning = !string.IsNullOrEmpty(handoffSignalPath)
                        && File.Exists(handoffSignalPath)
                        && !string.IsNullOrEmpty(launcherSignalPath)
                        && File.Exists(launcherSignalPath);
                    if (!handoffRunning)
                    {
                        return;
                    }

                    // Dropping the handle means the exit check isn't repeated, so handoff files
                    // vanishing later doesn't end playback.
                    parent.Dispose();
                    parent = null;
                }

                if (DateTime.UtcNow >= maximumEnd)
                {
                    return;
                }

                Thread.Sleep(200);
            }
        }
        catch
        {
            // Any failure while waiting ends playback.
        }
        finally
        {
            if (parent != null)
            {
                parent.Dispose();
            }
        }
    }

    /// <summary>
    /// Writes this process's id to the path, creating its directory first; an empty path means no
    /// signal was requested.
    /// </summary>
    private static void TryWriteSignal(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, Process.GetCurrentProcess().Id.ToString());
        }
        catch
        {
            // The readiness signal is optional.
        }
    }

    private static void CleanupOldTemporaryFiles()
    {
        try
        {
            // Last write time is used so recent files, which other running players may still be
            // using, are kept.
            DateTime cutoff = DateTime.UtcNow.AddHours(-1.0);
            foreach (
                string path in Directory.GetFiles(
                    Path.GetTempPath(),
                    "TallaNo_*.mp3"
                )
            )
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                    {
                        TryDelete(path);
                    }
                }
                catch
                {
                    // Another setup process may own this file.
                }
            }
        }
        catch
        {
            // Cleanup is opportunistic.
        }
    }

    /// <summary>
    /// Sends a command with no return buffer and returns MCI's error code, 0 meaning success; an
    /// exception from the call becomes -1 so callers treat it as any other failure.
    /// </summary>
    private static int Mci(string command)
    {
        try
        {
            return mciSendString(command, null, 0, IntPtr.Zero);
        }
        catch
        {
            return -1;
        }
    }

    private static string EscapeMci(string value)
    {
        // Doubles each quote so the value can sit inside a quoted MCI argument.
        return value.Replace("\"", "\"\"");
    }

    private static bool StartsWith(byte[] value, byte[] prefix)
    {
        if (value.Length < prefix.Length)
        {
            return false;
        }

        for (int index = 0; index < prefix.Length; index++)
        {
            if (value[index] != prefix[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// ORs the XOR of each byte pair with no early exit, so the time taken doesn't depend on where
    /// bytes differ; a range running past either array returns false.
    /// </summary>
    private static bool FixedTimeEquals(
        byte[] left,
        int leftOffset,
        byte[] right,
        int rightOffset,
        int count
    )
    {
        if (left.Length - leftOffset < count || right.Length - rightOffset < count)
        {
            return false;
        }

        int difference = 0;
        for (int index = 0; index < count; index++)
        {
            difference |= left[leftOffset + index] ^ right[rightOffset + index];
        }

        return difference == 0;
    }

    /// <summary>
    /// Accepts an ID3v2 tag start or an MPEG frame sync of eleven set bits; for example 0xFF 0xFB
    /// passes because 0xFB &amp; 0xE0 is 0xE0.
    /// </summary>
    private static bool LooksLikeMp3(byte[] bytes)
    {
        return bytes.Length >= 3
            && ((bytes[0] == (byte)'I' && bytes[1] == (byte)'D' && bytes[2] == (byte)'3')
                || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0));
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A read-only attribute would make File.Delete fail, so attributes are reset
                // first.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch
        {
            // MCI may still hold the file briefly.
        }
    }
}
