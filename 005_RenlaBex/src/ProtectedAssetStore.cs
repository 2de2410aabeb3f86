/*
 * Maps a fixed set of logical asset names to encrypted package files, verifies and decrypts them
 * in memory, and hands the plaintext out as bytes, a Bitmap, an Icon or a temporary audio file.
 * Every read goes through DecryptFile, which checks the magic and an HMAC-SHA256 tag over header
 * and ciphertext, then AES-256-CBC decrypts and compares the result with the stored length.
 * Plaintext, package and key buffers are zeroed once used. Temporary audio paths are kept in a
 * lock-guarded set so they can be deleted singly or all at once, and a separate sweep removes
 * leftover files by age.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RenlaBex;

internal static class ProtectedAssetStore
{
    private const string EncryptionKeyBase64 = "<ENCRYPTION_KEY_BASE64>";
    private const string AuthenticationKeyBase64 = "<AUTHENTICATION_KEY_BASE64>";
    /// <summary>
    /// Package layout: 8-byte magic, 16-byte IV, 8-byte plaintext length (32 bytes of header), then
    /// the ciphertext, then a 32-byte tag.
    /// </summary>
    private const int HeaderLength = 32;
    private const int AuthenticationTagLength = 32;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("HZRES001");
    /// <summary>
    /// Lookup ignores case, so differently cased logical names resolve to the same package.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AssetFiles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["admin_message.mp3"] = "sound_admin.hzr",
            ["new_message_2574.mp3"] = "sound_announcement.hzr",
            ["new_success_600.mp3"] = "sound_success.hzr",
            ["new_confirm_2358.mp3"] = "sound_confirm.hzr",
            ["startup_connection.wav"] = "sound_startup_connection.hzr",
            ["ai_chat_send.wav"] = "sound_ai_chat_send.hzr",
            ["ai_chat_reply.wav"] = "sound_ai_chat_reply.hzr",
            ["pririria-icon.jpg"] = "image_brand.hzr",
            ["pririria.ico"] = "image_app_icon.hzr"
        };
    private static readonly object TemporaryFilesLock = new();
    /// <summary>
    /// Paths of temporary audio files this process wrote and has not yet deleted; accessed only
    /// under TemporaryFilesLock.
    /// </summary>
    private static readonly HashSet<string> TemporaryFiles = new(StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyCollection<string> LogicalAssetNames => AssetFiles.Keys.ToArray();

    internal static string AssetDirectory => Path.Combine(Utils.AppDir(), "Assets", "Protected");

    internal static byte[] ReadBytes(string logicalName)
        => DecryptFile(ProtectedPath(logicalName));

    internal static Image LoadImage(string logicalName)
    {
        var bytes = ReadBytes(logicalName);
        try
        {
            using var source = new MemoryStream(bytes, writable: false);
            using var decoded = Image.FromStream(source, useEmbeddedColorManagement: true, validateImageData: true);
            // The Bitmap copy detaches the result from the stream, which is disposed and its
            // buffer zeroed right after.
            return new Bitmap(decoded);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static Icon LoadIcon(string logicalName)
    {
        var bytes = ReadBytes(logicalName);
        try
        {
            using var source = new MemoryStream(bytes, writable: false);
            using var decoded = new Icon(source);
            // Cloning detaches the returned icon from the stream that is disposed here.
            return (Icon)decoded.Clone();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static bool TryCreateTemporaryAudio(string logicalName, out string path)
    {
        path = "";
        byte[]? bytes = null;
        try
        {
            bytes = ReadBytes(logicalName);
            var extension = Path.GetExtension(logicalName).ToLowerInvariant();
            // WAV needs at least 12 bytes with RIFF at offset 0 and WAVE at offset 8; any other
            // extension is rejected before anything is written.
            var valid = extension switch
            {
                ".wav" => bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8),
                ".mp3" => LooksLikeMp3(bytes),
                _ => false
            };
            if (!valid) return false;
            var directory = TemporaryAssetDirectory();
            Directory.CreateDirectory(directory);
            // Process id plus a random GUID keep names distinct across processes; the hzasset_
            // prefix is what CleanupStaleTemporaryFiles matches.
            var name = "hzasset_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N") + extension;
            var filePath = Path.Combine(directory, name);
            File.WriteAllBytes(filePath, bytes);
            // Marking the file hidden and temporary is best effort; a failure here does not fail
            // the call.
            try { File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden | FileAttributes.Temporary); }
            catch { }
            lock (TemporaryFilesLock) TemporaryFiles.Add(filePath);
            path = filePath;
            return true;
        }
        catch
        {
            // Any failure, from an unknown name to a failed write, returns false with path left
            // empty.
            return false;
        }
        finally
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static void DeleteTemporaryFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The path leaves tracking even if deletion fails, so the process-wide cleanup will not
        // retry it.
        lock (TemporaryFilesLock) TemporaryFiles.Remove(path);
        TryDelete(path);
    }

    internal static void CleanupCurrentProcessTemporaryFiles()
    {
        string[] paths;
        lock (TemporaryFilesLock)
        {
            // The set is copied and cleared inside the lock, and the file deletions run outside
            // it.
            paths = TemporaryFiles.ToArray();
            TemporaryFiles.Clear();
        }
        foreach (var path in paths) TryDelete(path);
    }

    internal static void CleanupStaleTemporaryFiles()
    {
        try
        {
            var directory = TemporaryAssetDirectory();
            if (!Directory.Exists(directory)) return;
            // Files last written more than an hour ago are deleted whichever process created them;
            // errors on single files or the folder are ignored.
            var cutoff = DateTime.UtcNow.AddHours(-1);
            foreach (var path in Directory.EnumerateFiles(directory, "hzasset_*.mp3", SearchOption.TopDirectoryOnly))
            {
                try { if (File.GetLastWriteTimeUtc(path) < cutoff) TryDelete(path); }
                catch { }
            }
        }
        catch { }
    }

    internal static byte[] DecryptFile(string path)
    {
        var package = File.ReadAllBytes(path);
        try
        {
            // The package must be longer than header plus tag, so at least one ciphertext byte
            // remains; 64 bytes or fewer is rejected.
            if (package.Length <= HeaderLength + AuthenticationTagLength) throw new InvalidDataException("Protected asset is incomplete.");
            if (!package.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("Protected asset header is invalid.");
            var authenticatedLength = package.Length - AuthenticationTagLength;
            var authenticationKey = Convert.FromBase64String(AuthenticationKeyBase64);
            try
            {
                using var hmac = new HMACSHA256(authenticationKey);
                // The tag covers everything before the last 32 bytes, header included, so IV and
                // length are authenticated before they are used.
                var expectedTag = hmac.ComputeHash(package, 0, authenticatedLength);
                try
                {
                    // FixedTimeEquals takes the same time whichever byte differs.
                    if (!CryptographicOperations.FixedTimeEquals(expectedTag, package.AsSpan(authenticatedLength, AuthenticationTagLength)))
                        throw new InvalidDataException("Protected asset authentication failed.");
                }
                finally { CryptographicOperations.ZeroMemory(expectedTag); }
            }
            finally { CryptographicOperations.ZeroMemory(authenticationKey); }
            var iv = package.AsSpan(Magic.Length, 16).ToArray();
            // The IV sits at offset 8 and the plaintext length at offset 24.
            var logicalLength = BitConverter.ToInt64(package, Magic.Length + 16);
            var ciphertextOffset = HeaderLength;
            // For a 96-byte package, authenticatedLength is 64 and the ciphertext spans offsets 32
            // to 63, two 16-byte AES blocks.
            var ciphertextLength = authenticatedLength - ciphertextOffset;
            if (logicalLength < 0 || logicalLength > int.MaxValue || ciphertextLength <= 0 || ciphertextLength % 16 != 0)
                throw new InvalidDataException("Protected asset length is invalid.");
            var key = Convert.FromBase64String(EncryptionKeyBase64);
            try
            {
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;
                using var decryptor = aes.CreateDecryptor();
                var result = decryptor.TransformFinalBlock(package, ciphertextOffset, ciphertextLength);
                // After PKCS7 padding is removed, the plaintext must match the header length; a
                // mismatch zeros the result before throwing.
                if (result.Length != logicalLength)
                {
                    CryptographicOperations.ZeroMemory(result);
                    throw new InvalidDataException("Protected asset size check failed.");
                }
                return result;
            }
            finally
            {
                // Both keys are decoded afresh on each call and wiped here; the outer finally
                // wipes the package whether decryption succeeds or throws.
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(iv);
            }
        }
        finally { CryptographicOperations.ZeroMemory(package); }
    }

    /// <summary>
    /// Accepts a 0x49 0x44 0x33 prefix, or a 0xff byte followed by one with its top three bits set;
    /// only the first three bytes are examined.
    /// </summary>
    internal static bool LooksLikeMp3(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 3 && ((bytes[0] == 0x49 && bytes[1] == 0x44 && bytes[2] == 0x33) ||
                                  (bytes[0] == 0xff && (bytes[1] & 0xe0) == 0xe0));

    private static string ProtectedPath(string logicalName)
    {
        // GetFileName drops any directory part, so a name given with a path still resolves by its
        // file name; unknown names throw FileNotFoundException.
        var normalized = Path.GetFileName(logicalName ?? "");
        if (!AssetFiles.TryGetValue(normalized, out var protectedName))
            throw new FileNotFoundException("Unknown protected asset.", normalized);
        return Path.Combine(AssetDirectory, protectedName);
    }

    private static string TemporaryAssetDirectory()
        => Path.Combine(Path.GetTempPath(), "RenlaBex", "ProtectedAssets");

    private static void TryDelete(string path)
    {
        try
        {
            // Attributes are reset to Normal before deleting, and any error is swallowed so
            // callers never see an exception.
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch { }
    }
}
