/*
 * Decides when an account session's access token should be refreshed and runs the refresh with at
 * most one retry, only for network-level or 502/503/504 failures. It separates server-confirmed
 * 401 revocations from transient errors. Watch failures are applied only while the failing
 * snapshot still matches the cached session under the same SemaphoreSlim that guards credential
 * rotation. AccountUpdateHandoff takes that lock to save the latest session before an update
 * install, then blocks further refreshes until Resume. A self-check replays these rules against
 * fixtures, prints one name=bool line per check and returns whether all passed.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace RenlaBex;

internal static class AccountSessionPolicy
{
    /// <summary>
    /// RefreshIntervalMs is five minutes in milliseconds (300,000). RefreshLeadSeconds is the same
    /// span in seconds and is the window before expiry in which ShouldRefreshAccessToken asks for a
    /// refresh.
    /// </summary>
    public const int RefreshIntervalMs = 5 * 60 * 1000;
    public const int RefreshLeadSeconds = 300;

    /// <summary>
    /// Refresh calls go through RetryTransientAsync's rules. The wait callback replaces the default
    /// 500 ms pause; the self-check passes a completed task so retries run instantly.
    /// </summary>
    internal static async Task<T> RetryRefreshAsync<T>(
        Func<Task<T>> request,
        CancellationToken cancellation,
        Func<CancellationToken, Task>? wait = null)
    {
        return await RetryTransientAsync(request, cancellation, wait).ConfigureAwait(false);
    }

    /// <summary>
    /// The loop makes at most two calls, because the catch filter admits only attempt 0. A second
    /// failure, or any failure judged non-transient, propagates unchanged. Example: the first call
    /// throws TimeoutException, wait runs, the second call returns 7, so the result is 7 after two
    /// calls.
    /// </summary>
    internal static async Task<T> RetryTransientAsync<T>(
        Func<Task<T>> request,
        CancellationToken cancellation,
        Func<CancellationToken, Task>? wait = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            // Checked before every attempt, so a cancellation raised during the wait throws here
            // instead of issuing the second request.
            cancellation.ThrowIfCancellationRequested();
            try
            {
                return await request().ConfigureAwait(false);
            }
            catch (Exception ex) when (
                attempt == 0 &&
                !cancellation.IsCancellationRequested &&
                TransientRefreshFailure(ex))
            {
                // Reached only when the filter passed. The filter's IsCancellationRequested test
                // keeps the caller's own cancellation from being retried, even though
                // TransientRefreshFailure counts OperationCanceledException as transient. The
                // default delay also ends early on cancellation.
                await (wait?.Invoke(cancellation)
                    ?? Task.Delay(500, cancellation)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The first pass walks the InnerException chain from the outside in, and the outermost
    /// AuthenticationException or ApiException decides the result. An authentication failure is
    /// never retried; an API error is retried only for 502, 503 or 504. Example: an
    /// HttpRequestException wrapping an AuthenticationException returns false here, although its
    /// outer type alone would match the second pass.
    /// </summary>
    private static bool TransientRefreshFailure(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException)
            {
                return false;
            }
            if (current is HaoZhuiApiClient.ApiException api)
            {
                return api.Code is 502 or 503 or 504;
            }
        }

        // Only a chain with no API error or authentication failure reaches this pass. A
        // HttpRequestException means no HTTP response arrived: net48's carries no status code, and
        // the client reports every server answer as ApiException, which is not retried.
        for (var current = error; current is not null; current = current.InnerException)
        {
            // A match anywhere in the chain counts as transient. OperationCanceledException covers
            // internal timeouts such as a TaskCanceledException; caller cancellation is excluded
            // by the retry filter, not here.
            if (current is SocketException or
                TimeoutException or
                EndOfStreamException ||
                    current is HttpRequestException ||
                    current is OperationCanceledException)
            {
                return true;
            }
        }

        // Any other chain, for example one containing only InvalidDataException, is final.
        return false;
    }

    /// <summary>
    /// Only a top-level cancellation or timeout gets the timeout message. Other transient chains
    /// get the try-again-later message. Everything else, including 401 API errors, shows the
    /// exception's own Message.
    /// </summary>
    internal static string RefreshFailureMessage(Exception error)
    {
        if (error is OperationCanceledException or TimeoutException)
        {
            return "账号状态刷新超时，请检查网络后重试。";
        }
        return TransientRefreshFailure(error)
            ? "暂时无法连接服务器，请稍后重试账号状态刷新。"
            : error.Message;
    }

    /// <summary>
    /// An empty token never matches, so a blank snapshot token cannot pass as the current session.
    /// The comparison is ordinal and case-sensitive.
    /// </summary>
    public static bool MatchesAccessToken(UserSession? current, string token) =>
        current is not null &&
        token.Length > 0 &&
        current.Token.Equals(token, StringComparison.Ordinal);

    /// <summary>
    /// ExpiresAt of zero or less means no known expiry and never triggers a refresh. Example: with
    /// now = 1,000,000, ExpiresAt 1,000,250 is within 1,000,300 and refreshes, while ExpiresAt
    /// 1,000,400 waits.
    /// </summary>
    public static bool ShouldRefreshAccessToken(UserSession? session, long nowUnixSeconds)
    {
        return session is not null &&
               !string.IsNullOrWhiteSpace(session.RefreshToken) &&
               session.ExpiresAt > 0 &&
               session.ExpiresAt <= nowUnixSeconds + RefreshLeadSeconds;
    }

    /// <summary>
    /// Only status 401 with one of these error codes counts as server-confirmed. A 401 with an
    /// empty or other error, and every other status, stays non-definitive so the session is kept.
    /// </summary>
    public static bool IsDefinitiveRefreshFailure(Exception error) =>
        error is HaoZhuiApiClient.ApiException
        {
            Code: 401,
            Error: "unauthorized" or
                "invalid_token" or
                "account_banned" or
                "session_replaced" or
                "secondary_device_disabled"
        };

    /// <summary>
    /// Runs apply only for a definitive revocation or vip_required, and only if the failing
    /// snapshot is still the cached session. Any other error returns before the lock is touched.
    /// </summary>
    internal static async Task ReconcileWatchFailureAsync(
        SemaphoreSlim refreshLock,
        Func<UserSession?> current,
        UserSession observed,
        HaoZhuiApiClient.ApiException error,
        Action apply,
        CancellationToken cancellation)
    {
        if (!IsDefinitiveRefreshFailure(error) && error.Error != "vip_required")
        {
            return;
        }
        // Sharing the lock with login, update and refresh makes a rotation in progress finish
        // first, so the check below sees the new credential. If cancellation fires while waiting,
        // WaitAsync throws before the try, so the lock is never released without having been
        // taken.
        await refreshLock.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Both the access token and the username/refresh-token pair must still match. A change
            // in either proves another flow replaced the credential, and a null current session
            // also skips apply.
            var cachedSession = current();
            if (MatchesAccessToken(cachedSession, observed.Token) &&
                SameRefreshCredential(cachedSession, observed))
            {
                apply();
            }
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Usernames match case-insensitively; refresh tokens must match exactly (ordinal).
    /// </summary>
    public static bool SameRefreshCredential(UserSession? current, UserSession snapshot) =>
        current is not null &&
        current.Username.Equals(snapshot.Username, StringComparison.OrdinalIgnoreCase) &&
        current.RefreshToken.Equals(snapshot.RefreshToken, StringComparison.Ordinal);

    /// <summary>
    /// Needs both the IsVip flag and an expiry strictly after now, so VipExpireAt equal to now
    /// counts as expired. Passing nowUnixSeconds fixes the clock; otherwise the current UTC time is
    /// used.
    /// </summary>
    public static bool HasServerVerifiedVip(
        UserSession? session,
        long? nowUnixSeconds = null)
    {
        var now = nowUnixSeconds ??
                  DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return session?.IsVip == true && session.VipExpireAt > now;
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is trimmed. Only the two known expiry prefixes
    /// are rephrased, with the date part kept; any other text comes back trimmed but unchanged.
    /// </summary>
    public static string NormalizeVipStatusText(string? value)
    {
        var text = (value ?? "").Trim();
        const string trial = "试用VIP到期：";
        const string paid = "VIP到期：";
        if (text.StartsWith(trial, StringComparison.Ordinal))
        {
            return "试用VIP已生效，有效期至：" + text[trial.Length..].TrimStart();
        }
        return text.StartsWith(paid, StringComparison.Ordinal)
            ? "VIP有效期至：" + text[paid.Length..].TrimStart()
            : text;
    }
}

internal static class AccountSessionRaceSelfCheck
{
    internal static async Task<bool> RunAsync()
    {
        var passed = true;
        // passed &= ok lets later checks still run and print after a failure.
        void Check(string name, bool ok)
        {
            Console.WriteLine(name + "=" + ok);
            passed &= ok;
        }

        var activityReporter = new CurrentActivityThrottle();
        var reports = 0;
        // Polls every 200 ms for one minute with unchanged text, reporting only when Delay returns
        // 0; exactly two reports are expected.
        for (long now = 0; now < 60_000; now += 200)
        {
            if (activityReporter.Delay(1, "same song playing", now) == 0)
            {
                activityReporter.Begin(now);
                activityReporter.Sent("same song playing", now);
                reports++;
            }
        }
        Check("activityRepeatedProgressOnlyTwoReportsPerMinute", reports == 2);
        var failureNow = 60_000L;
        // Consecutive failures are expected to back off 5, 10, 20 and then 30 s, with the clock
        // advanced by each expected delay.
        foreach (var expected in new[] { 5_000L, 10_000L, 20_000L, 30_000L })
        {
            activityReporter.Failed(failureNow);
            Check(
                "activityFailureBackoff" + expected,
                activityReporter.Delay(1, "new page", failureNow) == expected);
            failureNow += expected;
        }
        // Switching to account 2 is expected to drop the failure backoff and allow an immediate
        // report.
        Check(
            "activityNewAccountResetsBackoff",
            activityReporter.Delay(2, "new account", failureNow) == 0);
        activityReporter.Begin(failureNow);
        activityReporter.Sent("new account", failureNow);
        // A change 100 ms after a send is expected to wait the remaining 900 ms.
        Check(
            "activityRapidChangesCoalesced",
            activityReporter.Delay(2, "new page", failureNow + 100) == 900);

        // Each transient error must succeed on the second call, and when it always fails there
        // must be no third call. TaskCanceledException qualifies because CancellationToken.None is
        // never cancelled.
        foreach (var error in new Exception[]
        {
            new HttpRequestException("reset"),
            new TimeoutException(),
            new TaskCanceledException("internal timeout"),
            new EndOfStreamException(),
            new HaoZhuiApiClient.ApiException(503, "unavailable", "fixture", 0)
        })
        {
            var calls = 0;
            var recovered = await AccountSessionPolicy.RetryRefreshAsync(
                () =>
                {
                    calls++;
                    return calls == 1
                        ? Task.FromException<int>(error)
                        : Task.FromResult(7);
                },
                CancellationToken.None,
                _ => Task.CompletedTask);
            Check(
                "refreshRecovers_" + error.GetType().Name,
                recovered == 7 && calls == 2);

            calls = 0;
            try
            {
                await AccountSessionPolicy.RetryRefreshAsync<int>(
                    () =>
                    {
                        calls++;
                        return Task.FromException<int>(error);
                    },
                    CancellationToken.None,
                    _ => Task.CompletedTask);
            }
            catch (Exception ex) when (ReferenceEquals(error, ex))
            {
                // The second transient outcome is expected to remain failed.
            }
            Check("refreshRetryBounded_" + error.GetType().Name, calls == 2);
        }
        // None of these is retried: 401, 403 and 429 are outside 502–504, the TLS failure wraps
        // AuthenticationException, and InvalidDataException matches no network type.
        foreach (var error in new Exception[]
        {
            new HaoZhuiApiClient.ApiException(401, "unauthorized", "fixture", 0),
            new HaoZhuiApiClient.ApiException(403, "denied", "fixture", 0),
            new HaoZhuiApiClient.ApiException(429, "limited", "fixture", 0),
            new HttpRequestException(
                "tls",
                new AuthenticationException()),
            new InvalidDataException()
        })
        {
            var calls = 0;
            try
            {
                await AccountSessionPolicy.RetryRefreshAsync<int>(
                    () =>
                    {
                        calls++;
                        return Task.FromException<int>(error);
                    },
                    CancellationToken.None,
                    _ => Task.CompletedTask);
            }
            catch (Exception ex) when (ReferenceEquals(error, ex))
            {
                // Only transient network failures are retried.
            }
            Check("refreshRejectsRetry_" + error.GetType().Name, calls == 1);
        }
        // The wait callback cancels the token, so the check at the top of the retry loop throws
        // before a second call.
        using var cancelRetry = new CancellationTokenSource();
        var cancelledCalls = 0;
        try
        {
            await AccountSessionPolicy.RetryRefreshAsync<int>(
                () =>
                {
                    cancelledCalls++;
                    return Task.FromException<int>(new TimeoutException());
                },
                cancelRetry.Token,
                _ =>
                {
                    cancelRetry.Cancel();
                    return Task.CompletedTask;
                });
        }
        catch (OperationCanceledException)
        {
            // Cancellation stops the retry from turning into a second request.
        }
        Check("refreshCancellationStopsRetry", cancelledCalls == 1);

        // Snapshot session used by the reconciliation checks; arguments follow UserSession's
        // positional constructor.
        var observed = new UserSession(
            "synthetic-user",
            "用户",
            "old-access",
            "old-refresh",
            1_800_000_000,
            false,
            0,
            "",
            false,
            "");
        UserSession? current = observed;
        using var gate = new SemaphoreSlim(1, 1);
        var applied = 0;

        // Binds the shared gate, the mutable current session and the applied counter, so each
        // check only varies the error and the snapshot.
        Task Reconcile(
            HaoZhuiApiClient.ApiException error,
            UserSession observedSession,
            CancellationToken cancellation = default) =>
            AccountSessionPolicy.ReconcileWatchFailureAsync(
                gate,
                () => current,
                observedSession,
                error,
                () => applied++,
                cancellation);

        var revoked = new HaoZhuiApiClient.ApiException(
            401,
            "unauthorized",
            "synthetic failure",
            0);

        // While login/update owns the lock, a revocation is queued
        // and cannot clear the not-yet-applied login.
        await gate.WaitAsync();
        // The test itself holds the gate, so this reconciliation must stay blocked.
        var pending = Reconcile(revoked, observed);
        Check(
            "watchWaitsForRefreshResponse",
            !pending.IsCompleted && applied == 0);
        // The credential rotates while the lock is held; after release, the reconciliation sees
        // the mismatch and skips apply.
        current = observed with
        {
            Token = "new-access",
            RefreshToken = "new-refresh"
        };
        gate.Release();
        await pending;
        Check(
            "watchRotationKeepsNewSession",
            applied == 0 && current.Token == "new-access");

        // A changed access token or refresh credential also proves that the
        // in-flight login/update/refresh owns the current credential.
        current = observed with { Token = "new-access" };
        await Reconcile(revoked, observed);
        current = observed with { RefreshToken = "new-refresh" };
        await Reconcile(revoked, observed);
        current = observed with { Username = "other-user" };
        await Reconcile(revoked, observed);
        current = null;
        await Reconcile(revoked, observed);
        Check("watchRejectsStaleSessionSnapshots", applied == 0);

        // Every confirmed revocation still terminates the session.
        current = observed;
        // secondary_device_disabled, the fifth definitive code, is checked separately further
        // down.
        foreach (var code in new[]
                 {
                     "unauthorized",
                     "invalid_token",
                     "account_banned",
                     "session_replaced"
                 })
        {
            await Reconcile(
                new HaoZhuiApiClient.ApiException(401, code, "synthetic failure", 0),
                observed);
        }
        Check("watchRealRevocationStillApplies", applied == 4);

        // Loss of the VIP entitlement is applied on the same
        // current-session path.
        await Reconcile(
            new HaoZhuiApiClient.ApiException(403, "vip_required", "synthetic failure", 0),
            observed);
        Check("watchVipLossStillApplies", applied == 5);

        // These must all remain transient and must not clear login.
        foreach (var transient in new[]
                 {
                     new HaoZhuiApiClient.ApiException(401, "", "synthetic failure", 0),
                     new HaoZhuiApiClient.ApiException(401, "upstream_error", "synthetic failure", 0),
                     new HaoZhuiApiClient.ApiException(503, "temporarily_unavailable", "synthetic failure", 0),
                     new HaoZhuiApiClient.ApiException(409, "session_rotated", "synthetic failure", 0)
                 })
        {
            Check(
                "refreshTransientPolicy_" + transient.Code + "_" + transient.Error,
                !AccountSessionPolicy.IsDefinitiveRefreshFailure(transient));
            await Reconcile(transient, observed);
        }
        Check("watchTransientFailuresKeepSession", applied == 5);

        // The gate is held and the token cancelled while waiting, so WaitAsync throws, apply never
        // runs and the count returns to 1 after the test's own release.
        using var cancelled = new CancellationTokenSource();
        await gate.WaitAsync();
        var cancelledReconciliation = Reconcile(revoked, observed, cancelled.Token);
        cancelled.Cancel();
        var cancelledCorrectly = false;
        try
        {
            await cancelledReconciliation;
        }
        catch (OperationCanceledException)
        {
            cancelledCorrectly = true;
        }
        finally
        {
            gate.Release();
        }
        Check(
            "watchCancellationKeepsLockUsable",
            cancelledCorrectly && applied == 5 && gate.CurrentCount == 1);

        // The stub answers 200 with JSON lacking any credential fields. The check expects
        // RefreshTokenAsync to throw something non-definitive after exactly one HTTP call.
        var refreshHandler = new IncompleteRefreshHandler();
        var refreshClient = new HaoZhuiApiClient(refreshHandler, null);
        var incompleteRejectedWithoutLogout = false;
        try
        {
            await refreshClient.RefreshTokenAsync(
                observed,
                autoRegister: false);
        }
        catch (Exception ex)
        {
            // A successful response without a refreshed credential is not
            // a server-confirmed revocation.
            incompleteRejectedWithoutLogout =
                !AccountSessionPolicy.IsDefinitiveRefreshFailure(ex);
        }
        Check(
            "incompleteRefreshDoesNotBecomeRevocation",
            incompleteRejectedWithoutLogout &&
            refreshHandler.Calls == 1);

        // A removed attached device stops the current session, but not a
        // newer login that holds a different credential.
        current = observed;
        await Reconcile(
            new HaoZhuiApiClient.ApiException(
                401,
                "secondary_device_disabled",
                "附属设备已取消或不可用",
                0),
            observed);
        Check("removedAttachedSlotStopsCurrentSession", applied == 6);

        current = observed with
        {
            Token = "new-access",
            RefreshToken = "new-refresh"
        };
        await Reconcile(
            new HaoZhuiApiClient.ApiException(
                401,
                "secondary_device_disabled",
                "附属设备已取消或不可用",
                0),
            observed);
        Check("removedAttachedSlotCannotStopNewLogin", applied == 6);

        // Installing an update waits for a pending credential rotation,
        // persists the latest credential, and keeps it across restart.
        var handoff = new AccountUpdateHandoff();
        UserSession? persisted = null;
        current = observed;
        await gate.WaitAsync();
        // PrepareAsync must wait on the gate the test holds and save nothing until it is released.
        var preparing = handoff.PrepareAsync(
            gate,
            () => current,
            session => persisted = session);
        Check(
            "updateWaitsForCredentialRotation",
            !preparing.IsCompleted && persisted is null);
        current = observed with
        {
            Token = "updated-access",
            RefreshToken = "updated-refresh"
        };
        gate.Release();
        await preparing;
        Check(
            "updatePersistsLatestCredential",
            persisted == current && persisted.RefreshToken == "updated-refresh");

        // After a successful PrepareAsync, CheckRefreshAllowed throws until Resume clears the
        // flag.
        var preventedRotation = false;
        try
        {
            handoff.CheckRefreshAllowed();
        }
        catch (OperationCanceledException)
        {
            preventedRotation = true;
        }
        Check("updatePreventsFurtherRotationBeforeExit", preventedRotation);
        handoff.Resume();
        handoff.CheckRefreshAllowed();

        // The save throws before the install flag is set, and finally releases the lock, so
        // refreshes stay allowed and a retry can take the gate.
        var failedSave = false;
        try
        {
            await handoff.PrepareAsync(
                gate,
                () => current,
                _ => throw new IOException("synthetic disk failure"));
        }
        catch (IOException)
        {
            failedSave = true;
        }
        handoff.CheckRefreshAllowed();
        Check(
            "failedCredentialSavePreventsInstallAndAllowsRetry",
            failedSave && gate.CurrentCount == 1);

        // A unique temporary directory isolates the store. Record equality checks the reload, and
        // the raw file must not contain the refresh token in plain text.
        var sessionDir = Path.Combine(Path.GetTempPath(), "haozhui-session-handoff-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new LocalDataStore(sessionDir);
            await handoff.PrepareAsync(gate, () => current, store.SaveSession);
            Check(
                "updatedCredentialReloadsEncryptedAfterRestart",
                new LocalDataStore(sessionDir).LoadSession() == current &&
                !File.ReadAllText(Path.Combine(sessionDir, "user_session.json"))
                    .Contains("updated-refresh", StringComparison.Ordinal));
            store.ClearSession();
            Check(
                "explicitLogoutStillRemovesSavedLogin",
                new LocalDataStore(sessionDir).LoadSession() is null);
            return passed;
        }
        finally
        {
            // File.Delete ignores missing files, and the non-recursive Directory.Delete succeeds
            // only once both known files are gone.
            if (Directory.Exists(sessionDir))
            {
                File.Delete(Path.Combine(sessionDir, "user_session.json"));
                File.Delete(Path.Combine(sessionDir, "user_session.json.tmp"));
                Directory.Delete(sessionDir);
            }
        }
    }
    /// <summary>
    /// Stub transport that counts sends and always returns 200 with a body carrying no session
    /// fields.
    /// </summary>
    private sealed class IncompleteRefreshHandler : HttpMessageHandler
    {
        internal int Calls;
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("{\"ok\":true}", System.Text.Encoding.UTF8, "application/json")
            });
        }
    }
}

/// <summary>
/// Refresh flows call CheckRefreshAllowed, which throws OperationCanceledException while an install
/// is being prepared.
/// </summary>
internal sealed class AccountUpdateHandoff
{
    /// <summary>
    /// volatile so a flag set under the lock is seen by readers on other threads that do not take
    /// it.
    /// </summary>
    private volatile bool _installing;

    internal void CheckRefreshAllowed()
    {
        if (_installing)
        {
            throw new OperationCanceledException("正在安装更新，稍后恢复登录状态检查。");
        }
    }

    internal async Task PrepareAsync(
        SemaphoreSlim refreshLock,
        Func<UserSession?> current,
        Action<UserSession> save)
    {
        // Holding the refresh lock keeps any rotation from running between reading and saving the
        // session. The wait cannot be cancelled.
        await refreshLock.WaitAsync();
        try
        {
            var session = current();
            if (session is not null)
            {
                save(session);
            }
            // Set only after a successful save, so a failed save leaves refreshes allowed.
            _installing = true;
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Clears the flag so CheckRefreshAllowed passes again.
    /// </summary>
    internal void Resume() => _installing = false;
}
