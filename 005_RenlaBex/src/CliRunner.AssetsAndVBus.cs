/*
 * Three console self-test routines run here. Each one evaluates a set of boolean checks, prints
 * the results as "name=value" lines to standard output, and returns 0 only when every combined
 * check holds; otherwise it returns its own nonzero code (30, 14 or 19). The asset test reads
 * encrypted sounds and images through ProtectedAssetStore, confirms that a decrypted temporary
 * copy is removed afterwards, and confirms that no plain asset files sit next to the application.
 * The download-UI and account tests mostly search source text, fetched by loader helpers, for
 * required and forbidden fragments, and use ExtractMethodBlock to confine some checks to one
 * method body. The account test also drives VBusClient parsing and URL builders and round-trips a
 * session through VBusCredentialStore inside a throwaway temp directory.
 */
namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Returns 0 when all eight flags in the final expression hold, otherwise 30. The printed
    /// installerUtf8Bom value only reaches the result through simplifiedChineseWindow.
    /// </summary>
    static int RunProtectedAssetsSelfTest()
    {
        // Starts true and is ANDed once per asset, so one unreadable or non-MP3 sound among the
        // four makes it false; any exception also sets it false.
        var protectedSounds = true;
        foreach (var asset in new[] { "admin_message.mp3", "new_message_2574.mp3", "new_success_600.mp3", "new_confirm_2358.mp3" })
        {
            // Declared outside the try so the finally block can wipe whatever was read, even when
            // LooksLikeMp3 throws.
            byte[]? audio = null;
            try
            {
                audio = ProtectedAssetStore.ReadBytes(asset);
                protectedSounds &= ProtectedAssetStore.LooksLikeMp3(audio);
            }
            catch
            {
                protectedSounds = false;
            }
            finally
            {
                // Overwrites the decrypted audio with zeros so the plaintext bytes do not stay in
                // the managed array after the check.
                if (audio is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(audio);
            }
        }

        bool protectedImages;
        try
        {
            // Both objects are disposed at the end of the try block. A failure to load either one
            // lands in the catch and marks the images check as failed.
            using var image = ProtectedAssetStore.LoadImage("haozhui-icon.jpg");
            using var icon = ProtectedAssetStore.LoadIcon("haozhui.ico");
            // A loaded image or icon with zero width or height counts as a failure, just as an
            // exception does.
            protectedImages = image.Width > 0 && image.Height > 0 && icon.Width > 0 && icon.Height > 0;
        }
        catch
        {
            protectedImages = false;
        }

        // The check passes only if a decrypted copy is written to disk, reads back as MP3, and is
        // gone after DeleteTemporaryFile. When TryCreateTemporaryAudio returns false,
        // short-circuiting skips File.Exists.
        var cleanupOk = ProtectedAssetStore.TryCreateTemporaryAudio("admin_message.mp3", out var temporaryPath)
            && File.Exists(temporaryPath);
        if (cleanupOk)
        {
            // Same pattern as the protected sounds loop: keep the reference outside the try so the
            // finally can zero it.
            byte[]? temporaryAudio = null;
            try
            {
                temporaryAudio = File.ReadAllBytes(temporaryPath);
                cleanupOk = ProtectedAssetStore.LooksLikeMp3(temporaryAudio);
            }
            catch { cleanupOk = false; }
            finally
            {
                if (temporaryAudio is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(temporaryAudio);
            }
        }
        // Runs whether or not creation and verification succeeded, so a partly written copy is
        // also deleted. The next line then requires the path to be absent.
        ProtectedAssetStore.DeleteTemporaryFile(temporaryPath);
        cleanupOk &= !File.Exists(temporaryPath);

        var appDir = Utils.AppDir();
        // Every listed path must be absent, both the Assets subfolders and the application root; a
        // single existing file makes the whole check false.
        var noPlainAssets = !File.Exists(Path.Combine(appDir, "Assets", "Sounds", "admin_message.mp3"))
            && !File.Exists(Path.Combine(appDir, "Assets", "Sounds", "new_message_2574.mp3"))
            && !File.Exists(Path.Combine(appDir, "Assets", "Sounds", "new_success_600.mp3"))
            && !File.Exists(Path.Combine(appDir, "Assets", "Sounds", "new_confirm_2358.mp3"))
            && !File.Exists(Path.Combine(appDir, "Assets", "Images", "haozhui-icon.jpg"))
            && !File.Exists(Path.Combine(appDir, "Assets", "Images", "haozhui.ico"))
            && !File.Exists(Path.Combine(appDir, "admin_message.mp3"))
            && !File.Exists(Path.Combine(appDir, "new_message_2574.mp3"))
            && !File.Exists(Path.Combine(appDir, "new_success_600.mp3"))
            && !File.Exists(Path.Combine(appDir, "new_confirm_2358.mp3"))
            && !File.Exists(Path.Combine(appDir, "haozhui.ico"));

        // Candidates are installer/assets under the current directory, under its parent, and four
        // levels above the app base directory. The first existing path wins; an empty string means
        // none was found.
        var installerAudioPath = new[]
        {
            Path.Combine(Directory.GetCurrentDirectory(), "installer", "assets", "installer_welcome.hzr"),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..", "installer", "assets", "installer_welcome.hzr")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "installer", "assets", "installer_welcome.hzr"))
        }.FirstOrDefault(File.Exists) ?? "";
        // When no installer audio file is reachable, the check counts as passed, so it only has an
        // effect when one of the candidate paths exists.
        var installerEncrypted = installerAudioPath.Length == 0;
        if (installerAudioPath.Length > 0)
        {
            byte[]? protectedInstaller = null;
            try
            {
                var protectedHeader = File.ReadAllBytes(installerAudioPath);
                // Requires at least 8 bytes whose ASCII text equals the marker, and requires that
                // the raw file does not itself look like MP3. For example, a 5-byte file fails the
                // length test before GetString can read past its end.
                var hasProtectedMagic = protectedHeader.Length >= 8
                    && System.Text.Encoding.ASCII.GetString(protectedHeader, 0, 8) == "HZRES001"
                    && !ProtectedAssetStore.LooksLikeMp3(protectedHeader);
                // The raw file contents are wiped before decryption, regardless of the marker
                // result.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(protectedHeader);
                protectedInstaller = ProtectedAssetStore.DecryptFile(installerAudioPath);
                // Both conditions must hold: the file carries the marker, and the decrypted
                // content is recognised as MP3.
                installerEncrypted = hasProtectedMagic && ProtectedAssetStore.LooksLikeMp3(protectedInstaller);
            }
            catch
            {
                installerEncrypted = false;
            }
            finally
            {
                if (protectedInstaller is not null)
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(protectedInstaller);
            }
        }

        // If the script source comes back empty, every installer-script check below passes
        // vacuously through its leading !installerSourceLoaded term.
        var installerSource = LoadInstallerScriptSource();
        var installerLanguageSource = LoadInstallerLanguageSource();
        var installerSourceLoaded = installerSource.Length > 0;
        // InstallerLanguageHasUtf8Bom is only called when the script loaded; otherwise the flag is
        // simply true.
        var installerUtf8Bom = !installerSourceLoaded || InstallerLanguageHasUtf8Bom();
        // Ten fragments must be present and one must be absent. All comparisons are ordinal, so
        // case, spacing and escaped backslashes must match exactly.
        var installerWired = !installerSourceLoaded
            || (installerSource.Contains("installer_welcome.hzr", StringComparison.Ordinal)
            && installerSource.Contains("HaoZhuiInstallerAudio.exe", StringComparison.Ordinal)
            && installerSource.Contains("Flags: dontcopy", StringComparison.Ordinal)
            && installerSource.Contains("IconFilename: \"{app}\\{#MyAppExeName}\"", StringComparison.Ordinal)
            && installerSource.Contains("procedure DeinitializeSetup;", StringComparison.Ordinal)
            && installerSource.Contains("HaoZhuiInstallerAudio.stop", StringComparison.Ordinal)
            && installerSource.Contains("[InstallDelete]", StringComparison.Ordinal)
            && installerSource.Contains("Type: filesandordirs; Name: \"{app}\\Assets\\Sounds\"", StringComparison.Ordinal)
            && installerSource.Contains("Type: filesandordirs; Name: \"{app}\\Assets\\Images\"", StringComparison.Ordinal)
            && !installerSource.Contains("DestName: \"haozhui.ico\"", StringComparison.Ordinal));
        // The three IndexOf results record where each file entry first appears in the script text;
        // -1 means absent.
        var helperSourceIndex = installerSource.IndexOf("Source: \"{#InstallerAudioHelper}\"; Flags: dontcopy", StringComparison.Ordinal);
        var audioSourceIndex = installerSource.IndexOf("Source: \"{#InstallerAudioAsset}\"; Flags: dontcopy", StringComparison.Ordinal);
        var releaseSourceIndex = installerSource.IndexOf("Source: \"{#ReleaseDir}\\*\";", StringComparison.Ordinal);
        // The release-directory entry must come after both dontcopy entries, and
        // SolidCompression=yes must appear. For example, helper at 100, audio at 180 and release
        // at 250 passes, while release at 150 fails. A missing helper or audio entry (-1) fails
        // outright.
        var fastStartupOrderOk = !installerSourceLoaded
            || (helperSourceIndex >= 0 && audioSourceIndex >= 0 && releaseSourceIndex > helperSourceIndex && releaseSourceIndex > audioSourceIndex
            && installerSource.Contains("SolidCompression=yes", StringComparison.Ordinal));
        // The language file must be non-empty and referenced by the script, the default message
        // file must not be referenced, the BOM check must hold, and four specific key=value
        // entries must be present.
        var simplifiedChineseWindow = !installerSourceLoaded
            || (installerLanguageSource.Length > 0
            && installerSource.Contains("Name: \"chinesesimplified\"; MessagesFile: \"languages\\ChineseSimplified.isl\"", StringComparison.Ordinal)
            && !installerSource.Contains("compiler:Default.isl", StringComparison.Ordinal)
            && installerUtf8Bom
            && installerLanguageSource.Contains("LanguageName=简体中文", StringComparison.Ordinal)
            && installerLanguageSource.Contains("LanguageID=$0804", StringComparison.Ordinal)
            && installerLanguageSource.Contains("SetupAppTitle=安装", StringComparison.Ordinal)
            && installerLanguageSource.Contains("UninstallAppTitle=卸载", StringComparison.Ordinal));

        Console.WriteLine($"protectedSounds={protectedSounds}");
        Console.WriteLine($"protectedImages={protectedImages}");
        Console.WriteLine($"temporaryAudioCleanup={cleanupOk}");
        Console.WriteLine($"noPlainPublishedAssets={noPlainAssets}");
        Console.WriteLine($"installerAudioEncrypted={installerEncrypted}");
        Console.WriteLine($"installerProtectedAssetWiring={installerWired}");
        Console.WriteLine($"installerFastStartupOrder={fastStartupOrderOk}");
        Console.WriteLine($"installerLanguageUtf8Bom={installerUtf8Bom}");
        Console.WriteLine($"installerSimplifiedChinese={simplifiedChineseWindow}");

        // && binds tighter than ?:, so the whole conjunction chooses between 0 and 30.
        return protectedSounds && protectedImages && cleanupOk && noPlainAssets
            && installerEncrypted && installerWired && fastStartupOrderOk
            && simplifiedChineseWindow ? 0 : 30;
    }

    /// <summary>
    /// Finds the first ordinal occurrence of signature, then the first '{' after it, and counts
    /// braces until depth returns to zero, returning the text from the signature through the
    /// matching '}'. Braces inside strings or comments are counted too. For example, "void F() { if
    /// (x) { y(); } } z" with signature "void F()" passes depth 1, 2, 1, 0 and returns everything
    /// up to the last '}' before " z".
    /// </summary>
    static string ExtractMethodBlock(string source, string signature)
    {
        var index = source.IndexOf(signature, StringComparison.Ordinal);
        // An empty result makes every positive Contains check on the block fail and every negative
        // one pass.
        if (index < 0) return "";
        var bodyStart = source.IndexOf('{', index);
        // With no opening brace after the signature, the rest of the source from the signature
        // onward is returned.
        if (bodyStart < 0) return source[index..];

        var depth = 0;
        // Starting at bodyStart means the first iteration sees the opening brace and sets depth to
        // 1.
        for (var i = bodyStart; i < source.Length; i++)
        {
            if (source[i] == '{')
            {
                depth++;
                continue;
            }
            // Characters other than braces are skipped without touching depth.
            if (source[i] != '}') continue;
            depth--;
            if (depth == 0)
                return source[index..(i + 1)];
        }
        // Braces that never balance back to zero yield the remainder of the source from the
        // signature.
        return source[index..];
    }

    /// <summary>
    /// Checks the main form, models and episode download service sources for download-flow
    /// fragments. Returns 0 when all eight flags hold, otherwise 14.
    /// </summary>
    static int RunDownloadUiSelfTest()
    {
        var formSource = LoadWinFormsMainFormSource();
        var modelSource = LoadModelsSource();
        var episodeServiceSource = LoadEpisodeDownloadServiceSource();
        // Narrowing to single method bodies keeps text elsewhere in the form from satisfying the
        // song and batch checks, or from tripping their forbidden-text checks.
        var musicSingleBlock = ExtractMethodBlock(formSource, "private async Task DownloadMusicSongAsync");
        var musicBatchBlock = ExtractMethodBlock(formSource, "private async Task DownloadMusicBatchAsync");

        // Requires the dialog's chosen index to flow into the download call and forbids a call
        // hard-wired to the first quality.
        var qualityDialogOk = formSource.Contains("selectedQualityIndex = index;", StringComparison.Ordinal)
            && formSource.Contains("dialog.DialogResult = DialogResult.OK;", StringComparison.Ordinal)
            && formSource.Contains("await DownloadMusicSongAsync(song, qualities[selectedQualityIndex]);", StringComparison.Ordinal)
            && formSource.Contains("new MusicQuality(\"默认品质\", song.Url, \"\")", StringComparison.Ordinal)
            && !formSource.Contains("await DownloadMusicSongAsync(song, qualities[0]);", StringComparison.Ordinal);
        // Ties the MP3 path together: the form must route one music source through
        // DownloadAudioMediaAsMp3Async, and the service must contain the transcode method, the
        // encoder name, a failure message, a 96 progress step, -nostdin, and stream reading.
        var ximalayaMp3Ok = formSource.Contains("private static bool ShouldDownloadMusicAsMp3(MusicSong song)", StringComparison.Ordinal)
            && formSource.Contains("MusicClient.NormalizeMusicSource(song.Source) == MusicClient.SourceXmla", StringComparison.Ordinal)
            && formSource.Contains("DownloadAudioMediaAsMp3Async(mediaUrl, dir, title, qualityLabel, expectedExtension", StringComparison.Ordinal)
            && episodeServiceSource.Contains("public async Task<FileInfo> DownloadAudioMediaAsMp3Async", StringComparison.Ordinal)
            && episodeServiceSource.Contains("TranscodeDownloadedAudioToMp3Async", StringComparison.Ordinal)
            && episodeServiceSource.Contains("libmp3lame", StringComparison.Ordinal)
            && episodeServiceSource.Contains("下载完成后转成 MP3 失败", StringComparison.Ordinal)
            && episodeServiceSource.Contains("NotifyProgress(progress, 96", StringComparison.Ordinal)
            && episodeServiceSource.Contains("start.ArgumentList.Add(\"-nostdin\")", StringComparison.Ordinal)
            && episodeServiceSource.Contains("ReadToEndAsync", StringComparison.Ordinal);
        // Checked only inside DownloadMusicSongAsync. It requires a modal progress dialog whose
        // work starts through BeginInvoke before ShowDialog, plus an Escape-key exit prompt, and
        // forbids both the VIP check and a MessageBox owned by the progress dialog.
        var musicProgressOk = musicSingleBlock.Contains("new CommandKeyForm", StringComparison.Ordinal)
            && musicSingleBlock.Contains("Text = \"下载歌曲\"", StringComparison.Ordinal)
            && musicSingleBlock.Contains("progressDialog.BeginInvoke(new Action(async () =>", StringComparison.Ordinal)
            && musicSingleBlock.Contains("progressDialog.ShowDialog(this);", StringComparison.Ordinal)
            && musicSingleBlock.Contains("正在转换 MP3：", StringComparison.Ordinal)
            && musicSingleBlock.Contains("BuildSingleMusicDownloadExitPrompt(title)", StringComparison.Ordinal)
            && musicSingleBlock.Contains("ShowInlineSingleResult(", StringComparison.Ordinal)
            && musicSingleBlock.Contains("ShowSingleDownloadResult(progressDialog, \"歌曲\"", StringComparison.Ordinal)
            && musicSingleBlock.Contains("keys != Keys.Escape", StringComparison.Ordinal)
            && !musicSingleBlock.Contains("EnsureVipForPlaybackOrDownloadAsync(progressDialog)", StringComparison.Ordinal)
            && !musicSingleBlock.Contains("MessageBox.Show(progressDialog", StringComparison.Ordinal);
        // Mixes form and model checks: the model must clamp Percent to the range 0 to 100 and must
        // not concatenate FailureReason, while the form must report speed, remaining time, and
        // accessible names for progress.
        var episodeProgressOk = formSource.Contains("Text = \"下载剧集\"", StringComparison.Ordinal)
            && formSource.Contains("await _downloadService.DownloadEpisodeMediaAsync(mediaUrl, dir, request.EpisodeTitle", StringComparison.Ordinal)
            && formSource.Contains("DownloadEpisodeItemWithFallbackAsync(episode, episodeIndex", StringComparison.Ordinal)
            && formSource.Contains("DownloadEpisodeFallbackCandidates(Episode selectedEpisode, int episodeIndex)", StringComparison.Ordinal)
            && formSource.Contains("detail.AccessibleName = \"下载明细：\" + progressText;", StringComparison.Ordinal)
            && formSource.Contains("progress.AccessibleName = \"下载进度 \" + safePercent + \"%\";", StringComparison.Ordinal)
            && formSource.Contains("downloaded - lastSavedBytes < 512 * 1024", StringComparison.Ordinal)
            && formSource.Contains("速度 \" + Utils.FormatBytes(speed) + \"/秒\"", StringComparison.Ordinal)
            && formSource.Contains("剩余约 \" + TimeSpan.FromMilliseconds(remaining)", StringComparison.Ordinal)
            && formSource.Contains("正在下载，请等待完成。", StringComparison.Ordinal)
            && modelSource.Contains("Math.Max(0, Math.Min(100, Percent))", StringComparison.Ordinal)
            && !modelSource.Contains("FailureReason +", StringComparison.Ordinal);
        // The batch music checks run against the DownloadMusicBatchAsync body, which must not show
        // any MessageBox. The episode batch checks and the forbidden leftovers (a fixed-quality
        // per-song call, the old announcement, changing the list selection) apply to the whole
        // form.
        var batchSummaryOk = formSource.Contains("string? qualityPreference = ShowMusicBatchQualityDialog(dialog);", StringComparison.Ordinal)
            && formSource.Contains("await DownloadMusicBatchAsync(selected, qualityPreference, collection);", StringComparison.Ordinal)
            && formSource.Contains("private string? ShowMusicBatchQualityDialog(IWin32Window owner)", StringComparison.Ordinal)
            && formSource.Contains("AccessibleName = \"批量下载品质\"", StringComparison.Ordinal)
            && formSource.Contains("await DownloadEpisodeBatchAsync(selected);", StringComparison.Ordinal)
            && musicBatchBlock.Contains("BuildMusicBatchDownloadSummary(songs.Count, success, failed)", StringComparison.Ordinal)
            && musicBatchBlock.Contains("BuildMusicBatchDownloadExitPrompt(currentBatchTitle, success, remaining)", StringComparison.Ordinal)
            && musicBatchBlock.Contains("BuildBatchFailureDetail(failures)", StringComparison.Ordinal)
            && musicBatchBlock.Contains("ShowBatchExitPrompt()", StringComparison.Ordinal)
            && musicBatchBlock.Contains("continueButton", StringComparison.Ordinal)
            && musicBatchBlock.Contains("keys != Keys.Escape", StringComparison.Ordinal)
            && !musicBatchBlock.Contains("MessageBox.Show", StringComparison.Ordinal)
            && formSource.Contains("BuildBatchDownloadSummary(\"集\", success, failed, failures)", StringComparison.Ordinal)
            && formSource.Contains("BuildBatchDownloadExitPrompt(\"集\", success, items.Count)", StringComparison.Ordinal)
            && formSource.Contains("退出后剩下的不会继续下载，是否退出？", StringComparison.Ordinal)
            && formSource.Contains("正在下载\" + cleanTitle + \"，已下载\"", StringComparison.Ordinal)
            && formSource.Contains("下载完成，下载了", StringComparison.Ordinal)
            && formSource.Contains("batchCancellation.Cancel();", StringComparison.Ordinal)
            && formSource.Contains("用户取消下载", StringComparison.Ordinal)
            && !formSource.Contains("Announce(\"批量下载正在进行，请等待完成。\")", StringComparison.Ordinal)
            && !formSource.Contains("await DownloadMusicSongAsync(song, quality);", StringComparison.Ordinal)
            && !formSource.Contains("_list.SelectedIndex = index;", StringComparison.Ordinal);
        // Requires a result dialog for each of the three single-download kinds and repeats the
        // song block's ban on a MessageBox owned by the progress dialog.
        var singleCompletionPromptOk = formSource.Contains("ShowSingleDownloadResult(progressDialog, \"剧集\"", StringComparison.Ordinal)
            && formSource.Contains("ShowSingleDownloadResult(progressDialog, \"MV\"", StringComparison.Ordinal)
            && formSource.Contains("ShowSingleDownloadResult(progressDialog, \"歌曲\"", StringComparison.Ordinal)
            && formSource.Contains("文件大小：", StringComparison.Ordinal)
            && formSource.Contains("保存路径：", StringComparison.Ordinal)
            && formSource.Contains("正在下载\" + cleanTitle + \"，你是否要退出，退出将不再下载。\"", StringComparison.Ordinal)
            && !musicSingleBlock.Contains("MessageBox.Show(progressDialog", StringComparison.Ordinal);
        // The service must copy the temp download to the final file without overwriting and
        // compare the two lengths.
        var finalSaveOk = episodeServiceSource.Contains("CopyTempDownloadToFinal(tempFile, outFile)", StringComparison.Ordinal)
            && episodeServiceSource.Contains("File.Copy(tempFile.FullName, outFile.FullName, overwrite: false)", StringComparison.Ordinal)
            && episodeServiceSource.Contains("outFile.Length == tempFile.Length", StringComparison.Ordinal);
        // Shutdown handling must cancel the active download, wait up to 800 ms for a process, kill
        // its whole process tree, and kill bundled player processes by executable path.
        var shutdownCleanupOk = formSource.Contains("private bool IsApplicationShutdownClose(CloseReason reason)", StringComparison.Ordinal)
            && formSource.Contains("CancelActiveDownload();", StringComparison.Ordinal)
            && formSource.Contains("SetActiveDownloadCancellation", StringComparison.Ordinal)
            && formSource.Contains("WaitForProcessExit(process, 800)", StringComparison.Ordinal)
            && formSource.Contains("process.Kill(entireProcessTree: true)", StringComparison.Ordinal)
            && formSource.Contains("KillBundledPlayerProcesses();", StringComparison.Ordinal)
            && formSource.Contains("KillProcessesByExecutablePath(bundledMpv)", StringComparison.Ordinal);

        Console.WriteLine($"downloadUiQualityDialog={qualityDialogOk}");
        Console.WriteLine($"downloadUiXimalayaMp3={ximalayaMp3Ok}");
        Console.WriteLine($"downloadUiMusicProgress={musicProgressOk}");
        Console.WriteLine($"downloadUiEpisodeProgress={episodeProgressOk}");
        Console.WriteLine($"downloadUiBatchSummary={batchSummaryOk}");
        Console.WriteLine($"downloadUiSingleCompletionPrompt={singleCompletionPromptOk}");
        Console.WriteLine($"downloadFinalSaveFallback={finalSaveOk}");
        Console.WriteLine($"downloadShutdownCleanup={shutdownCleanupOk}");
        // Same precedence as the asset test: all eight flags together choose between 0 and 14.
        return qualityDialogOk && ximalayaMp3Ok && musicProgressOk && episodeProgressOk
            && batchSummaryOk && singleCompletionPromptOk && finalSaveOk && shutdownCleanupOk ? 0 : 14;
    }

    /// <summary>
    /// Exercises VBusClient parsing and URL builders, the session model, the encrypted credential
    /// store, and UI wiring text. Returns 0 when all ten flags hold, otherwise 19.
    /// </summary>
    static int RunVBusAccountSelfTest()
    {
        // The account name passed as the second argument becomes Username, while the response's
        // username field becomes Nickname. The login IP and email in the sample are not asserted
        // on.
        var parsed = VBusClient.ParseLoginResponse(
            "{\"code\":1,\"data\":{\"token\":\"vbus-test-token-0123456789\",\"user\":{\"uid\":\"10001\",\"username\":\"测试昵称\",\"login_ip\":\"192.0.2.1\"},\"email\":\"private@example.com\"}}",
            "测试账号");
        // When data is a bare string, it is taken as the token; Uid and Nickname are empty, and
        // the display name falls back to the account name.
        var stringDataSession = VBusClient.ParseLoginResponse(
            "{\"code\":1,\"data\":\"vbus-test-token-0123456789\"}",
            "测试账号");
        var parseOk = parsed.Username == "测试账号"
            && parsed.Token == "vbus-test-token-0123456789"
            && parsed.Uid == "10001"
            && parsed.Nickname == "测试昵称"
            && VBusClient.AccountDisplayName(parsed) == "测试昵称"
            && stringDataSession.Username == "测试账号"
            && stringDataSession.Token == "vbus-test-token-0123456789"
            && stringDataSession.Uid.Length == 0
            && stringDataSession.Nickname.Length == 0
            && VBusClient.AccountDisplayName(stringDataSession) == "测试账号";
        // Stays false if parsing does not throw. Any exception type other than
        // InvalidOperationException is not caught here and ends the self-test.
        var errorOk = false;
        try
        {
            // A response with code 0 must raise an exception whose message is exactly the data
            // string.
            VBusClient.ParseLoginResponse("{\"code\":0,\"data\":\"账号或密码错误。\"}", "测试账号");
        }
        catch (InvalidOperationException oex)
        {
            errorOk = oex.Message == "账号或密码错误。";
        }
        var endpointOk = VBusClient.LoginUrl() == "https://vbus.cc/api/v1/user/login";

        // Numeric counts arrive as JSON strings and must come out as ints; the IP fields in the
        // input must not surface.
        var userProfile = VBusClient.ParseUserProfile(
            "{\"code\":1,\"data\":{\"user\":{\"uid\":\"10001\",\"username\":\"测试昵称\",\"group_name\":\"普通用户\",\"program_count\":\"8\",\"album_count\":\"2\",\"created\":\"2026-01-02 03:04:05\",\"created_ip\":\"192.0.2.2\",\"login_ip\":\"192.0.2.3\"}}}");
        // The last clause uses reflection to forbid any public property whose name contains "Ip"
        // in any case. A property named Description would also fail it, because it contains "ip".
        var profileOk = userProfile.Uid == "10001"
            && userProfile.Nickname == "测试昵称"
            && userProfile.GroupName == "普通用户"
            && userProfile.ProgramCount == 8
            && userProfile.AlbumCount == 2
            && userProfile.CreatedAt == "2026-01-02 03:04:05"
            && typeof(VBusUserProfile).GetProperties().All(property => !property.Name.Contains("Ip", StringComparison.OrdinalIgnoreCase));

        // The two arrays are parallel by index: each section type is paired with the title
        // expected at the same position.
        var sectionTypes = new[] { "programs", "albums", "liked", "collected" };
        var sectionTitles = new[] { "我的节目", "我的专辑", "我点赞的节目", "我收藏的节目" };
        // Every entry must look like a music album result, and its Id must carry both the section
        // type and uid 10001 so they can be read back.
        var sectionEntries = sectionTypes.Select(section => VBusClient.UserSectionEntry(section, parsed)).ToList();
        var sectionModelOk = sectionEntries.Count == 4
            && sectionEntries.Select(item => item.Name).SequenceEqual(sectionTitles)
            && sectionEntries.All(item => MusicClient.IsMusicAlbumResult(item))
            && sectionEntries.All(item => VBusClient.IsUserSectionEntry(item.Id))
            && sectionEntries.Select(item => VBusClient.UserSectionTypeFromEntry(item.Id)).SequenceEqual(sectionTypes)
            && sectionEntries.All(item => VBusClient.UserSectionUidFromEntry(item.Id) == "10001")
            && VBusClient.UserProfileUrl("10001").Contains("user/profile?uid=10001", StringComparison.Ordinal)
            && VBusClient.UserAlbumsUrl("10001", 2).Contains("user/album?uid=10001&page=2", StringComparison.Ordinal)
            && VBusClient.UserLikedProgramsUrl("10001", 3).Contains("user/attitude?uid=10001&page=3", StringComparison.Ordinal)
            && VBusClient.UserCollectedProgramsUrl("10001", 4).Contains("user/collection?uid=10001&page=4", StringComparison.Ordinal);

        // Web defaults give camelCase, case-insensitive names. The JSON has only username and
        // token, and the following Length calls require Uid and Nickname to deserialize as empty
        // strings.
        var decodedLegacy = System.Text.Json.JsonSerializer.Deserialize<VBusAccountSession>(
            "{\"username\":\"旧账号\",\"token\":\"old-token\"}",
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        // Besides the defaults, VBusAccountSession must expose exactly these four public property
        // names, compared after ordinal sorting.
        var legacyOk = decodedLegacy?.Username == "旧账号"
            && decodedLegacy.Token == "old-token"
            && decodedLegacy.Uid.Length == 0
            && decodedLegacy.Nickname.Length == 0
            && typeof(VBusAccountSession).GetProperties()
                .Select(property => property.Name)
                .OrderBy(name => name, StringComparer.Ordinal)
                .SequenceEqual(new[] { "Nickname", "Token", "Uid", "Username" });

        // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own store directory.
        var storeDirectory = Path.Combine(Path.GetTempPath(), "HaoZhuiVBusAccountSelfTest_" + Guid.NewGuid().ToString("N"));
        var storeRoundTrip = false;
        var encrypted = false;
        var clearOk = false;
        var storeError = "";
        try
        {
            var store = new VBusCredentialStore(storeDirectory);
            store.Save(parsed);
            var encryptedBytes = File.ReadAllBytes(store.CredentialPath);
            // The session loaded back must compare equal to the saved one with ==.
            storeRoundTrip = store.Load() == parsed;
            // The stored bytes must be non-empty and must not contain the UTF-8 form of the token,
            // account name, nickname or uid.
            encrypted = encryptedBytes.Length > 0
                && !ContainsByteSequence(encryptedBytes, System.Text.Encoding.UTF8.GetBytes("vbus-test-token-0123456789"))
                && !ContainsByteSequence(encryptedBytes, System.Text.Encoding.UTF8.GetBytes("测试账号"))
                && !ContainsByteSequence(encryptedBytes, System.Text.Encoding.UTF8.GetBytes("测试昵称"))
                && !ContainsByteSequence(encryptedBytes, System.Text.Encoding.UTF8.GetBytes("10001"));
            store.Clear();
            // After Clear, the file must be gone and Load must return null.
            clearOk = !File.Exists(store.CredentialPath) && store.Load() is null;
        }
        catch (Exception storeException)
        {
            // Records the exception type and message; any flag not yet set stays false.
            storeError = storeException.GetType().Name + ":" + storeException.Message;
        }
        finally
        {
            try
            {
                // The temp directory is removed in its own try, so a deletion failure cannot
                // replace the store results.
                if (Directory.Exists(storeDirectory)) Directory.Delete(storeDirectory, recursive: true);
            }
            catch { /* cleanup failure must not change the product behaviour */ }
        }

        var source = LoadWinFormsMainFormSource();
        var musicClientSource = LoadMusicClientSource();
        // Checks the account button, login, my-page and logout wiring in the main form, plus
        // session use in the music client source, all as exact ordinal fragments.
        var uiWired = source.Contains("private readonly Button _musicAccountButton = new();", StringComparison.Ordinal)
            && source.Contains("ConfigureMusicDiscoveryButton(_musicAccountButton, \"账号\", 4);", StringComparison.Ordinal)
            && source.Contains("_musicAccountButton.Click += async (_, _) => await ShowVBusAccountDialogAsync();", StringComparison.Ordinal)
            && source.Contains("_musicAccountButton.Visible = vbus;", StringComparison.Ordinal)
            && source.Contains("_musicAccountButton.Text = vbusLoggedIn && accountDisplayName.Length > 0 ? accountDisplayName : \"账号\";", StringComparison.Ordinal)
            && source.Contains("点击进入我的页面", StringComparison.Ordinal)
            && source.Contains("Text = \"声音巴士登录\"", StringComparison.Ordinal)
            && source.Contains("Text = \"前往注册\"", StringComparison.Ordinal)
            && source.Contains("private void ShowVBusMyPageDialog()", StringComparison.Ordinal)
            && source.Contains("Text = \"声音巴士我的页面\"", StringComparison.Ordinal)
            && source.Contains("Text = \"我的节目\"", StringComparison.Ordinal)
            && source.Contains("Text = \"我的专辑\"", StringComparison.Ordinal)
            && source.Contains("Text = \"我点赞的节目\"", StringComparison.Ordinal)
            && source.Contains("Text = \"我收藏的节目\"", StringComparison.Ordinal)
            && source.Contains("BuildVBusMyProfileText(session, profile)", StringComparison.Ordinal)
            && source.Contains("await OpenVBusMySectionAsync(sectionType);", StringComparison.Ordinal)
            && source.Contains("Text = \"退出账号\"", StringComparison.Ordinal)
            && source.Contains("_vbusCredentialStore.Save(session);", StringComparison.Ordinal)
            && source.Contains("_vbusCredentialStore.Clear();", StringComparison.Ordinal)
            && source.Contains("声音巴士账号与好追账号互相独立", StringComparison.Ordinal)
            && musicClientSource.Contains("_vbusAccountSessionProvider", StringComparison.Ordinal)
            && musicClientSource.Contains("GetUserSectionAsync(userSectionType, uid, session.Token, page", StringComparison.Ordinal);

        Console.WriteLine($"vbusAccountParse={parseOk}");
        Console.WriteLine($"vbusAccountError={errorOk}");
        Console.WriteLine($"vbusAccountEndpoint={endpointOk}");
        Console.WriteLine($"vbusAccountProfile={profileOk}");
        Console.WriteLine($"vbusAccountSections={sectionModelOk}");
        Console.WriteLine($"vbusAccountModel={legacyOk}");
        Console.WriteLine($"vbusAccountStore={storeRoundTrip}");
        Console.WriteLine($"vbusAccountEncrypted={encrypted}");
        Console.WriteLine($"vbusAccountClear={clearOk}");
        Console.WriteLine($"vbusAccountUi={uiWired}");
        // The store error line is printed only when the store steps threw. Line endings are
        // replaced with spaces so it stays on one output line.
        if (storeError.Length > 0) Console.WriteLine($"vbusAccountStoreError={storeError.ReplaceLineEndings(" ")}");
        // All ten flags together choose between 0 and 19; storeError affects the output only, not
        // the return code.
        return parseOk && errorOk && endpointOk && profileOk && sectionModelOk && legacyOk
            && storeRoundTrip && encrypted && clearOk && uiWired ? 0 : 19;
    }
}
