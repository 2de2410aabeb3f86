/*
 * Keeps at most one pending task id per account in a small text file beside the account's file.
 * The file name comes from a SHA-256 hash of the lowercased account, so case variants share it.
 * Save writes a new id, Read returns the stored id or an empty string, and Clear removes it only
 * when the given id matches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal sealed class AudioPending(string account)
{
    internal string Prefix => Path.Combine(Path.GetDirectoryName(PaidChatJournal.AccountPath(account))!,
        "doubao_audio_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.ToLowerInvariant()))));
    private string PathName => Prefix + "_pending.txt";

    internal string Read()
    {
        if (!File.Exists(PathName)) return "";
        // A link or an oversized file is refused before reading; a valid id is at most 80 ASCII
        // bytes.
        if ((File.GetAttributes(PathName) & FileAttributes.ReparsePoint) != 0 || new FileInfo(PathName).Length > 80)
            throw new IOException("待核对任务记录无法读取。");
        string id = File.ReadAllText(PathName);
        if (!ValidId(id)) throw new IOException("待核对任务编号无效，请联系客服核查。");
        return id;
    }

    internal static bool ValidId(string id)
        => Regex.IsMatch(id, @"\A[A-Za-z0-9-]{16,80}\z");

    internal void Save(string id)
    {
        if (!ValidId(id)) throw new IOException("任务编号无效。");
        // CreateNew makes a second Save throw while an earlier id is still stored.
        using var file = new FileStream(PathName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(Encoding.UTF8.GetBytes(id));
        file.Flush(true);
    }

    internal void Clear(string id)
    {
        if (Read() == id) File.Delete(PathName);
    }
}
