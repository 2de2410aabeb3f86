// Stand-in for the subtitle OCR models that SubtitleComponents downloads from the updates host (a
// trained text detector and recognizer that can't be had). It writes two small fixed ONNX graphs that
// do real inference: det.onnx turns light text on a dark frame into a probability map, and rec.onnx
// matches the glyphs of characters.txt (rendered here with the font the frames use) by normalized
// cross-correlation, giving per-column CTC probabilities with class 0 as the blank.
// Run: mono SubtitleModels.exe <folder>; it also writes the .gz downloads and SubtitleComponents.json,
// the manifest that 005 embeds (copy it to 005_RenlaBex/ when the models change).
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SubtitleModels;

public static class Generator
{
    public const string Characters = "字幕识别测试";
    public const string FontName = "Microsoft YaHei";
    public const float FontSize = 36;
    // The recognizer's input height, the rows a glyph may sit above or below its template, the
    // template sizes tried, the correlation a glyph must beat to win over the blank, and the softmax
    // sharpness.
    private const int Height = 48, Shift = 7;
    private static readonly float[] Scales = [1f, .93f, .86f];
    private const float Blank = .75f, Sharpness = 20f;

    private static int Main(string[] args)
    {
        Write(args[0]);
        return 0;
    }

    /// <summary>Writes the models, their downloads and the manifest into the folder; returns the manifest.</summary>
    public static string Write(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "det.onnx"), Detector());
        File.WriteAllBytes(Path.Combine(folder, "rec.onnx"), Recognizer());
        File.WriteAllText(Path.Combine(folder, "characters.txt"), string.Concat(Characters.Select(c => c + "\n")), new UTF8Encoding(false));
        var files = new List<string>();
        foreach (var (name, source, platform) in new[]
        {
            ("det.onnx", folder, "all"), ("rec.onnx", folder, "all"), ("characters.txt", folder, "all"),
            ("onnxruntime.dll", AppDomain.CurrentDomain.BaseDirectory, "windows-x64"),
            ("onnxruntime_providers_shared.dll", AppDomain.CurrentDomain.BaseDirectory, "windows-x64"),
        })
        {
            var content = File.ReadAllBytes(Path.Combine(source, name));
            using var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress, true)) gzip.Write(content, 0, content.Length);
            var download = "ocr-" + name + ".gz";
            File.WriteAllBytes(Path.Combine(folder, download), packed.ToArray());
            files.Add($"{{\"platform\":\"{platform}\",\"name\":\"{name}\",\"size\":{content.Length},\"sha256\":\"{Hash(content)}\"," +
                $"\"download\":\"{download}\",\"downloadSize\":{packed.Length},\"downloadSha256\":\"{Hash(packed.ToArray())}\"}}");
        }
        var manifest = "{\"schema\":1,\"version\":\"ocr-standin-1\",\"baseUrl\":\"https://updates.example/haozhui_update/\",\"files\":[\n" +
            string.Join(",\n", files) + "\n]}\n";
        File.WriteAllText(Path.Combine(folder, "SubtitleComponents.json"), manifest);
        return manifest;
    }

    private static string Hash(byte[] content)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(content).Select(b => b.ToString("x2")));
    }

    private static byte[] Detector()
    {
        // Input is RGB normalized with the ImageNet mean and deviation; the 1x1 convolution undoes it
        // into 20 * (gray - 0.5), so the sigmoid marks light pixels, and the max pool joins the
        // strokes of a line into one region.
        float[] mean = [.485f, .456f, .406f], deviation = [.229f, .224f, .225f];
        var graph = new Graph();
        var light = graph.Node("Conv", ["x", graph.Constant([1, 3, 1, 1], deviation.Select(d => 20 * d / 3).ToArray()), graph.Constant([1], [20 * (mean.Sum() / 3 - .5f)])]);
        var map = graph.Node("MaxPool", [graph.Node("Sigmoid", [light])], ("kernel_shape", new long[] { 9, 25 }), ("pads", new long[] { 4, 12, 4, 12 }));
        return graph.Model(map, "h", "w");
    }

    private static byte[] Recognizer()
    {
        var cores = Characters.Select(Core).ToArray();
        var width = cores.Max(c => c.Width) + 2;
        var templates = new List<float>();
        foreach (var core in cores)
        {
            foreach (var scale in Scales)
            {
                int w = (int)Math.Round(core.Width * scale), h = (int)Math.Round(Height * scale);
                using var scaled = Resize(core, new Rectangle(0, 0, core.Width, core.Height), w, h);
                var pixels = Gray(scaled);
                var canvas = new float[Height * width];
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++) canvas[(y + (Height - h) / 2) * width + x + (width - w) / 2] = pixels[y, x];
                // Zero mean and unit length, so the convolution gives the correlation's numerator.
                var average = canvas.Average();
                var length = (float)Math.Sqrt(canvas.Sum(v => (v - average) * (v - average)));
                templates.AddRange(canvas.Select(v => (v - average) / length));
            }
            core.Dispose();
        }
        int classes = Characters.Length, size = Height * width;
        var graph = new Graph();
        // Gray in 0..1 from the input normalized as (v / 255 - 0.5) / 0.5; padding lets a glyph sit a
        // few rows off and gives one output column per input column.
        var gray = graph.Node("Conv", ["x", graph.Constant([1, 3, 1, 1], [1 / 6f, 1 / 6f, 1 / 6f]), graph.Constant([1], [.5f])]);
        var padded = graph.Node("Pad", [gray, graph.Constant([0, 0, Shift, width / 2, 0, 0, Shift, width - 1 - width / 2])]);
        var numerator = graph.Node("Conv", [padded, graph.Constant([classes * Scales.Length, 1, Height, width], templates.ToArray())]);
        var ones = graph.Constant([1, 1, Height, width], Enumerable.Repeat(1f, size).ToArray());
        var sum = graph.Node("Conv", [padded, ones]);
        var squares = graph.Node("Conv", [graph.Node("Mul", [padded, padded]), ones]);
        var variance = graph.Node("Relu", [graph.Node("Sub", [squares, graph.Node("Mul", [graph.Node("Mul", [sum, sum]), graph.Constant([], [1f / size])])])]);
        var correlation = graph.Node("Div", [numerator, graph.Node("Sqrt", [graph.Node("Add", [variance, graph.Constant([], [1f])])])]);
        // Best size and row per character and column, then the blank's fixed score before them.
        var perClass = graph.Node("ReduceMax", [graph.Node("Reshape", [correlation, graph.Constant([1, classes, -1, 0])])], ("axes", new long[] { 2 }), ("keepdims", 0L));
        var blank = graph.Node("Add", [graph.Node("Mul", [graph.Node("ReduceMax", [perClass], ("axes", new long[] { 1 }), ("keepdims", 1L)), graph.Constant([], [0f])]), graph.Constant([], [Blank])]);
        var logits = graph.Node("Mul", [graph.Node("Concat", [blank, perClass], ("axis", 1L)), graph.Constant([], [Sharpness])]);
        var probabilities = graph.Node("Softmax", [graph.Node("Transpose", [logits], ("perm", new long[] { 0, 2, 1 }))], ("axis", 2L));
        return graph.Model(probabilities, Height.ToString(), "w");
    }

    /// <summary>
    /// One glyph as SubtitleOcr crops it: rendered like a subtitle frame, boxed where the detector
    /// marks it (gray above 0.4576, widened by the max pool), resized to the recognizer's height,
    /// then cut to the glyph's own columns.
    /// </summary>
    private static Bitmap Core(char glyph)
    {
        using var frame = new Bitmap(640, 160);
        using (var graphics = Graphics.FromImage(frame))
        using (var font = new Font(FontName, FontSize))
        {
            graphics.Clear(Color.Black);
            graphics.DrawString(glyph.ToString(), font, Brushes.White, 90, 45);
        }
        var gray = Gray(frame);
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (var y = 0; y < frame.Height; y++)
            for (var x = 0; x < frame.Width; x++)
                if (gray[y, x] > .4576f) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        var area = Rectangle.FromLTRB(Math.Max(0, left - 12), Math.Max(0, top - 4), Math.Min(frame.Width, right + 13), Math.Min(frame.Height, bottom + 5));
        var width = (int)Math.Round(area.Width * (double)Height / area.Height);
        using var line = Resize(frame, area, width, Height);
        var margin = (int)Math.Round(12.0 * Height / area.Height);
        return Resize(line, new Rectangle(margin, 0, width - 2 * margin, Height), width - 2 * margin, Height);
    }

    private static Bitmap Resize(Bitmap source, Rectangle area, int width, int height)
    {
        var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(result);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(0, 0, width, height), area, GraphicsUnit.Pixel);
        return result;
    }

    private static float[,] Gray(Bitmap image)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var bytes = new byte[data.Stride * image.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        image.UnlockBits(data);
        var gray = new float[image.Height, image.Width];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var i = y * data.Stride + x * 3;
                gray[y, x] = (bytes[i] + bytes[i + 1] + bytes[i + 2]) / 765f;
            }
        return gray;
    }

    /// <summary>Builds an ONNX graph (opset 13) as protobuf: nodes, constant initializers, one input "x".</summary>
    private sealed class Graph
    {
        private readonly Proto _graph = new();
        private int _count;

        internal string Node(string op, string[] inputs, params (string Name, object Value)[] attributes)
        {
            var output = op + "_" + _count++;
            var node = new Proto();
            foreach (var input in inputs) node.Text(1, input);
            node.Text(2, output).Text(4, op);
            foreach (var (name, value) in attributes)
            {
                var attribute = new Proto().Text(1, name);
                if (value is long[] ints) { foreach (var i in ints) attribute.Int(8, i); attribute.Int(20, 7); }
                else attribute.Int(3, (long)value).Int(20, 2);
                node.Message(5, attribute);
            }
            _graph.Message(1, node);
            return output;
        }

        internal string Constant(long[] dims, float[] values)
        {
            var raw = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
            return Initializer(dims, 1, raw);
        }

        internal string Constant(long[] values)
        {
            var raw = new byte[values.Length * 8];
            Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
            return Initializer([values.Length], 7, raw);
        }

        private string Initializer(long[] dims, int type, byte[] raw)
        {
            var name = "c_" + _count++;
            var tensor = new Proto();
            foreach (var d in dims) tensor.Int(1, d);
            _graph.Message(5, tensor.Int(2, type).Text(8, name).Bytes(9, raw));
            return name;
        }

        /// <summary>Input "x" of shape [1, 3, height, width] (a name for a free size), float output.</summary>
        internal byte[] Model(string output, string height, string width)
        {
            var shape = new Proto();
            foreach (var dim in new[] { "1", "3", height, width })
                shape.Message(1, long.TryParse(dim, out var value) ? new Proto().Int(1, value) : new Proto().Text(2, dim));
            var input = new Proto().Text(1, "x").Message(2, new Proto().Message(1, new Proto().Int(1, 1).Message(2, shape)));
            var result = new Proto().Text(1, output).Message(2, new Proto().Message(1, new Proto().Int(1, 1)));
            _graph.Text(2, "subtitle").Message(11, input).Message(12, result);
            return new Proto().Int(1, 7).Text(2, "subtitle-models").Message(7, _graph).Message(8, new Proto().Int(2, 13)).ToArray();
        }
    }

    /// <summary>The protobuf wire format: varints, length-delimited bytes and nested messages.</summary>
    private sealed class Proto
    {
        private readonly MemoryStream _stream = new();
        internal byte[] ToArray() => _stream.ToArray();

        private void Varint(ulong value)
        {
            for (; value >= 0x80; value >>= 7) _stream.WriteByte((byte)(value | 0x80));
            _stream.WriteByte((byte)value);
        }

        internal Proto Int(int field, long value) { Varint((ulong)field << 3); Varint((ulong)value); return this; }
        internal Proto Bytes(int field, byte[] value) { Varint((ulong)field << 3 | 2); Varint((ulong)value.Length); _stream.Write(value, 0, value.Length); return this; }
        internal Proto Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
        internal Proto Message(int field, Proto value) => Bytes(field, value.ToArray());
    }
}
