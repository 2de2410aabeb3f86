/*
 * Confirms that a downloaded audio file has the quality the user picked. Requirement turns the
 * reference's type and qn values and the label into a tag. Inspect measures the file from a FLAC
 * STREAMINFO block, from MP4 boxes or from MPEG audio frames. Validate throws when Matches says
 * the tag and the measurement disagree.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenlaBex;

public static class MusicDownloadQuality
{
    /// <summary>
    /// Rules run in order and the first hit wins. On the hi-res line &amp;&amp; binds tighter than
    /// ||, so a hi-res label alone suffices. An empty label, or one containing 默认, that hits
    /// nothing yields an empty tag, which skips the check.
    /// </summary>
    public static string Requirement(string reference, string label)
    {
        var kind = MusicClient.QueryParamValue(reference, "type");
        var wire = MusicClient.WireQuality(MusicClient.QueryParamValue(reference, "qn"));
        var game = (label ?? "").ToLowerInvariant();
        if (kind == "xmla_url" && wire is "0" or "1" or "2") return "xmla";
        if (game.Contains("hi-res") || wire is "3" or "4" && kind == "wyy_url") return "hires";
        if (game.Contains("母带") || wire == "master") return "master";
        if (new[] { "全景", "hifi", "臻品", "品质 4", "品质 5", "3d", "清澈", "磁带", "多音轨" }.Any(game.Contains)) return "special";
        if (new[] { "无损", "lossless", "flac" }.Any(game.Contains) || wire == "2") return "lossless";
        if (new[] { "wyy_url", "qq_url", "kg_url", "kw_url", "mg_url", "qian_url", "qishui_url" }.Contains(kind))
        {
            // For qishui_url this quality is checked against 256 rather than 320.
            if (wire == "1" || game.Contains("高品质") || game.Contains("320")) return kind == "qishui_url" ? "256" : "320";
            if (wire == "0" || game.Contains("标准")) return "128";
            if (wire.Length > 0) return "special";
        }
        if (game.Contains("320")) return "320";
        if (game.Contains("128")) return "128";
        return !game.Contains("默认") && game.Length != 0 ? "special" : "";
    }

    /// <summary>
    /// Numeric tags need MP3 or AAC within ±10% of the target, so "320" allows 288000 to 352000
    /// bps. "special" always returns false, so Validate rejects it.
    /// </summary>
    public static bool Matches(string want, Audio actual)
    {
        if (want.Length == 0) return true;
        if (want == "lossless") return actual.Codec == "FLAC" && actual.Bits >= 16 && actual.Rate >= 44_100;
        if (want == "hires") return actual.Codec == "FLAC" && actual.Bits >= 24 && actual.Rate >= 44_100;
        if (want == "master") return actual.Codec == "FLAC" && actual.Bits >= 24 && actual.Rate >= 192_000;
        if (want == "xmla") return actual.Codec is "AAC" or "MP3" && actual.Bitrate > 0;
        return want != "special" && int.Parse(want) * 1000 is var target && actual.Codec is "MP3" or "AAC" && actual.Bitrate >= target * 0.9 && actual.Bitrate <= target * 1.1;
    }

    /// <summary>
    /// An empty requirement returns before the file is opened.
    /// </summary>
    public static void Validate(string path, string reference, string label, CancellationToken cancellation = default)
    {
        var want = Requirement(reference, label);
        if (want.Length == 0) return;
        var actual = Inspect(path, cancellation);
        if (!Matches(want, actual)) throw new InvalidOperationException($"下载文件不符合所选“{(string.IsNullOrEmpty(label) ? want : label)}”（实测：{actual.Codec} {actual.Bitrate / 1000} kbps，{actual.Bits}位/{actual.Rate}Hz），未保存。该品质不可用或无法核验，请重新选择。");
    }

    public static Audio Inspect(string path, CancellationToken cancellation = default)
    {
        using var file = File.OpenRead(path);
        var unknown = new Audio("未知", 0, 0, 0);
        // 42 bytes hold the fLaC marker, a 4-byte block header and the 34-byte STREAMINFO body.
        if (file.Length < 42) return unknown;
        var head = new byte[42];
        file.ReadExactly(head);
        if (head.AsSpan(0, 4).SequenceEqual("fLaC"u8) && (head[4] & 0x7f) == 0)
        {
            // Bytes 18–25 pack a 20-bit sample rate, 3 channel bits and 5 bits of depth minus one.
            // FLAC bitrate stays 0.
            var value = BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(18, 8));
            return new("FLAC", 0, (int)((value >> 36) & 31) + 1, (int)(value >> 44));
        }
        if (head.AsSpan(4, 4).SequenceEqual("ftyp"u8)) { var info = new Audio("未知", 0, 0, 0); Mp4(file, 0, file.Length, 0, ref info, new long[3]); return info; }
        // The ID3v2 size is four 7-bit bytes plus the 10-byte header, and 10 more with a footer.
        // Size bytes 00 00 02 01 give 257, so scanning starts at 267.
        long start = 0; if (head.AsSpan(0, 3).SequenceEqual("ID3"u8)) start = 10 + ((head[6] & 0x7f) << 21) + ((head[7] & 0x7f) << 14) + ((head[8] & 0x7f) << 7) + (head[9] & 0x7f) + ((head[5] & 0x10) != 0 ? 10 : 0);
        var fileEnd = file.Length; long audioBytes = 0; int frames = 0, rate = 0;
        var position = start;
        while (position + 4 < fileEnd)
        {
            // If no frame is found within 1 MiB of start, the search ends. After the first frame,
            // any bad header ends the scan.
            cancellation.ThrowIfCancellationRequested(); if (frames == 0 && position - start > 1_048_576) break;
            file.Position = position; var value = U32(file);
            var version = (int)((value >> 19) & 3); var layer = (int)((value >> 17) & 3); var bitrateIndex = (int)((value >> 12) & 15); var sampleIndex = (int)((value >> 10) & 3);
            if ((value & 0xffe00000) != 0xffe00000 || version == 1 || layer != 1 || bitrateIndex is 0 or 15 || sampleIndex == 3) { if (frames > 0) break; position++; continue; }
            var bitrates = version == 3 ? new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 } : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
            var sample = new[] { 44100, 48000, 32000 }[sampleIndex] / (version == 3 ? 1 : version == 2 ? 2 : 4);
            // Frame bytes are 144 (or 72) × bitrate / rate plus the padding bit, so 128 kbps at
            // 44100 Hz gives 417.
            var kbps = bitrates[bitrateIndex] * 1000; var size = (version == 3 ? 144 : 72) * kbps / sample + (int)((value >> 9) & 1);
            if (position + size > file.Length) break;
            // The first frame's bitrate is not summed, so frames of 128, 320 and 320 kbps average
            // 320000 bps. Fewer than three frames stays unknown.
            if (frames++ > 0) audioBytes += kbps; rate = sample; position += size;
        }
        return frames >= 3 ? new Audio("MP3", (int)(audioBytes / (frames - 1)), 0, rate) : unknown;
    }

    private static uint U32(Stream f) { Span<byte> b = stackalloc byte[4]; f.ReadExactly(b); return BinaryPrimitives.ReadUInt32BigEndian(b); }
    private static long U64(Stream f) { Span<byte> b = stackalloc byte[8]; f.ReadExactly(b); return BinaryPrimitives.ReadInt64BigEndian(b); }
    /// <summary>
    /// Walks MP4 boxes recursively up to depth 8. info collects a duration in ms, summed sample
    /// sizes in bytes and a flag from a handler box.
    /// </summary>
    private static void Mp4(FileStream f, long start, long end, int depth, ref Audio audio, long[] info)
    {
        if (depth > 8) return;
        for (var position = start; position + 8 <= end;)
        {
            f.Position = position; long size = U32(f); var type = U32(f); var header = position + 8;
            // Size 1 means a 64-bit size follows, and size 0 runs to the parent's end. Sizes that
            // don't fit stop this level.
            if (size == 1) { size = U64(f); header += 8; } else if (size == 0) size = end - position;
            if (size < header - position || size > end - position) return;
            var next = position + size;
            // One box type gets fresh state. When its flag, duration and byte total are all set,
            // it supplies audio with bitrate bytes × 8000 / ms, e.g. 4,000,000 bytes over 100,000
            // ms gives 320,000 bps, and the last such box wins. Sample sizes come from a fixed
            // size × count, or from a per-sample table capped at 10,000,000 entries.
            if (type == 1953653099) { var children = new long[3]; var child = new Audio("未知", 0, 0, 0); Mp4(f, header, next, depth + 1, ref child, children); if (children[2] == 1 && children[0] > 0 && children[1] > 0) audio = child with { Bitrate = (int)(children[1] * 8000 / children[0]) }; }
            else if (type is 1835297121 or 1835626086 or 1836019574 or 1937007212) Mp4(f, header, next, depth + 1, ref audio, info);
            else if (type == 1751411826 && next - header >= 12) { f.Position = header + 8; info[2] = U32(f) == 1936684398 ? 1 : 0; }
            else if (type == 1937011556 && next - header >= 16) { f.Position = header + 12; if (U32(f) == 1836069985) audio = audio with { Codec = "AAC" }; }
            else if (type == 1835296868 && next - header >= 24)
            { f.Position = header; int version = f.ReadByte(); if (version == 1 && next - header < 32) return; f.Position = header + (version == 1 ? 20 : 12); long scale = U32(f), duration = (long)(version == 1 ? (ulong)U64(f) : U32(f)); if (scale > 0 && duration > 0) info[0] = duration * 1000 / scale; }
            else if (type == 1937011578 && next - header >= 12) { f.Position = header + 4; long fixed_ = U32(f), count = U32(f); if (fixed_ > 0) info[1] = fixed_ * count; else if (count <= 10_000_000 && count * 4 <= next - f.Position) for (long i = 0; i < count; i++) info[1] += U32(f); }
            position = next;
        }
    }

    /// <summary>
    /// Bitrate is in bps and Rate in Hz; zero means not measured.
    /// </summary>
    public sealed record Audio(string Codec, int Bitrate, int Bits, int Rate);
}
