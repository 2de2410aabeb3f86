/*
 * Fetches a completed record's WAV in chunks into a per-user cache file, checking each chunk's
 * offset, total and hash against the record and then the whole file's SHA-256. The file is then
 * either copied to a chosen download folder or played. Previews are tied to _playbackGeneration
 * and a linked cancellation source: StopPlayer bumps the generation and cancels, so a download
 * started for an earlier preview notices after its next await and quits. Data goes to a uniquely
 * named temporary file, which finally removes if it was not moved into place.
 */
namespace RenlaBex;

internal sealed partial class DoubaoAudioForm
{
    private Task DownloadAsync(bool export) => Work(async () =>
    {
        var row = _list.SelectedItem as AudioRow ?? throw new InvalidOperationException("请先选择记录。");
        // Export asks for the root folder first, and an empty answer ends the action quietly.
        string? downloadRoot = export && _downloadRoot is not null ? await _downloadRoot() : null;
        if (export && string.IsNullOrEmpty(downloadRoot)) return;
        // Because the folder prompt awaits, the row must still be the selected one before
        // continuing.
        if (!Current || !ReferenceEquals(row, _list.SelectedItem)) return;
        if (row.Data.GetProperty("state").GetString() != "completed") throw new InvalidOperationException("请先等待生成完成或补款领取。");
        if (!AudioPending.ValidId(row.Id)) throw new InvalidDataException("音频编号无效。");
        long size = row.Data.GetProperty("bytes").GetInt64();
        string sha = row.Data.GetProperty("sha256").GetString()!;
        // The record supplies the size and a lowercase 64-digit hex hash; the size bounds the loop
        // and the hash checks the final file.
        if (size is < 44 or > 60_000_000 || !System.Text.RegularExpressions.Regex.IsMatch(sha, @"\A[a-f0-9]{64}\z"))
            throw new InvalidDataException("音频信息无效。");
        CancellationTokenSource? preview = null;
        if (!export)
        {
            StopPlayer();
            // Each preview stops the previous one and gets its own source linked to the form's
            // lifetime, stored so that StopPlayer can cancel it.
            _playingId = row.Id;
            preview = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _previewCancellation = preview;
        }
        // The ticket is captured after StopPlayer has incremented the generation, so any later
        // StopPlayer makes it stale.
        long ticket = _playbackGeneration;
        var cancellation = preview?.Token ?? _lifetime.Token;
        string path = _pending.Prefix + "_" + row.Id + ".wav";
        // A random suffix with CreateNew keeps two downloads of the same id from sharing a temp
        // file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                long position = 0;
                while (position < size)
                {
                    var result = await Request("download", new { requestId = row.Id, offset = position }, cancellation);
                    if (!Current || (!export && ticket != _playbackGeneration)) return;
                    byte[] bytes = Convert.FromBase64String(result.GetProperty("data").GetString()!);
                    // Each chunk must echo the requested offset, total and hash, hold 1 to 524,288
                    // bytes and not run past size; a 1,000,000-byte file takes 524,288 then
                    // 475,712.
                    if (result.GetProperty("offset").GetInt64() != position || result.GetProperty("total").GetInt64() != size ||
                        result.GetProperty("sha256").GetString() != sha ||
                        bytes.Length == 0 || bytes.Length > 524_288 || position + bytes.Length > size)
                        throw new InvalidDataException("音频数据校验失败。");
                    await output.WriteAsync(bytes, cancellation);
                    hash.AppendData(bytes);
                    position += bytes.Length;
                    // The percentage is integer, so after that first chunk it shows 52%.
                    _status.Text = $"下载音频：{position * 100 / size}%";
                }
                output.Flush(true);
                // ToHexString yields uppercase, so the comparison ignores case.
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("音频完整性校验失败。");
            }
            // Moving with overwrite replaces any earlier cache file for the same id.
            System.IO.File.Move(temp, path, true);
            if (!Current || (!export && ticket != _playbackGeneration)) return;
            if (export)
            {
                var folder = DownloadPathPolicy.DirectoryFor(downloadRoot!, "豆包音频", false, "");
                folder.Create();
                // The cache file is copied, not moved, to a unique name with overwrite off, so
                // later previews can still use it.
                var destination = EpisodeDownloadService.UniqueDownloadFile(folder, "豆包音频_" + row.Id, ".wav");
                System.IO.File.Copy(path, destination.FullName, false);
                _status.Text = "音频已保存：" + destination.FullName;
                return;
            }
            // Loading runs on the thread pool; the player is disposed if loading fails or a newer
            // preview has started meanwhile.
            var player = await Task.Run(() =>
            {
                var value = new System.Media.SoundPlayer(path);
                try { value.Load(); return value; }
                catch { value.Dispose(); throw; }
            }, cancellation);
            if (Current && ticket == _playbackGeneration)
            {
                _player = player;
                player.Play();
                _status.Text = "正在播放。按空格停止播放。";
            }
            else player.Dispose();
        }
        catch (OperationCanceledException) when (preview?.IsCancellationRequested == true) { }
        finally
        {
            // The field is cleared only if a newer preview hasn't already replaced it.
            if (ReferenceEquals(_previewCancellation, preview)) _previewCancellation = null;
            preview?.Dispose();
            if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
        }
    });
    private void StopPlayer()
    {
        // Incrementing first makes any in-flight preview stale before its token is cancelled.
        _playbackGeneration++;
        _previewCancellation?.Cancel();
        _player?.Stop();
        _player?.Dispose();
        _player = null;
        _playingId = "";
    }
    private void StopPlaybackByUser()
    {
        StopPlayer();
        if (Current) _status.Text = "播放已停止。";
    }
}
