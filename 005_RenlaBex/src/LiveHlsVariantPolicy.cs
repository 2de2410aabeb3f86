/*
 * Classifies and orders HLS variant entries, judging each from its attribute text and its URL
 * line. IsVideoVariant separates video from audio-only variants. CompareForCompatibility sorts by
 * a rank that favours mid-range heights, then by height, bandwidth and URL. Attribute lookups go
 * through AttributeValue and ParsePositiveInt, which turn missing or malformed values into an
 * empty string or zero, and null inputs are treated as empty.
 */
using System;

namespace RenlaBex
{
    public static class LiveHlsVariantPolicy
    {
        public static bool IsVideoVariant(string variantInfo, string variantUrlLine)
        {
            var attributes = Safe(variantInfo).ToLowerInvariant();
            var url = Safe(variantUrlLine).ToLowerInvariant();
            // A RESOLUTION attribute or a known video codec decides video at once, an audio-only
            // codec list decides audio, and anything else is settled by keywords in the URL.
            if (attributes.Contains("resolution=", StringComparison.Ordinal)) return true;
            if (ContainsVideoCodec(attributes)) return true;
            if (ContainsAudioCodec(attributes) && !ContainsVideoCodec(attributes)) return false;

            return !url.Contains("audio", StringComparison.Ordinal) &&
                   !url.Contains("aac", StringComparison.Ordinal) &&
                   !url.Contains("mp3", StringComparison.Ordinal);
        }

        public static int CompareForCompatibility(
            string leftInfo,
            string leftUrlLine,
            string rightInfo,
            string rightUrlLine)
        {
            var leftRank = CompatibilityRank(leftInfo, leftUrlLine);
            var rightRank = CompatibilityRank(rightInfo, rightUrlLine);
            // Ascending order puts lower ranks first; the later tie-breakers apply only when both
            // sides carry a positive value, so a missing height or bandwidth never outweighs a
            // known one.
            if (leftRank != rightRank) return leftRank.CompareTo(rightRank);

            var leftHeight = VideoHeight(leftInfo);
            var rightHeight = VideoHeight(rightInfo);
            if (leftHeight > 0 && rightHeight > 0 && leftHeight != rightHeight)
                return leftHeight.CompareTo(rightHeight);

            var leftBandwidth = Bandwidth(leftInfo);
            var rightBandwidth = Bandwidth(rightInfo);
            if (leftBandwidth > 0 && rightBandwidth > 0 && leftBandwidth != rightBandwidth)
                return leftBandwidth.CompareTo(rightBandwidth);

            // Ordinal URL comparison keeps the order deterministic when everything else ties.
            return string.Compare(Safe(leftUrlLine), Safe(rightUrlLine), StringComparison.Ordinal);
        }

        public static int CompatibilityRank(string variantInfo, string variantUrlLine)
        {
            // Heights of 360–540 rank best, then 541–720, below 360, 721–1080 and above 1080; for
            // example, 1280x720 gives rank 1 and 1920x1080 gives rank 3.
            var height = VideoHeight(variantInfo);
            if (height >= 360 && height <= 540) return 0;
            if (height > 540 && height <= 720) return 1;
            if (height > 0 && height < 360) return 2;
            if (height > 720 && height <= 1080) return 3;
            if (height > 1080) return 4;

            // Without a usable height, a video codec ranks like a 720-line variant, an
            // unclassified URL ranks 5 and an audio-looking URL ranks last at 6.
            var attributes = Safe(variantInfo).ToLowerInvariant();
            var url = Safe(variantUrlLine).ToLowerInvariant();
            if (ContainsVideoCodec(attributes)) return 1;
            if (!url.Contains("audio", StringComparison.Ordinal) &&
                !url.Contains("aac", StringComparison.Ordinal) &&
                !url.Contains("mp3", StringComparison.Ordinal))
            {
                return 5;
            }
            return 6;
        }

        public static int VideoHeight(string variantInfo)
        {
            var resolution = AttributeValue(variantInfo, "resolution");
            // Height is the text after the first x, matched case-insensitively, so "1920x1080"
            // yields 1080 and a value with no x yields 0.
            var separator = resolution.ToLowerInvariant().IndexOf('x');
            if (separator >= 0 && separator + 1 < resolution.Length)
                return ParsePositiveInt(resolution.Substring(separator + 1));
            return 0;
        }

        public static int Bandwidth(string variantInfo)
        {
            return ParsePositiveInt(AttributeValue(variantInfo, "bandwidth"));
        }

        private static bool ContainsVideoCodec(string value)
        {
            return value.Contains("avc1", StringComparison.Ordinal) ||
                   value.Contains("hev1", StringComparison.Ordinal) ||
                   value.Contains("hvc1", StringComparison.Ordinal) ||
                   value.Contains("dvhe", StringComparison.Ordinal) ||
                   value.Contains("vp09", StringComparison.Ordinal);
        }

        private static bool ContainsAudioCodec(string value)
        {
            return value.Contains("mp4a", StringComparison.Ordinal) ||
                   value.Contains("aac", StringComparison.Ordinal) ||
                   value.Contains("ac-3", StringComparison.Ordinal) ||
                   value.Contains("ec-3", StringComparison.Ordinal);
        }

        private static string AttributeValue(string variantInfo, string key)
        {
            var value = Safe(variantInfo);
            var lower = value.ToLowerInvariant();
            var needle = Safe(key).ToLowerInvariant() + "=";
            var start = lower.IndexOf(needle, StringComparison.Ordinal);
            // A match counts only at the start of the text or right after a comma or colon, so a
            // search for bandwidth skips AVERAGE-BANDWIDTH=; the index found in the lowered copy
            // is then used on the original text.
            while (start >= 0 && start > 0 && lower[start - 1] != ',' && lower[start - 1] != ':')
                start = lower.IndexOf(needle, start + needle.Length, StringComparison.Ordinal);
            if (start < 0) return "";
            start += needle.Length;
            // The value runs up to the next comma, is trimmed and has its quotes removed.
            var end = value.IndexOf(',', start);
            if (end < 0) end = value.Length;
            return value.Substring(start, end - start).Trim().Replace("\"", "", StringComparison.Ordinal);
        }

        private static int ParsePositiveInt(string value)
        {
            var text = Safe(value).Trim();
            var index = 0;
            while (index < text.Length && char.IsDigit(text[index])) index++;
            // Only leading digits are read, so "1080p" gives 1080, while zero, no digits or a
            // number too large for int gives 0.
            return index > 0 && int.TryParse(text.Substring(0, index), out var result) && result > 0
                ? result : 0;
        }

        private static string Safe(string value)
        {
            return value ?? "";
        }
    }
}
