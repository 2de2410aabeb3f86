/*
 * Runs two checks on SubtitleComponents: an offline self-check in a temporary directory and a
 * probe that installs real assets and runs OCR. RunAsync gzips fixed pseudo-random content and
 * builds a matching manifest. It then drives ReceiveAsync through success, truncation, corruption,
 * cancellation, retry and a linked temporary file, then DownloadAsync with legacy files, and
 * finally tests the constructor's manifest checks. Each passed assertion is counted, and the first
 * failure throws with its check name. ProbeAsync loads the embedded manifest, installs every asset
 * from local files, and checks that a blank frame reads as empty and that drawn Chinese text is
 * recognized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

internal static class SubtitleComponentsSelfCheck
{
    internal static async Task<int> RunAsync()
    {
        // Counts passed assertions for the final summary; Assert throws InvalidOperationException
        // carrying the check name, so the run stops at the first failure while the finally block
        // still deletes the root.
        var checks = 0;
        void Assert(bool value, string name)
        {
            if (!value) throw new InvalidOperationException(name);
            checks++;
        }
        // A new Guid in "N" format gives each run its own directory, so concurrent runs never
        // share files.
        var root = Path.Combine(Path.GetTempPath(), $"haozhui-ocr-components-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var content = new byte[160_000];
        // Seed 19 makes the 160,000 bytes identical on every run, so the hashes in the manifest
        // are reproducible.
        new Random(19).NextBytes(content);
        byte[] packed;
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed; disposing
            // first flushes the gzip trailer, so ToArray sees a complete stream.
            using (var gzip = new GZipStream(memory, CompressionLevel.Optimal, true))
                gzip.Write(content);
            packed = memory.ToArray();
        }
        string[] names = ["det.onnx", "rec.onnx", "characters.txt", "onnxruntime.dll", "onnxruntime_providers_shared.dll"];
        // Every asset shares the same content and packed bytes, so one pair of hashes serves all
        // entries: sha256 covers the unpacked file, downloadSha256 the gzip data; names ending in
        // "dll" get platform "windows-x64", the rest "all".
        var manifest = JsonSerializer.Serialize(new
        {
            schema = 1,
            version = "ocr-test-1",
            baseUrl = "https://updates.example/haozhui_update/",
            files = names.Select(name => new
            {
                platform = name.EndsWith("dll") ? "windows-x64" : "all",
                name,
                size = content.Length,
                sha256 = SubtitleComponents.Hex(SHA256.HashData(content)),
                download = $"ocr-test-{name}.gz",
                downloadSize = packed.Length,
                downloadSha256 = SubtitleComponents.Hex(SHA256.HashData(packed))
            })
        });
        var components = new SubtitleComponents(root, Path.Combine(root, "legacy"), manifest);
        var directory = components.DirectoryPath;
        var first = components.Assets[0];
        var sink = new Sink();
        try
        {
            // Before anything is installed, Ready must be false and must not create DirectoryPath
            // as a side effect.
            Assert(!components.Ready() && !Directory.Exists(directory), "checking missing components creates no directory");
            var rejected = false;
            // Only an IOException with this exact message counts; any other exception type escapes
            // and fails the run.
            try { components.PrepareForOcr(); }
            catch (IOException ex) { rejected = ex.Message == "请先在设置中点击“下载字幕所需模型”，下载完成后即可识别字幕。"; }
            Assert(rejected, "missing components never initialize native OCR");
            // Created here because ReceiveAsync is called directly, without DownloadAsync.
            Directory.CreateDirectory(directory);
            // Offset 50 and total packed.Length + 50 model one asset inside a larger combined
            // download, so every report must have Done between 50 and Total.
            await components.ReceiveAsync(first, new MemoryStream(packed), 50, packed.Length + 50, sink, CancellationToken.None);
            Assert(File.ReadAllBytes(Path.Combine(directory, first.Name)).SequenceEqual(content), "verified download installed");
            Assert(!File.Exists(Path.Combine(directory, $"{first.Name}.part")) && !File.Exists(Path.Combine(directory, $"{first.Name}.download")), "download temporaries removed");
            Assert(sink.Values.Count > 0 && sink.Values.All(v => v.Done >= 50 && v.Done <= v.Total), "progress remains inside combined total");
            File.Delete(Path.Combine(directory, first.Name));
            rejected = false;
            // Only the first half of the gzip bytes is supplied; this must throw IOException and
            // leave neither the installed file nor a .download temporary.
            try { await components.ReceiveAsync(first, new MemoryStream(packed, 0, packed.Length / 2), 0, packed.Length, sink, CancellationToken.None); }
            catch (IOException) { rejected = true; }
            Assert(rejected && !File.Exists(Path.Combine(directory, first.Name)), "truncated download cannot become ready");
            Assert(!File.Exists(Path.Combine(directory, $"{first.Name}.download")), "failed transfer temp removed");
            var changed = (byte[])packed.Clone();
            // Flips the lowest bit of byte 40 in the compressed copy; the transfer must fail with
            // IOException and install nothing.
            changed[40] ^= 1;
            rejected = false;
            try { await components.ReceiveAsync(first, new MemoryStream(changed), 0, packed.Length, sink, CancellationToken.None); }
            catch (IOException) { rejected = true; }
            Assert(rejected && !File.Exists(Path.Combine(directory, first.Name)), "changed compressed content rejected");
            using (var cancel = new CancellationTokenSource())
            {
                // The token is already cancelled before the call, so OperationCanceledException is
                // expected and no .download file may remain.
                cancel.Cancel();
                rejected = false;
                try { await components.ReceiveAsync(first, new MemoryStream(packed), 0, packed.Length, sink, cancel.Token); }
                catch (OperationCanceledException) { rejected = true; }
                Assert(rejected && !File.Exists(Path.Combine(directory, $"{first.Name}.download")), "cancellation cleans partial files");
            }
            // The same component instance must still install after the three failed transfers.
            await components.ReceiveAsync(first, new MemoryStream(packed), 0, packed.Length, sink, CancellationToken.None);
            Assert(SubtitleComponents.Valid(Path.Combine(directory, first.Name), first), "retry after failure succeeds");
            var outside = Path.Combine(root, "outside");
            File.WriteAllText(outside, "keep");
            var link = Path.Combine(directory, first.Name + ".part");
            // Places a symbolic link at the .part path pointing at a file outside the component
            // directory; WaitForExit makes sure the link exists before ReceiveAsync runs.
            System.Diagnostics.Process.Start("ln", $"-s \"{outside}\" \"{link}\"")!.WaitForExit();
            try
            {
                rejected = false;
                try { await components.ReceiveAsync(first, new MemoryStream(packed), 0, packed.Length, sink, CancellationToken.None); }
                catch (IOException) { rejected = true; }
                // The transfer must fail and the linked file must still hold "keep"; the finally
                // block removes the link even if this assertion throws.
                Assert(rejected && File.ReadAllText(outside) == "keep", "linked temporary file never overwritten");
            }
            finally { File.Delete(link); }
            Directory.CreateDirectory(Path.Combine(root, "legacy"));
            // DLLs are put straight into the component directory, while model files are moved into
            // the legacy directory, so only the models have to come from there.
            foreach (var name in names)
            {
                if (name.EndsWith("dll"))
                    File.WriteAllBytes(Path.Combine(directory, name), content);
                else
                {
                    File.Delete(Path.Combine(directory, name));
                    File.WriteAllBytes(Path.Combine(root, "legacy", name), content);
                }
            }
            // A file that is not in the manifest; it must survive the legacy cleanup.
            File.WriteAllText(Path.Combine(root, "legacy", "unknown.dat"), "keep");
            sink.Values.Clear();
            await components.DownloadAsync(sink, CancellationToken.None);
            // Total == 0 on every report shows that no bytes were counted for download; Values was
            // cleared just before, so only this call's reports are checked.
            Assert(components.Ready() && sink.Values.All(p => p.Total == 0), "legacy models reused without network");
            Assert(File.Exists(Path.Combine(root, "legacy", "unknown.dat")) && !File.Exists(Path.Combine(root, "legacy", "det.onnx")), "legacy cleanup limited to verified model files");
            await components.DownloadAsync(sink, CancellationToken.None);
            Assert(components.Ready(), "completed resources reused on repeat");
            var corrupted = (byte[])content.Clone();
            corrupted[0] ^= 1;
            // Same 160,000-byte length with one flipped bit, so Ready must check content, not only
            // size.
            File.WriteAllBytes(Path.Combine(directory, "rec.onnx"), corrupted);
            Assert(!components.Ready(), "same-length corruption invalidates ready state");
            rejected = false;
            // Changing only baseUrl must make the constructor throw IOException.
            try { _ = new SubtitleComponents(root, root, manifest.Replace("https://updates.example/haozhui_update/", "https://example.com/")); }
            catch (IOException) { rejected = true; }
            Assert(rejected, "untrusted download origin rejected");
            rejected = false;
            // A download name containing "../" must be refused at construction time.
            try { _ = new SubtitleComponents(root, root, manifest.Replace("ocr-test-det.onnx.gz", "../outside.gz")); }
            catch (IOException) { rejected = true; }
            Assert(rejected, "download traversal rejected");
        }
        finally { Directory.Delete(root, true); }
        Console.WriteLine($"Subtitle component self-check passed: {checks}");
        return 0;
    }

    internal static async Task<int> ProbeAsync(string resourceDirectory, string privateRoot)
    {
        // GetManifestResourceStream returns null for a missing resource; the null then reaches the
        // StreamReader constructor, which throws.
        using var manifest = typeof(SubtitleComponents).Assembly.GetManifestResourceStream("RenlaBex.SubtitleComponents.json")!;
        using var reader = new StreamReader(manifest);
        var components = new SubtitleComponents(privateRoot, Path.Combine(privateRoot, "legacy"), reader.ReadToEnd());
        Directory.CreateDirectory(components.DirectoryPath);
        foreach (var asset in components.Assets)
        {
            using var input = File.OpenRead(Path.Combine(resourceDirectory, asset.Download));
            // Offset 0 and each asset's own DownloadSize make every progress report local to that
            // file.
            await components.ReceiveAsync(asset, input, 0, asset.DownloadSize, new Sink(), CancellationToken.None);
        }
        // PrepareForOcr yields the path SubtitleOcr loads from, so a missing or invalid install
        // fails here before any frame is read.
        using var ocr = new SubtitleOcr(components.PrepareForOcr());
        using var image = new System.Drawing.Bitmap(640, 160);
        using (var graphics = System.Drawing.Graphics.FromImage(image)) graphics.Clear(System.Drawing.Color.Black);
        // An all-black 640×160 frame must produce exactly the empty string.
        if (ocr.Read(image) != "") throw new IOException("Blank frame unexpectedly recognized");
        using (var graphics = System.Drawing.Graphics.FromImage(image))
        using (var font = new System.Drawing.Font("Microsoft YaHei", 36))
        {
            graphics.Clear(System.Drawing.Color.Black);
            graphics.DrawString("字幕识别测试", font, System.Drawing.Brushes.White, 90, 45);
        }
        var text = ocr.Read(image);
        // Ordinal Contains tolerates extra recognized characters around the drawn phrase.
        if (!text.Contains("字幕识别测试", StringComparison.Ordinal)) throw new IOException($"Synthetic Chinese subtitle not recognized: {text}");
        Console.WriteLine($"Downloaded Windows OCR runtime and models: load, blank frame and Chinese subtitle inference passed: {text}");
        return 0;
    }

    /// <summary>
    /// Records each report synchronously in call order; unlike Progress&lt;T&gt;, it does not post
    /// to a synchronization context, so Values is complete as soon as the awaited call returns.
    /// </summary>
    private sealed class Sink : IProgress<SubtitleComponents.Progress>
    {
        internal readonly List<SubtitleComponents.Progress> Values = [];
        public void Report(SubtitleComponents.Progress value) => Values.Add(value);
    }
}
