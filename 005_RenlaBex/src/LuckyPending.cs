/*
 * Keeps at most one pending lucky-draw record per account, in a small JSON file beside that
 * account's chat journal, holding an epoch and a generated request id. Save creates the file and
 * never overwrites an existing one. Read validates it, and Clear deletes it only after it
 * validates.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal sealed class LuckyPending(string account)
{
    /// <summary>
    /// The account is lowercased before hashing, so names that differ only in case share one file.
    /// </summary>
    internal string PathName => Path.Combine(Path.GetDirectoryName(PaidChatJournal.AccountPath(account))!, "lucky_draw_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.ToLowerInvariant()))) + ".json");
    internal JsonElement? Read()
    {
        if (!File.Exists(PathName)) return null;
        // Reparse points and files over 512 bytes are refused before their contents are read.
        if ((File.GetAttributes(PathName) & FileAttributes.ReparsePoint) != 0 || new FileInfo(PathName).Length > 512)
            throw new IOException("原抽奖记录无法读取，请联系客服。");
        using var document = JsonDocument.Parse(File.ReadAllText(PathName));
        var root = document.RootElement;
        if (!Regex.IsMatch(root.GetProperty("epoch").GetString() ?? "", "\\A[a-f0-9]{32}\\z")
            || !AudioPending.ValidId(root.GetProperty("requestId").GetString() ?? ""))
            throw new IOException("原抽奖记录无法读取，请联系客服。");
        return root.Clone();
    }
    internal JsonElement Save(string epoch)
    {
        string id = Guid.NewGuid().ToString();
        var element = JsonSerializer.SerializeToElement(new { epoch, requestId = id });
        // CreateNew throws if a record already exists, so a pending request id is never replaced.
        using var file = new FileStream(PathName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(Encoding.UTF8.GetBytes(element.GetRawText()));
        file.Flush(true);
        return element;
    }
    /// <summary>
    /// Reading first means a malformed record throws instead of being deleted.
    /// </summary>
    internal void Clear() { if (Read() is not null) File.Delete(PathName); }
}
