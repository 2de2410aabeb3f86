/*
 * Tests EpisodeDownloadService: whole downloads from a small loopback HTTP server, the MP3
 * transcode, the refusal of wrong audio and HTTP errors, and its static rules for headers,
 * extensions, quality labels and file names. Each test gets a new temporary folder from the field
 * initializer, and Dispose deletes it with its contents, so checks of the folder's file list see
 * only that test's output. Ffmpeg uses the ffmpeg found by Utils.FindFfmpegPath to generate real
 * audio.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RenlaBex.Tests;

public class DownloadTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DownloadTests_" + Guid.NewGuid().ToString("N")));

    public void Dispose() => _dir.Delete(true);

    /// <summary>
    /// Serves one body on 127.0.0.1 (any free port) with a strong ETag, answering "Range: bytes=a-b"
    /// with 206, or the given status without a body; counts the requests.
    /// </summary>
    private sealed class MediaServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        internal int Requests;

        internal MediaServer(byte[] body, string contentType, int status = 200)
        {
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/media";
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    // Stopping the listener makes the pending accept throw, which ends this loop;
                    // each connection is answered on its own task.
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    _ = Task.Run(() => Answer(client, body, contentType, status));
                }
            });
        }

        internal string Url { get; }

        private void Answer(TcpClient client, byte[] body, string contentType, int status)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var head = "";
                var buffer = new byte[1];
                while (!head.EndsWith("\r\n\r\n", StringComparison.Ordinal) && stream.Read(buffer, 0, 1) == 1) head += (char)buffer[0];
                Interlocked.Increment(ref Requests);
                // Only closed ranges of the form 'bytes=a-b' match, so 'bytes=a-' gets the full
                // body with 200. For example, bytes=0-1023 on a 3145728-byte body answers 206 with
                // Content-Range bytes 0-1023/3145728 and 1024 bytes.
                var range = Regex.Match(head, @"Range: bytes=(\d+)-(\d+)", RegexOptions.IgnoreCase);
                long from = 0, to = body.Length - 1;
                var reply = status == 200 ? "200 OK" : status + " Error";
                var extra = "";
                if (range.Success)
                {
                    (from, to) = (long.Parse(range.Groups[1].Value), long.Parse(range.Groups[2].Value));
                    reply = "206 Partial Content";
                    extra = $"Content-Range: bytes {from}-{to}/{body.Length}\r\n";
                }
                // A non-200 status sends Content-Length 0 and writes no body bytes.
                var length = status == 200 ? to - from + 1 : 0;
                // The ETag is the fixed strong value "v1", and Connection: close ends each
                // connection after one reply, so every request arrives on a new connection.
                var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {reply}\r\nContent-Type: {contentType}\r\nETag: \"v1\"\r\n{extra}Content-Length: {length}\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(body, (int)from, (int)length);
            }
        }

        public void Dispose() => _listener.Stop();
    }

    private static byte[] Ffmpeg(string arguments, string output)
    {
        // -nostdin keeps ffmpeg off the console input and -y overwrites the output; a non-zero
        // exit fails the test before the file is read.
        using var process = Process.Start(new ProcessStartInfo(Utils.FindFfmpegPath()!, "-nostdin -hide_banner -loglevel error -y " + arguments + " \"" + output + "\"")
        {
            UseShellExecute = false
        })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return File.ReadAllBytes(output);
    }

    [Fact]
    public async Task EpisodeDownloadSavesTheServedFileWithProgress()
    {
        // 3 MiB with a strong ETag: the transfer splits into four ranges.
        var body = Enumerable.Range(0, 3 * 1024 * 1024).Select(i => (byte)(i * 7 % 251)).ToArray();
        using var server = new MediaServer(body, "video/mp4");
        var reports = new List<(int Percent, long Downloaded, long Total, long Speed)>();

        var file = await new EpisodeDownloadService().DownloadEpisodeMediaAsync(server.Url + "/ep1.mp4", _dir, "剧名 - 第1集",
            (percent, downloaded, total, speed, remaining) => reports.Add((percent, downloaded, total, speed)));

        Assert.Equal("剧名 - 第1集.mp4", file.Name);
        Assert.Equal(body, File.ReadAllBytes(file.FullName));
        Assert.Equal((100, body.Length, body.Length), (reports[^1].Percent, reports[^1].Downloaded, reports[^1].Total));
        Assert.True(reports[^1].Speed > 0);
        // Percentages must never decrease: sorting them has to leave the list unchanged.
        Assert.Equal(reports.Select(r => r.Percent).OrderBy(p => p), reports.Select(r => r.Percent));
        Assert.Equal(4, server.Requests);
        // Nothing but the saved file stays behind.
        Assert.Equal(new[] { file.Name }, _dir.GetFiles().Select(f => f.Name));
    }

    [Fact]
    public async Task AudioDownloadAsMp3TranscodesAGeneratedM4a()
    {
        // Generates a real 2-second, 440 Hz AAC file at 128 kbit/s from lavfi's sine source, so
        // the transcode runs on actual audio.
        var m4a = Ffmpeg("-f lavfi -i sine=frequency=440:duration=2 -c:a aac -b:a 128k", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".m4a"));
        using var server = new MediaServer(m4a, "audio/mp4");
        var percents = new List<int>();

        var file = await new EpisodeDownloadService().DownloadAudioMediaAsMp3Async(server.Url + "/a.m4a", _dir, "歌名", "默认品质", ".m4a",
            (percent, _, _, _, _) => percents.Add(percent));

        Assert.Equal("歌名.mp3", file.Name);
        Assert.Equal(".mp3", EpisodeDownloadService.AudioExtensionFromHeader(file));
        Assert.Equal("MP3", MusicDownloadQuality.Inspect(file.FullName).Codec);
        // The download stays below 95 %, so the dialog says "converting" only while ffmpeg runs.
        Assert.All(percents.TakeWhile(p => p != 96), p => Assert.True(p < 95));
        Assert.Equal(new[] { 96, 100 }, percents.SkipWhile(p => p != 96));
        Assert.Equal(new[] { file.Name }, _dir.GetFiles().Select(f => f.Name));
    }

    [Fact]
    public async Task AudioNotOfTheChosenQualityOrAnHttpErrorSavesNothing()
    {
        // An MPEG frame header served for a lossless choice.
        var mp3 = new byte[] { 0xFF, 0xFB, 0x90, 0x64 }.Concat(new byte[4096]).ToArray();
        using var wrongType = new MediaServer(mp3, "audio/mpeg");
        using var missing = new MediaServer([], "text/html", 404);
        var service = new EpisodeDownloadService();

        // The label 无损 30M expects a lossless file, so MPEG audio served under a .flac address is
        // refused with a message containing 未保存.
        var quality = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.DownloadAudioMediaAsync(wrongType.Url + "/a.flac", _dir, "歌名", "无损 30M", ".flac"));
        // A 404 reply surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.DownloadEpisodeMediaAsync(missing.Url, _dir, "剧集"));

        Assert.Contains("未保存", quality.Message);
        // Neither failure leaves any file, partial or otherwise, in the folder.
        Assert.Empty(_dir.GetFiles());
    }

    [Fact]
    public void HeaderRulesNameTheAudioTypeAndCompletedFiles()
    {
        // Writes the given head followed by 32 zero bytes, so a four-byte head makes a 36-byte
        // file.
        string Write(string name, byte[] head)
        {
            var path = Path.Combine(_dir.FullName, name);
            File.WriteAllBytes(path, head.Concat(new byte[32]).ToArray());
            return path;
        }
        string Header(string path) => EpisodeDownloadService.AudioExtensionFromHeader(new FileInfo(path));
        var flac = Write("a.bin", Encoding.ASCII.GetBytes("fLaC"));
        var html = Write("b.bin", Encoding.ASCII.GetBytes("<html>"));

        // fLaC gives .flac, an ftyp box with an M4A brand gives .m4a, 0xFFF1 gives .aac and ID3
        // gives .mp3; HTML and a missing file give ''.
        Assert.Equal(".flac", Header(flac));
        Assert.Equal(".m4a", Header(Write("c.bin", Encoding.ASCII.GetBytes("\0\0\0\u0020ftypM4A "))));
        Assert.Equal(".aac", Header(Write("d.bin", [0xFF, 0xF1, 0x50, 0x80])));
        Assert.Equal(".mp3", Header(Write("e.bin", Encoding.ASCII.GetBytes("ID3"))));
        Assert.Equal("", Header(html));
        Assert.Equal("", Header(Path.Combine(_dir.FullName, "missing")));
        // Complete: an audio header and, when recorded, the recorded size.
        Assert.True(EpisodeDownloadService.IsCompletedAudioFile(flac, 36));
        // The fLaC file is 36 bytes, so a recorded size of 36, or none given as 0, passes and 37
        // fails; a file without an audio header fails whatever the size.
        Assert.True(EpisodeDownloadService.IsCompletedAudioFile(flac, 0));
        Assert.False(EpisodeDownloadService.IsCompletedAudioFile(flac, 37));
        Assert.False(EpisodeDownloadService.IsCompletedAudioFile(html, 0));
        Assert.False(EpisodeDownloadService.IsCompletedAudioFile("", 0));
    }

    [Fact]
    public void ExtensionAndQualityRulesFollowAddressTypeAndLabel()
    {
        // Parameters after ';' in the content type are ignored, and on the next line a .flac
        // extension in the address wins over an audio/mpeg type.
        Assert.Equal(".m4a", EpisodeDownloadService.FallbackAudioExtension("https://example.com/x", "audio/mp4; charset=binary"));
        Assert.Equal(".flac", EpisodeDownloadService.FallbackAudioExtension("https://example.com/a.flac?x=1", "audio/mpeg"));
        Assert.False(EpisodeDownloadService.IsAudioDownloadTarget("https://example.com/v.mp4", "video/mp4"));
        // Normalization trims, lower-cases and adds the dot. A label such as Hi-Res names .flac,
        // while a bitrate label names no extension.
        Assert.Equal(".flac", EpisodeDownloadService.NormalizeDownloadAudioExtension(" FLAC "));
        Assert.Equal(".flac", EpisodeDownloadService.ExpectedAudioExtensionFromQualityLabel("Hi-Res"));
        Assert.Equal("", EpisodeDownloadService.ExpectedAudioExtensionFromQualityLabel("高品质 320k"));
        // The quality's own extension wins over its label; with neither, any file does.
        Assert.False(EpisodeDownloadService.IsAudioQualitySatisfied("标准", ".flac", ".mp3", "", ""));
        Assert.True(EpisodeDownloadService.IsAudioQualitySatisfied("标准", "", "", "https://example.com/a.bin", ""));
        // The header wins over the address.
        Assert.False(EpisodeDownloadService.IsAudioQualitySatisfied("无损", "", ".mp3", "https://example.com/a.flac", "audio/flac"));
    }

    [Fact]
    public void NameRulesKeepNamesWindowsSafeAndUnused()
    {
        // Trimming comes first, then each of < > : | becomes '_' and the run of two spaces shrinks
        // to one, giving A_B__ C_D. Names are capped at 120 characters, and whitespace-only input
        // gives ''.
        Assert.Equal("A_B__ C_D", EpisodeDownloadService.SanitizeDownloadFileBase("  A<B>:  C|D "));
        Assert.Equal(120, EpisodeDownloadService.SanitizeDownloadFileBase(new string('长', 200)).Length);
        Assert.Equal("", EpisodeDownloadService.SanitizeDownloadFileBase(" \t "));
        File.WriteAllText(Path.Combine(_dir.FullName, "歌.mp3"), "");
        File.WriteAllText(Path.Combine(_dir.FullName, "歌 (2).mp3"), "");

        // Because 歌.mp3 and 歌 (2).mp3 exist, the next free name is 歌 (3).mp3; the extension is
        // accepted with or without its dot, and '/' in the base becomes '_'.
        Assert.Equal("歌 (3).mp3", EpisodeDownloadService.UniqueDownloadFile(_dir, "歌", "mp3").Name);
        Assert.Equal("a_b.wav", EpisodeDownloadService.UniqueDownloadFile(_dir, "a/b", ".wav").Name);
    }
}
