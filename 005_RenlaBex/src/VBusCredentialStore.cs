using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// Keeps the signed-in 声音巴士 session in one file, protected the way LocalDataStore protects
/// the remembered login: DPAPI for the current user with a fixed entropy.
/// </summary>
public sealed class VBusCredentialStore
{
    /// <summary>
    /// The entropy comes from this fixed string. Changing it makes existing files undecryptable,
    /// and Load then deletes them.
    /// </summary>
    private static readonly byte[] CredentialEntropy = SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("RenlaBex.VBusAccount.v1"));
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _lock = new();

    public VBusCredentialStore(string directory)
    {
        // Resolved once, so later changes to the current directory do not move the file.
        CredentialPath = Path.Combine(Path.GetFullPath(directory), "vbus_account.dat");
    }

    public string CredentialPath { get; }

    /// <summary>
    /// A file that cannot be decrypted or read is removed and reads as no session.
    /// </summary>
    public VBusAccountSession? Load()
    {
        lock (_lock)
        {
            if (!File.Exists(CredentialPath)) return null;
            byte[]? data = null;
            try
            {
                data = ProtectedData.Unprotect(File.ReadAllBytes(CredentialPath),
                    CredentialEntropy, DataProtectionScope.CurrentUser);
                var session = JsonSerializer.Deserialize<VBusAccountSession>(data, JsonOptions);
                // A missing username or token is handled like a decryption failure, so the file is
                // cleared as well.
                if (session == null || string.IsNullOrEmpty(session.Username) || string.IsNullOrEmpty(session.Token))
                    throw new CryptographicException();
                return session;
            }
            catch
            {
                // Clear takes the same lock again. Monitor locks are reentrant, so this does not
                // block.
                Clear();
                return null;
            }
            finally
            {
                // Wipes the decrypted JSON bytes. The strings inside the returned session still
                // hold their copies.
                if (data != null) CryptographicOperations.ZeroMemory(data);
            }
        }
    }

    public void Save(VBusAccountSession session)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialPath)!);
            byte[]? data = null;
            var temporary = CredentialPath + ".tmp";
            try
            {
                data = JsonSerializer.SerializeToUtf8Bytes(session, JsonOptions);
                // Writing to ".tmp" and then moving over the target means an interrupted write
                // leaves the previous file intact.
                File.WriteAllBytes(temporary, ProtectedData.Protect(data, CredentialEntropy, DataProtectionScope.CurrentUser));
                File.Move(temporary, CredentialPath, true);
            }
            finally
            {
                if (data != null) CryptographicOperations.ZeroMemory(data);
                // After a successful move the temporary file no longer exists. This delete only
                // matters when writing or moving failed.
                try { File.Delete(temporary); } catch { }
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            File.Delete(CredentialPath);
            File.Delete(CredentialPath + ".tmp");
        }
    }
}
