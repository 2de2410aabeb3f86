using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RenlaBex;

/// <summary>
/// Reads the subtitle text of a video frame with the models SubtitleComponents installs: det.onnx
/// gives a text probability map, each text region is cropped and resized to rec.onnx's input
/// height, and the recognizer's per-column probabilities are decoded greedily (CTC, class 0 the
/// blank) over characters.txt. Lines that SubtitleCueGate finds unreadable are dropped.
/// </summary>
internal sealed class SubtitleOcr : IDisposable
{
    private static readonly float[] Mean = [.485f, .456f, .406f], Deviation = [.229f, .224f, .225f], Half = [.5f, .5f, .5f];
    private readonly InferenceSession _detector;
    private readonly InferenceSession _recognizer;
    private readonly string[] _characters;
    private readonly int _height;

    internal SubtitleOcr(string directory)
    {
        _characters = File.ReadAllLines(Path.Combine(directory, "characters.txt"), Encoding.UTF8);
        _detector = new InferenceSession(Path.Combine(directory, "det.onnx"));
        try { _recognizer = new InferenceSession(Path.Combine(directory, "rec.onnx")); }
        catch { _detector.Dispose(); throw; }
        var height = _recognizer.InputMetadata.Values.First().Dimensions[2];
        _height = height > 0 ? height : 48;
    }

    /// <summary>
    /// Returns the readable lines top to bottom, one per line of the result; "" when the frame
    /// shows no text.
    /// </summary>
    internal string Read(Bitmap frame)
    {
        var lines = new List<string>();
        foreach (var box in Detect(frame))
        {
            using var line = Resize(frame, box, Math.Max(1, (int)Math.Round(box.Width * (double)_height / box.Height)), _height);
            var (text, confidence) = Recognize(line);
            if (SubtitleCueGate.IsReadable(text, confidence)) lines.Add(text);
        }
        return string.Join("\n", lines);
    }

    public void Dispose()
    {
        _detector.Dispose();
        _recognizer.Dispose();
    }

    private List<Rectangle> Detect(Bitmap frame)
    {
        // The detector takes sides in multiples of 32, the longer side at most 960 pixels.
        var scale = Math.Min(1.0, 960.0 / Math.Max(frame.Width, frame.Height));
        int width = Math.Max(32, (int)Math.Round(frame.Width * scale / 32) * 32), height = Math.Max(32, (int)Math.Round(frame.Height * scale / 32) * 32);
        float[] map;
        using (var input = Resize(frame, new Rectangle(0, 0, frame.Width, frame.Height), width, height))
            map = Run(_detector, input, Mean, Deviation, out _);
        // Regions are the connected pixels above 0.3; a region is kept when its mean probability
        // reaches 0.6 and it spans at least 3 pixels each way, as a DB detector's boxes are.
        var boxes = new List<Rectangle>();
        var seen = new bool[map.Length];
        var pending = new Stack<int>();
        for (var start = 0; start < map.Length; start++)
        {
            if (seen[start] || map[start] <= .3f) continue;
            int left = width, top = height, right = -1, bottom = -1, count = 0;
            float sum = 0;
            seen[start] = true;
            pending.Push(start);
            while (pending.Count > 0)
            {
                var index = pending.Pop();
                int x = index % width, y = index / width;
                left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                sum += map[index]; count++;
                foreach (var next in new[] { x > 0 ? index - 1 : -1, x < width - 1 ? index + 1 : -1, y > 0 ? index - width : -1, y < height - 1 ? index + width : -1 })
                    if (next >= 0 && !seen[next] && map[next] > .3f) { seen[next] = true; pending.Push(next); }
            }
            if (sum / count < .6f || right - left < 2 || bottom - top < 2) continue;
            double horizontal = (double)frame.Width / width, vertical = (double)frame.Height / height;
            boxes.Add(Rectangle.FromLTRB((int)(left * horizontal), (int)(top * vertical), Math.Min(frame.Width, (int)Math.Ceiling((right + 1) * horizontal)), Math.Min(frame.Height, (int)Math.Ceiling((bottom + 1) * vertical))));
        }
        return boxes.OrderBy(b => b.Top).ThenBy(b => b.Left).ToList();
    }

    private (string Text, float Confidence) Recognize(Bitmap line)
    {
        var probabilities = Run(_recognizer, line, Half, Half, out var dimensions);
        int steps = dimensions[1], classes = dimensions[2], previous = 0, count = 0;
        var text = new StringBuilder();
        float sum = 0;
        for (var step = 0; step < steps; step++)
        {
            var best = 0;
            for (var c = 1; c < classes; c++)
                if (probabilities[step * classes + c] > probabilities[step * classes + best]) best = c;
            // A column repeating the previous column's class continues the same character.
            if (best != 0 && best != previous && best <= _characters.Length)
            {
                text.Append(_characters[best - 1]);
                sum += probabilities[step * classes + best];
                count++;
            }
            previous = best;
        }
        return (text.ToString(), count == 0 ? 0 : sum / count);
    }

    /// <summary>Feeds the image as a [1, 3, height, width] RGB tensor of (v / 255 - mean) / deviation.</summary>
    private static float[] Run(InferenceSession session, Bitmap image, float[] mean, float[] deviation, out int[] dimensions)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var bytes = new byte[data.Stride * image.Height];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        image.UnlockBits(data);
        var tensor = new DenseTensor<float>([1, 3, image.Height, image.Width]);
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                for (var c = 0; c < 3; c++)
                    tensor[0, c, y, x] = (bytes[y * data.Stride + x * 3 + 2 - c] / 255f - mean[c]) / deviation[c];
        using var results = session.Run([NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), tensor)]);
        var output = results.First().AsTensor<float>();
        dimensions = output.Dimensions.ToArray();
        return output.ToArray();
    }

    private static Bitmap Resize(Bitmap source, Rectangle area, int width, int height)
    {
        var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(result);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(0, 0, width, height), area, GraphicsUnit.Pixel);
        return result;
    }
}
