/*
 * Imports plain-text novels into a per-owner folder and serves them back through a small
 * path-and-query request interface. Import decodes and checks the text, splits it at chapter
 * headings and into pieces of at most PartChars characters, then writes one UTF-8 body file and a
 * JSON catalog that holds each piece's byte offset and length. Both files are named by the SHA-256
 * of the text. Request lists catalogs, returns one catalog with its saved progress, or reads a
 * single piece by seeking into the body. Find and Put read and write a separate progress file per
 * book, and every Replace call runs under the shared Gate lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace RenlaBex;
internal sealed class LocalNovelStore
{
    /// <summary>
    /// MaxBytes caps the raw upload at 16 MiB. PartChars caps each stored piece and also bounds a
    /// saved reading offset.
    /// </summary>
    internal const int MaxBytes = 16 * 1024 * 1024, PartChars = 12000;
    private static readonly object Gate = new();
    /// <summary>
    /// Matches a whole line that is either a numbered heading (up to 24 numeral characters followed
    /// by one of the listed unit characters) or "chapter" plus up to eight digits, with at most 60
    /// trailing characters in each case; Multiline makes ^ and $ work per line, and the two-second
    /// timeout makes a slow match throw instead of hanging.
    /// </summary>
    private static readonly Regex Heading = new(@"^[ \t]*(第[0-9零〇一二三四五六七八九十百千万两壹贰叁肆伍陆柒捌玖拾]{1,24}[章节回卷部篇集][^\n]{0,60}|chapter[ \t]+[0-9]{1,8}[^\n]{0,60})[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromSeconds(2));
    private readonly string root, prefix;
    /// <summary>
    /// The owner string is hashed into the file name prefix, so several owners can share one root
    /// without listing each other's books.
    /// </summary>
    public LocalNovelStore(string root, string owner) { this.root = root; prefix = "local-novel-" + Digest(owner) + "-"; }
    private static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    private string FilePath(string id, string suffix)
    {
        // Only a 64-character lowercase hex id, the form Digest produces, can reach a file name,
        // so separators or dots in a caller-supplied id never become part of the path.
        if (!Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z")) throw new IOException("本地小说身份无效");
        return Path.Combine(root, prefix + id + suffix);
    }
    private static void Replace(string path, byte[] bytes)
    {
        // Writing a side file and flushing it to disk before the overwriting move means readers
        // see either the old file or the complete new one.
        using (FileStream output = new(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
        File.Move(path + ".tmp", path, true);
    }
    internal static string Decode(byte[] bytes)
    {
        // Strict UTF-8 is the default. The checks below switch to UTF-16 when they find a byte
        // order mark, and skip the mark itself.
        Encoding encoding = new UTF8Encoding(false, true); int skip = 0;
        if (bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191) skip = 3;
        else if (bytes.Length >= 2 && bytes[0] == 255 && bytes[1] == 254) { encoding = new UnicodeEncoding(false, false, true); skip = 2; }
        else if (bytes.Length >= 2 && bytes[0] == 254 && bytes[1] == 255) { encoding = new UnicodeEncoding(true, false, true); skip = 2; }
        string text;
        try { text = encoding.GetString(bytes, skip, bytes.Length - skip); }
        catch (DecoderFallbackException) when (skip == 0)
        {
            // Only unmarked text that fails strict UTF-8 is retried with code page 54936; a marked
            // file that fails to decode lets the exception propagate.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
        }
        // Line endings are normalized to \n before the size check, so the 8,000,000-character
        // limit and all later heading and piece offsets refer to this normalized text.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (text.Length == 0 || text.Length > 8000000) throw new IOException("小说为空或正文超过800万字，请拆分后导入。");
        // Any control character other than newline and tab rejects the file as non-text.
        if (text.Any(c => c < 32 && c != '\n' && c != '\t')) throw new IOException("文件不是可读取的TXT小说。");
        return text;
    }
    internal JsonObject Import(Stream input, string name, CancellationToken ct)
    {
        if (!name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择TXT小说，支持UTF-8、UTF-16和GB18030编码，最大16MB。");
        using MemoryStream raw = new(); byte[] buffer = new byte[8192]; int read;
        // The size is checked before each write, so an input even one byte over MaxBytes is
        // refused without buffering all of it.
        while ((read = input.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); if (raw.Length + read > MaxBytes) throw new IOException("TXT文件超过16MB，请拆分后导入。"); raw.Write(buffer, 0, read); }
        // The book id is the hash of the decoded, normalized text, so the same text imported again
        // under another name or encoding overwrites the same files.
        ct.ThrowIfCancellationRequested(); string text = Decode(raw.ToArray()), hash = Digest(text);
        // The title is the file name minus ".txt", with control characters turned into spaces; it
        // gets a default when empty and is cut to 200 characters.
        string title = new string(name[..^4].Select(c => c < 32 ? ' ' : c).ToArray()).Trim(); if (title.Length == 0) title = "本地小说"; if (title.Length > 200) title = title[..200];
        // Part 0 starts at offset 0 under a default title so that text before the first heading is
        // kept. A heading found at index 0 renames that part instead of adding an empty one.
        List<int> starts = [0]; List<string> titles = ["正文"];
        foreach (Match match in Heading.Matches(text)) { ct.ThrowIfCancellationRequested(); if (starts.Count >= 10000) throw new IOException("章节过多，请拆分后导入。"); if (match.Index == 0) titles[0] = match.Value.Trim(); else { starts.Add(match.Index); titles.Add(match.Value.Trim()); } }
        JsonArray items = [];
        using MemoryStream output = new();
        for (int part = 0; part < starts.Count; part++)
        {
            // continuation counts the pieces of one part. The first piece keeps the heading title,
            // the second gets the suffix with 2, the third with 3.
            int end = part + 1 < starts.Count ? starts[part + 1] : text.Length, continuation = 0;
            for (int offset = starts[part]; offset < end;)
            {
                ct.ThrowIfCancellationRequested();
                int next = Math.Min(end, offset + PartChars);
                // A long part is cut after the last newline at or before the limit if that piece
                // keeps more than 6000 characters; with offset 0 and a newline at 11500, for
                // example, the piece ends at 11501. Otherwise the cut falls at the limit, stepping
                // back one char so a surrogate pair is not split.
                if (next < end) { int line = text.LastIndexOf('\n', next); if (line > offset + 6000) next = line + 1; else if (char.IsHighSurrogate(text[next - 1])) next--; }
                string chapter = text[offset..next].Trim(); offset = next;
                // Pieces that are only whitespace get no catalog entry and use no id.
                if (chapter.Length == 0) continue;
                byte[] bytes = Encoding.UTF8.GetBytes(chapter);
                string chapterTitle = titles[part] + (continuation++ == 0 ? "" : "（续" + continuation + "）");
                if (items.Count >= 10000) throw new IOException("章节过多，请拆分后导入。");
                // Ids run from 1 in write order. offset is the body's byte length before this
                // piece is appended, so offset plus length addresses exactly this piece's UTF-8
                // bytes.
                items.Add(new JsonObject { ["id"] = (items.Count + 1).ToString(), ["title"] = chapterTitle, ["offset"] = output.Length, ["length"] = bytes.Length });
                output.Write(bytes);
            }
        }

        JsonObject meta = new() { ["id"] = hash, ["title"] = title, ["author"] = "", ["items"] = items, ["bytes"] = output.Length };
        lock (Gate)
        {
            ct.ThrowIfCancellationRequested();
            // The body is written before the catalog, with a cancellation check in between.
            // Metadata compares the body's size with the catalog's byte total, which exposes a
            // catalog that does not match its body.
            Replace(FilePath(hash, ".txt"), output.ToArray()); ct.ThrowIfCancellationRequested();
            Replace(FilePath(hash, ".json"), Encoding.UTF8.GetBytes(meta.ToJsonString()));
        }
        return meta;
    }
    private JsonObject Metadata(string id)
    {
        string path = FilePath(id, ".json");
        // Catalogs over 8 MiB are rejected before being read into memory.
        if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new IOException("本地小说目录无效");
        JsonObject meta = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // A catalog is accepted only if its id matches the request, its title is non-empty, it has
        // 1 to 10000 entries, and the body file's length equals its byte total. A missing key
        // throws through the null-forgiving access instead of passing.
        if (meta["id"]!.GetValue<string>() != id || string.IsNullOrEmpty(meta["title"]!.GetValue<string>()) || meta["items"]!.AsArray().Count is 0 or > 10000 || new FileInfo(FilePath(id, ".txt")).Length != meta["bytes"]!.GetValue<long>()) throw new IOException("本地小说不完整，请重新导入原TXT。");
        return meta;
    }
    internal System.Text.Json.JsonElement Request(string path, CancellationToken ct)
    {
        // The path is joined to a fixed absolute origin only so that Uri can split it into a path
        // and a query.
        ct.ThrowIfCancellationRequested(); Uri url = new("https://local.invalid" + path);
        // Each pair is split at its first '=' and its value is unescaped. A repeated key makes
        // ToDictionary throw.
        Dictionary<string, string> query = url.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
        if (query.GetValueOrDefault("source") != "local") throw new IOException("本地来源无效");
        JsonObject response = new() { ["ok"] = true };
        if (url.AbsolutePath == "/api/novels/books")
        {
            JsonArray books = [];
            foreach (string file in Directory.EnumerateFiles(root, prefix + "*.json").Order())
            {
                ct.ThrowIfCancellationRequested(); string name = Path.GetFileName(file);
                // Files that are not exactly prefix plus hash plus ".json" are skipped. A catalog
                // that fails Metadata makes the whole listing throw.
                if (!Regex.IsMatch(name, "\\A" + Regex.Escape(prefix) + "[a-f0-9]{64}\\.json\\z")) continue;
                // Slicing off the prefix and ".json" leaves the hash, which Metadata validates
                // again.
                JsonObject meta = Metadata(name[prefix.Length..^5]);
                books.Add(new JsonObject { ["id"] = meta["id"]!.DeepClone(), ["title"] = meta["title"]!.DeepClone(), ["author"] = "" });
            }
            response["items"] = books; return System.Text.Json.JsonSerializer.SerializeToElement(response);
        }
        // Every other operation needs a valid book id. A missing one becomes empty and fails the
        // check in FilePath.
        string book = query.GetValueOrDefault("book") ?? "";
        JsonObject metadata = Metadata(book);
        if (url.AbsolutePath == "/api/novels/catalog") { response["items"] = metadata["items"]!.DeepClone(); response["_progress"] = Find(book); return System.Text.Json.JsonSerializer.SerializeToElement(response); }
        if (url.AbsolutePath != "/api/novels/chapter") throw new IOException("本地小说操作无效");
        // A missing chapter key yields null, which matches no id and ends in the not-found error
        // below.
        string chapter = query.GetValueOrDefault("chapter")!;
        JsonNode? entry = metadata["items"]!.AsArray().FirstOrDefault(r => r!["id"]!.GetValue<string>() == chapter);
        if (entry is null) throw new IOException("本地章节不存在，请重新导入原TXT。");
        long offset = entry["offset"]!.GetValue<long>(); int length = entry["length"]!.GetValue<int>();
        // Catalog values are checked before seeking. length must be 1 to 48000, which covers a
        // 12000-character piece at up to 4 UTF-8 bytes per char, and the range must end inside the
        // body.
        if (offset < 0 || length is < 1 or > 48000 || offset + length > metadata["bytes"]!.GetValue<long>()) throw new IOException("本地章节范围无效");
        byte[] bytes = new byte[length]; using (FileStream input = File.OpenRead(FilePath(book, ".txt"))) { input.Position = offset; input.ReadExactly(bytes); } ct.ThrowIfCancellationRequested();
        // Strict decoding makes a range that does not fall on character boundaries throw instead
        // of returning garbled text.
        response["book"] = book; response["chapter"] = chapter; response["text"] = new UTF8Encoding(false, true).GetString(bytes);
        return System.Text.Json.JsonSerializer.SerializeToElement(response);
    }
    internal JsonObject? Find(string id)
    {
        // Reading under Gate serializes this with Put. An absent file means no progress and
        // returns null, and files over 8192 bytes are rejected before parsing.
        lock (Gate) { string path = FilePath(id, ".progress.json"); if (!File.Exists(path)) return null; if (new FileInfo(path).Length > 8192) throw new IOException("本地阅读记录无效"); JsonObject item = JsonNode.Parse(File.ReadAllText(path))!.AsObject(); ValidateProgress(item, id); return item; }
    }
    internal void Put(JsonObject item)
    {
        // The book id is taken from the item itself and validated before the file is replaced.
        lock (Gate) { string id = item["book"]!.GetValue<string>(); ValidateProgress(item, id); Replace(FilePath(id, ".progress.json"), Encoding.UTF8.GetBytes(item.ToJsonString())); }
    }
    private void ValidateProgress(JsonObject item, string id)
    {
        // The FilePath call is made only for its id check. The progress must name the local source
        // and this book, a chapter id from 1 to 99999 without leading zeros, and an offset from 0
        // to PartChars.
        FilePath(id, ".json"); if (item["source"]!.GetValue<string>() != "local" || item["book"]!.GetValue<string>() != id || !Regex.IsMatch(item["chapter"]!.GetValue<string>(), "\\A[1-9][0-9]{0,4}\\z") || item["offset"]!.GetValue<int>() is < 0 or > PartChars) throw new IOException("本地阅读记录无效");
    }
}
