/*
 * Resolves and checks the download root from settings, applies the theme, and runs the automatic
 * diagnostic log session and upload with backoff. Each diagnostic step captures the login
 * generation and user, and after every await calls IsAutomaticDiagnosticOwnerCurrent, so work
 * started for one account stops quietly once another account logs in or the app closes. Upload
 * seals a batch in the local store, sends it, then removes it and advances the session marker.
 * When the send or the local cleanup fails, the seal is released and a failure is registered,
 * which pushes the next allowed attempt time back.
 */
using Microsoft.Win32;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    private void ApplyTheme()
    {
        DesktopTheme.SetDarkMode(_settings.DarkMode);
        DesktopTheme.Apply(this);
    }

    public static string DefaultDownloadRootDir()
    {
        // The default root is a subfolder of the user's Videos folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "好追");
    }

    public static bool HasConfirmedDownloadRootDir(AppSettings settings)
    {
        var raw = (settings.DownloadRootDir ?? "").Trim();
        // A root counts as confirmed only if it is non-empty, fully qualified after expanding
        // environment variables, and free of invalid path characters. For example, a relative
        // "downloads" fails.
        if (raw.Length == 0
            || !Path.IsPathFullyQualified(Environment.ExpandEnvironmentVariables(raw))
            || raw.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }
        // A valid root that differs from the default, compared ignoring case, counts as confirmed
        // even without the flag, because only the default itself needs the user's confirmation.
        return settings.DownloadRootDirConfirmed
            || !string.Equals(ResolveDownloadRootDir(settings), DefaultDownloadRootDir(), StringComparison.OrdinalIgnoreCase);
    }

    public static string ResolveDownloadRootDir(AppSettings settings)
    {
        var raw = (settings.DownloadRootDir ?? "").Trim();
        if (raw.Length == 0)
        {
            return DefaultDownloadRootDir();
        }
        try
        {
            // Environment variables are expanded before GetFullPath. Any exception falls back to
            // the default, so a path string is always returned.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw));
        }
        catch
        {
            return DefaultDownloadRootDir();
        }
    }

    private DirectoryInfo DownloadDirectoryForCurrentVideo()
    {
        return DownloadPathPolicy.DirectoryFor(
            DownloadRootForTask,
            DownloadPathPolicy.VideoFolder(_currentDetailUrl, _currentEpisode?.Url ?? ""));
    }

    private void ApplyTheme(Control control)
    {
        DesktopTheme.Apply(control);
    }

    private bool IsAutomaticDiagnosticOwnerCurrent(UserSession owner, int generation)
    {
        var current = _userSession;
        // The owner is current while the app is open, the login generation is unchanged and the
        // same username, ignoring case, is logged in.
        return !_appClosing
            && generation == Volatile.Read(ref _accountLoginGeneration)
            && current != null
            && current.Username.Equals(owner.Username, StringComparison.OrdinalIgnoreCase);
    }

    private async Task BeginAutomaticDiagnosticSessionAsync(UserSession session)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.Username))
        {
            return;
        }
        var generation = Volatile.Read(ref _accountLoginGeneration);
        // The marker joins the current Unix milliseconds with a random GUID, so each session gets
        // a distinct marker.
        var marker = "auto-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-" + Guid.NewGuid().ToString("N");
        try
        {
            var started = await LocalDataStore.QueueDiagnosticIo(() =>
                _dataStore.BeginAutomaticDiagnosticSession(
                    session.Username,
                    marker,
                    () => IsAutomaticDiagnosticOwnerCurrent(session, generation)));
            if (!IsAutomaticDiagnosticOwnerCurrent(session, generation))
            {
                return;
            }
            // Only a session that actually started clears the failure count and the next-attempt
            // time.
            if (started)
            {
                _automaticDiagnosticUploadFailures = 0;
                _automaticDiagnosticUploadNextAttemptAtMs = 0;
            }
        }
        catch (Exception ex)
        {
            if (IsAutomaticDiagnosticOwnerCurrent(session, generation))
            {
                RegisterAutomaticDiagnosticUploadFailure(ex.GetType().Name);
            }
        }
    }

    private async Task EnsureAutomaticDiagnosticSessionMarkerAsync()
    {
        var session = _userSession;
        if (session == null || string.IsNullOrWhiteSpace(session.Username))
        {
            return;
        }
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var marker = await LocalDataStore.QueueDiagnosticIo(() =>
            _dataStore.LoadAutomaticDiagnosticMarker(session.Username));
        // A new session is started only when no marker is stored for this user.
        if (IsAutomaticDiagnosticOwnerCurrent(session, generation) && string.IsNullOrWhiteSpace(marker))
        {
            await BeginAutomaticDiagnosticSessionAsync(session);
        }
    }

    private async Task UploadAutomaticDiagnosticLogAsync()
    {
        if (_appClosing || _automaticDiagnosticUploadRunning)
        {
            return;
        }
        var owner = _userSession;
        if (owner == null || string.IsNullOrWhiteSpace(owner.Token) || string.IsNullOrWhiteSpace(owner.Username))
        {
            return;
        }
        // TickCount64 is a monotonic millisecond counter, so changes to the wall clock do not
        // shorten or lengthen the backoff.
        if (Environment.TickCount64 < _automaticDiagnosticUploadNextAttemptAtMs)
        {
            return;
        }
        var generation = Volatile.Read(ref _accountLoginGeneration);
        string marker = "";
        _automaticDiagnosticUploadRunning = true;
        try
        {
            var sealedBatch = await LocalDataStore.QueueDiagnosticIo(() =>
                _dataStore.LoadAutomaticDiagnosticMarkerAndSealBatch(
                    owner.Username,
                    () => IsAutomaticDiagnosticOwnerCurrent(owner, generation)));
            if (!IsAutomaticDiagnosticOwnerCurrent(owner, generation))
            {
                return;
            }
            marker = sealedBatch.Item1;
            var batch = sealedBatch.Item2;
            // A missing marker or batch means there is no session to upload into, so one is
            // started instead.
            if (string.IsNullOrWhiteSpace(marker) || batch == null)
            {
                await BeginAutomaticDiagnosticSessionAsync(owner);
                return;
            }
            if (string.IsNullOrWhiteSpace(batch.Text))
            {
                return;
            }
            UserSession? receiptSession = null;
            var result = await ExecuteAuthenticatedRequestAsync(
                async (session, cancellationToken) =>
                {
                    var uploaded = await _apiClient.UploadDiagnosticAsync(session, batch.Text, cancellationToken);
                    // receiptSession records the session the request actually ran with, which is
                    // checked against the current session before local data is touched.
                    receiptSession = session;
                    return uploaded;
                },
                default);
            if (!IsAutomaticDiagnosticOwnerCurrent(owner, generation) || receiptSession != null && !IsCurrentUserSession(receiptSession))
            {
                return;
            }
            // A missing log id counts as a failed upload. The failure is counted only if the seal
            // was released and the owner is still current.
            if (result == null || string.IsNullOrWhiteSpace(result.LogId))
            {
                if (await ReleaseAutomaticDiagnosticSealAsync()
                    && IsAutomaticDiagnosticOwnerCurrent(owner, generation))
                {
                    RegisterAutomaticDiagnosticUploadFailure("request_failed");
                }
                return;
            }
            if (receiptSession == null)
            {
                return;
            }
            // The batch is removed only after the server returned a log id, so a failed send keeps
            // the batch for a later attempt.
            var removed = await LocalDataStore.QueueDiagnosticIo(() =>
                _dataStore.RemoveDiagnosticBatchAndAdvanceSessionMarker(batch, marker));
            if (!IsAutomaticDiagnosticOwnerCurrent(owner, generation) || !IsCurrentUserSession(receiptSession))
            {
                return;
            }
            if (!removed)
            {
                if (await ReleaseAutomaticDiagnosticSealAsync()
                    && IsAutomaticDiagnosticOwnerCurrent(owner, generation))
                {
                    RegisterAutomaticDiagnosticUploadFailure("local_cleanup_failed");
                }
                return;
            }
            // A full success clears the backoff, so the next upload may run at once.
            _automaticDiagnosticUploadFailures = 0;
            _automaticDiagnosticUploadNextAttemptAtMs = 0;
        }
        catch (Exception ex)
        {
            // Any exception releases the seal directly through the store and counts as a failure
            // while the same owner is logged in.
            if (await LocalDataStore.QueueDiagnosticIo(() => _dataStore.ReleaseDiagnosticSeal())
                && IsAutomaticDiagnosticOwnerCurrent(owner, generation))
            {
                RegisterAutomaticDiagnosticUploadFailure(ex.Message);
            }
        }
        finally
        {
            _automaticDiagnosticUploadRunning = false;
        }
    }

    private void RegisterAutomaticDiagnosticUploadFailure(string detail)
    {
        // The counter stops at 10.
        _automaticDiagnosticUploadFailures = Math.Min(10, _automaticDiagnosticUploadFailures + 1);
        // Backoff doubles from 2 minutes: failures 1 to 3 give 2, 4 and 8 minutes; from the fourth
        // failure the 16 minutes are capped at AutomaticDiagnosticUploadMaxBackoffMs, ten minutes.
        // The counter stops at 10.
        var delayMs = 60_000L * (1L << Math.Min(_automaticDiagnosticUploadFailures, 4));
        _automaticDiagnosticUploadNextAttemptAtMs = Environment.TickCount64 + Math.Min(AutomaticDiagnosticUploadMaxBackoffMs, delayMs);
        LogDiagnostic("diagnostic_auto_upload_failed", SanitizeLogText(detail));
    }
}
