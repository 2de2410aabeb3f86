/*
 * Keeps an in-memory record, per access token, of short playback leases and membership deadlines
 * built from server account replies. It uses that record to decide whether playback is allowed,
 * which VIP text to show, and whether a business request gets a bearer token. All state lives in
 * three dictionaries guarded by one lock, and times are measured on the monotonic tick clock. A
 * lease is capped at 120 seconds, while the longer membership deadline separates "not yet
 * re-verified" from "membership really ended". PlaybackAccessRenewal re-verifies as a lease nears
 * its end, and PlaybackAccessSelfCheck runs these rules against fixtures and returns an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

internal static class PlaybackAccess
{
    /// <summary>
    /// Every read and write of the three maps takes this lock. Monitor locks are re-entrant, so
    /// methods that call each other while holding it do not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Token to the monotonic millisecond at which its playback lease lapses. A value of 0 means no
    /// lease.
    /// </summary>
    private static readonly Dictionary<string, long> Deadlines = new(StringComparer.Ordinal);
    /// <summary>
    /// Token to the monotonic millisecond at which membership itself is over. Reaching it means
    /// denial is confirmed, not just that verification is pending.
    /// </summary>
    private static readonly Dictionary<string, long> MembershipDeadlines = new(StringComparer.Ordinal);
    /// <summary>
    /// Token to the server-side VIP expiry in seconds, kept only for display. A value of 0 means
    /// not VIP.
    /// </summary>
    private static readonly Dictionary<string, long> VipExpiries = new(StringComparer.Ordinal);
    /// <summary>
    /// Supplies the bearer token for Authorize. When it is unset or returns an empty string, no
    /// header is added.
    /// </summary>
    internal static Func<string>? TokenProvider { get; set; }

    /// <summary>
    /// Returns false only when the reply is unusable, leaving any existing state for the token
    /// untouched. A true result means the reply was complete and its outcome has been recorded.
    /// </summary>
    internal static bool Accept(string token, JsonElement user)
    {
        if (token.Length == 0 || user.ValueKind != JsonValueKind.Object || !user.TryGetProperty("isVip", out var isVipElement)) return false;
        if (isVipElement.ValueKind == JsonValueKind.False)
        {
            // A non-VIP account that the server still lets watch gets a 120-second lease.
            // MembershipDeadlines is set to MaxValue so ConfirmedDenied never fires, and
            // VipExpiries is set to 0 so the VIP text is not shown.
            if (user.TryGetProperty("mediaAccessAllowed", out var allowed) && allowed.ValueKind == JsonValueKind.True
                && user.TryGetProperty("serverTime", out var timeElement) && timeElement.TryGetInt64(out var serverTime)
                && serverTime > 0)
            {
                Accept(token, serverTime, serverTime + 120, true, Environment.TickCount64);
                lock (Gate)
                {
                    MembershipDeadlines[token] = long.MaxValue;
                    VipExpiries[token] = 0;
                }
            }
            else
            {
                lock (Gate)
                {
                    // A plain non-member with no media access has its lease dropped. Its
                    // membership deadline becomes 0, so ConfirmedDenied reports true at any later
                    // time.
                    Deadlines.Remove(token);
                    MembershipDeadlines[token] = 0;
                    VipExpiries[token] = 0;
                }
            }
            return true;
        }
        // A VIP reply must carry a positive serverTime and a non-negative vipExpireAt. An expiry
        // at or before serverTime is still accepted, and the numeric Accept then records it as a
        // confirmed lapse.
        if (isVipElement.ValueKind != JsonValueKind.True || !user.TryGetProperty("serverTime", out var serverTimeElement) || serverTimeElement.ValueKind != JsonValueKind.Number
            || !serverTimeElement.TryGetInt64(out var serverTimeValue) || serverTimeValue <= 0
            || !user.TryGetProperty("vipExpireAt", out var expiryElement) || expiryElement.ValueKind != JsonValueKind.Number
            || !expiryElement.TryGetInt64(out var expiry) || expiry < 0)
        {
            return false;
        }
        Accept(token, serverTimeValue, expiry, true, Environment.TickCount64);
        return true;
    }

    /// <summary>
    /// Runs under the lock so the new token's entries are set in one step. If the reply is
    /// incomplete, the new token inherits the previous token's lease only while it is still live,
    /// plus its membership deadline and expiry. The previous token's entries are not removed.
    /// </summary>
    internal static bool Rotate(string previousToken, string token, JsonElement user)
    {
        lock (Gate)
        {
            if (Accept(token, user)) return true;
            if (token.Length > 0 && Deadlines.TryGetValue(previousToken, out var deadline) && deadline > Environment.TickCount64)
                Deadlines[token] = deadline;
            if (MembershipDeadlines.TryGetValue(previousToken, out var membershipDeadline))
                MembershipDeadlines[token] = membershipDeadline;
            if (VipExpiries.TryGetValue(previousToken, out var vipExpiry)) VipExpiries[token] = vipExpiry;
            return false;
        }
    }

    /// <summary>
    /// True when there is no lease or 60 seconds or less remain. For example, a deadline of 125000
    /// gives false at 64999 and true at 65000. An empty token never needs renewal.
    /// </summary>
    internal static bool NeedsRenewal(string token, long monotonicMs)
    {
        lock (Gate)
        {
            return token.Length > 0 && (!Deadlines.TryGetValue(token, out var deadline) || deadline - monotonicMs <= 60_000);
        }
    }

    internal static void Accept(string token, long serverTime, long expiry, bool vip, long monotonicMs)
    {
        lock (Gate)
        {
            // Once 32 tokens are tracked, all three maps are cleared before the new entry is
            // written, which keeps the tables bounded. Other tokens then have no lease until they
            // are verified again.
            if (MembershipDeadlines.Count >= 32)
            {
                Deadlines.Clear();
                MembershipDeadlines.Clear();
                VipExpiries.Clear();
            }
            // The lease is min(120, expiry - serverTime) seconds for a valid VIP, otherwise 0.
            // With serverTime 1000, expiry 2000 and monotonicMs 5000, the lease ends at 125000 and
            // membership at 1005000. With expiry 1002, both end at 7000.
            var allowance = vip && serverTime > 0 && expiry > serverTime
                ? Math.Min(120L, expiry - serverTime)
                : 0L;
            if (token.Length > 0)
            {
                Deadlines[token] = MonotonicDeadline(allowance, monotonicMs);
                MembershipDeadlines[token] = MonotonicDeadline(vip && serverTime > 0 && expiry > serverTime ? expiry - serverTime : 0, monotonicMs);
                // This keeps the raw expiry even when it has already passed. An empty token
                // records nothing, though the map clearing above can still run.
                VipExpiries[token] = vip && serverTime > 0 ? expiry : 0;
            }
        }
    }

    /// <summary>
    /// Converts seconds to an absolute tick deadline. Non-positive seconds give 0, which every
    /// later lookup treats as already passed. The multiplication and the addition both saturate at
    /// long.MaxValue instead of overflowing.
    /// </summary>
    private static long MonotonicDeadline(long seconds, long monotonicMs)
    {
        if (seconds <= 0) return 0;
        if (seconds >= long.MaxValue / 1_000) return long.MaxValue;
        var milliseconds = seconds * 1_000;
        return monotonicMs <= long.MaxValue - milliseconds ? monotonicMs + milliseconds : long.MaxValue;
    }

    /// <summary>
    /// Always reads the current tick, so a session is allowed only while its token's lease is live.
    /// </summary>
    internal static bool Permits(UserSession? session) => session is not null && Permits(session.Token, Environment.TickCount64);

    internal static bool Permits(string token, long monotonicMs)
    {
        lock (Gate)
        {
            // Uses a strict comparison, so a lease ending at 7000 is already gone at exactly 7000.
            return token.Length > 0 && Deadlines.TryGetValue(token, out var deadline) && deadline > monotonicMs;
        }
    }

    internal static bool ConfirmedDenied(string token, long monotonicMs)
    {
        lock (Gate)
        {
            // An unknown token is never confirmed denied, so missing data reads as pending rather
            // than lost membership.
            return token.Length > 0 && MembershipDeadlines.TryGetValue(token, out var deadline) && monotonicMs >= deadline;
        }
    }

    internal static void Revoke(string token)
    {
        lock (Gate)
        {
            Deadlines.Remove(token);
            MembershipDeadlines.Remove(token);
            VipExpiries.Remove(token);
        }
    }

    /// <summary>
    /// The checks run in order under one lock. Confirmed denial shows the ordinary-user text. A
    /// lapsed or missing lease shows the pending-verification text. Only a live lease reaches
    /// VipStatusDisplay, with the stored expiry, and an expiry of 0 is passed there as not VIP.
    /// </summary>
    internal static string VipDisplayText(string token, string? vipText, long nowSeconds, long? monotonicMs = null)
    {
        lock (Gate)
        {
            var stamp = monotonicMs ?? Environment.TickCount64;
            if (ConfirmedDenied(token, stamp)) return "普通用户";
            if (!Permits(token, stamp)) return "会员状态待联网核验";
            var expiry = VipExpiries.GetValueOrDefault(token);
            return VipStatusDisplay.Format(expiry > 0, expiry, vipText, nowSeconds);
        }
    }

    internal static bool IsBusinessUrl(Uri? url)
    {
        // Only the business origin (by default HTTPS to this exact host on port 443) with no user
        // info qualifies. A host with a trailing suffix or a different port does not match.
        var isAuthority = url is not null && url.Scheme == BusinessEndpoint.Origin.Scheme &&
            url.Host == BusinessEndpoint.Origin.Host && url.Port == BusinessEndpoint.Origin.Port && url.UserInfo.Length == 0;
        // Only two API folders match by prefix. The search, video detail and play resource paths
        // must match exactly, and AbsolutePath excludes the query string.
        return isAuthority && (url!.AbsolutePath.StartsWith("/pririria_api/public/index.php/api/video/", StringComparison.Ordinal)
            || url.AbsolutePath.StartsWith("/pririria_api/public/index.php/api/music/", StringComparison.Ordinal)
            || url.AbsolutePath is "/pririria_api/public/index.php/api/search"
                or "/pririria_api/public/index.php/video/detail" or "/pririria_api/public/index.php/play/resource.html");
    }

    /// <summary>
    /// Does nothing outside the business origin and paths. MediaUsage.Authorize runs for every
    /// business request, even one that already has an Authorization header. An existing header is
    /// never replaced.
    /// </summary>
    internal static void Authorize(HttpRequestMessage request)
    {
        if (!IsBusinessUrl(request.RequestUri)) return;
        MediaUsage.Authorize(request);
        if (request.Headers.Contains("Authorization")) return;
        var token = TokenProvider?.Invoke() ?? "";
        if (token.Length > 0) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
    }
}

/// <summary>
/// Throttles background re-verification for one session holder. _nextAttempt is a tick before which
/// no attempt starts, and _running is 1 while a refresh is in flight. The clock can be injected so
/// tests can drive time.
/// </summary>
internal sealed class PlaybackAccessRenewal
{
    private readonly Func<long> _clock;
    private long _nextAttempt;
    private int _running;
    public PlaybackAccessRenewal(Func<long>? clock = null) => _clock = clock ?? (() => Environment.TickCount64);

    internal async Task RefreshIfDueAsync(UserSession? session, Func<Task> refresh)
    {
        // The backoff check comes first, so the lease and token policy are not even consulted
        // while it is active.
        if (session is null || _clock() < Interlocked.Read(ref _nextAttempt)) return;
        // A refresh is due when the lease has 60 seconds or less left, or when
        // AccountSessionPolicy asks to refresh the access token.
        if (!PlaybackAccess.NeedsRenewal(session.Token, _clock())
            && !AccountSessionPolicy.ShouldRefreshAccessToken(session, DateTimeOffset.UtcNow.ToUnixTimeSeconds())) return;
        // Only the caller that flips _running from 0 to 1 proceeds. A concurrent caller returns at
        // once instead of waiting.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        try
        {
            // Failures are swallowed on purpose. A failed refresh simply does not extend the
            // lease, so playback stops when the existing lease runs out.
            await refresh();
        }
        catch (Exception)
        {
        }
        finally
        {
            // The 15-second backoff applies after success and failure alike. A refresh finishing
            // at 100000 blocks new attempts until 115000. The flag is cleared last, so no attempt
            // can start with an outdated _nextAttempt.
            Interlocked.Exchange(ref _nextAttempt, _clock() + 15_000);
            Interlocked.Exchange(ref _running, 0);
        }
    }
}

internal static class PlaybackAccessSelfCheck
{
    /// <summary>
    /// Prints name=result for each check and returns 0 only when every check here and in the
    /// account-data, customer-support and login-ban self checks passes, otherwise 1.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        var passed = true;
        void Check(string name, bool ok)
        {
            Console.WriteLine(name + "=" + ok);
            passed &= ok;
        }
        // Starts from a clean token, because the maps are static and may hold state from earlier
        // runs.
        PlaybackAccess.Revoke("fixture-playback-access");
        // Permits consults only the lease table, so a session object carrying VIP data grants
        // nothing until a reply has been accepted.
        Check("savedVipIsNotAnEntitlement", !PlaybackAccess.Permits(new UserSession("u", "n", "fixture-playback-access", "refresh", 9_999_999_999, true, 9_999_999_999, "", false, "")));
        PlaybackAccess.Accept("fixture-playback-access", 1_000, 1_002, true, 5_000);
        // Here serverTime 1000 and expiry 1002 give a 2-second lease and membership, both ending
        // at 7000, so tick 7000 is both not permitted and confirmed denied.
        Check("memberLeaseAllowed", PlaybackAccess.Permits("fixture-playback-access", 5_000)); Check("membershipExpiresExactlyAtDeadline", !PlaybackAccess.Permits("fixture-playback-access", 7_000)); Check("membershipExpiryIsConfirmed", PlaybackAccess.ConfirmedDenied("fixture-playback-access", 7_000)); Check("leaseBoundToAccessToken", !PlaybackAccess.Permits("other-token", 5_000));
        PlaybackAccess.Accept("fixture-playback-access", 1_000, 2_000, true, 5_000);
        // The 120-second cap ends the lease at 125000, while membership runs until 1005000.
        Check("leaseRequiresVerificationWithin120Seconds", PlaybackAccess.Permits("fixture-playback-access", 124_999) && !PlaybackAccess.Permits("fixture-playback-access", 125_000) && !PlaybackAccess.Permits("fixture-playback-access", 1_005_000));
        Check("verificationTimeoutIsNotMembershipLoss", !PlaybackAccess.ConfirmedDenied("fixture-playback-access", 125_000) && PlaybackAccess.ConfirmedDenied("fixture-playback-access", 1_005_000) && !PlaybackAccess.ConfirmedDenied("other-token", 1_005_000));
        Check("validVipDisplayUsesVerifiedExpiry", PlaybackAccess.VipDisplayText("fixture-playback-access", "VIP", 1_000, 5_000).Contains("VIP 尊享中"));
        Check("leaseTimeoutShowsPendingWithoutGrantingPlayback", PlaybackAccess.VipDisplayText("fixture-playback-access", "VIP", 1_120, 125_000) == "会员状态待联网核验" && !PlaybackAccess.Permits("fixture-playback-access", 125_000));
        Check("trueExpiryStillShowsOrdinary", PlaybackAccess.VipDisplayText("fixture-playback-access", "VIP", 2_000, 1_005_000) == "普通用户");
        Check("anotherAccountCannotBorrowDisplay", PlaybackAccess.VipDisplayText("other-token", "永久VIP", 1_000, 5_000) == "会员状态待联网核验");
        // This reply is non-VIP but allows media, so playback is permitted on the real clock and
        // the cached VIP text is not shown.
        using (var ordinary = JsonDocument.Parse("{\"isVip\":false,\"mediaAccessAllowed\":true,\"serverTime\":1000}"))
        {
            PlaybackAccess.Accept("fixture-playback-access", ordinary.RootElement);
            Check("ordinaryWatchReplyOverridesCachedVipText", PlaybackAccess.VipDisplayText("fixture-playback-access", "永久VIP", 1_000, null) == "普通用户" && PlaybackAccess.Permits("fixture-playback-access", Environment.TickCount64));
        }
        PlaybackAccess.Revoke("fixture-playback-access");
        Check("logoutRevokesLease", !PlaybackAccess.Permits("fixture-playback-access", 5_000));
        Check("logoutDoesNotLeaveStaleMembershipDenial", !PlaybackAccess.ConfirmedDenied("fixture-playback-access", 1_005_000));
        // A zero serverTime, an expiry before serverTime, or vip=false all give a 0 deadline, so
        // none of them yields a lease.
        PlaybackAccess.Accept("fixture-playback-access", 0, 9_999_999_999, true, 5_000);
        Check("missingServerTimeFailsClosed", !PlaybackAccess.Permits("fixture-playback-access", 5_000));
        PlaybackAccess.Accept("fixture-playback-access", 1_000, 900, true, 5_000);
        Check("expiredVipCannotGrantLease", !PlaybackAccess.Permits("fixture-playback-access", 5_000));
        PlaybackAccess.Accept("fixture-playback-access", 1_000, 2_000, false, 5_000);
        Check("nonmemberCannotGrantLease", !PlaybackAccess.Permits("fixture-playback-access", 5_000));
        using (var incomplete = JsonDocument.Parse("{\"ok\":true}"))
        {
            var acceptedAt = Environment.TickCount64;
            PlaybackAccess.Accept("fixture-playback-access", 1_000, 2_000, true, acceptedAt);
            // This JSON has no isVip, so Accept returns false and the lease recorded just before
            // keeps its original 120-second end.
            PlaybackAccess.Accept("fixture-playback-access", incomplete.RootElement);
            Check("incompleteNotificationPreservesExistingLease", PlaybackAccess.Permits("fixture-playback-access", acceptedAt + 30_000));
            Check("incompleteNotificationCannotExtendLease", PlaybackAccess.Permits("fixture-playback-access", acceptedAt + 119_999) && !PlaybackAccess.Permits("fixture-playback-access", acceptedAt + 120_000));
        }
        // TokenProvider is static, so the previous value is restored in the finally block.
        var previous = PlaybackAccess.TokenProvider;
        string authorityUrl;
        try
        {
            PlaybackAccess.TokenProvider = () => "fixture-playback-access";
            authorityUrl = "https://203.0.113.10/pririria_api/public/index.php/api/music/resolve";
            using (var valid = new HttpRequestMessage(HttpMethod.Get, authorityUrl))
            {
                PlaybackAccess.Authorize(valid);
                Check("exactAuthorityHasBearer", valid.Headers.Authorization?.Parameter == "fixture-playback-access");
                // The variants are a plain http scheme, a longer host that starts with the
                // business host, an explicit other port, an unrelated host, and the business host
                // on a non-API path. None of them may receive the bearer.
                foreach (var url in new[] { authorityUrl.Replace("https:", "http:"), authorityUrl.Replace("203.0.113.10", "203.0.113.10.evil.test"),
                    authorityUrl.Replace("203.0.113.10", "203.0.113.10:444"), "https://example.com/media.mp3", "https://203.0.113.10/media.mp3" })
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    PlaybackAccess.Authorize(request);
                    Check("noBearerOutsideAuthority", request.Headers.Authorization is null);
                }
                // Sends a real music search through the API client to check that its requests pass
                // through Authorize.
                var handler = new MusicHandler("fixture-playback-access");
                var api = new HaoZhuiApiClient(handler);
                await api.GetMusicSearchProxyTextAsync("fixture", "netease", "song", 1, 10);
                Check("musicRequestWiredToBearer", handler.Authorized);
            }
        }
        finally { PlaybackAccess.TokenProvider = previous; PlaybackAccess.Revoke("fixture-playback-access"); }

        // Uses a unique temporary directory so the session file can be written, tampered with and
        // removed without touching real data.
        var directory = Path.Combine(Path.GetTempPath(), "PririRiaAccountProtection-" + Guid.NewGuid().ToString("N"));
        var store = new LocalDataStore(directory);
        var path = Path.Combine(directory, "user_session.json");
        var session = new UserSession("fixture-user", "测试", "fixture-secret-token", "fixture-secret-refresh",
            9_999_999_999, false, 0, "", false, "");
        try
        {
            store.SaveSession(session);
            var content = File.ReadAllText(path);
            Check("accountCredentialsEncryptedOnDisk", !content.Contains(session.Token, StringComparison.Ordinal)
                && !content.Contains(session.RefreshToken, StringComparison.Ordinal) && content.Contains("protectedSession", StringComparison.Ordinal));
            Check("encryptedSessionRoundTrip", store.LoadSession() == session);
            // A protectedSession value that cannot be read must make LoadSession return null
            // rather than a session.
            File.WriteAllText(path, "{\"protectedSession\":\"invalid\"}");
            Check("tamperedSessionFailsClosed", store.LoadSession() is null);
            // Writes the session as plain web-style JSON. Loading it must return the same session
            // and leave no plaintext token in the file afterwards.
            File.WriteAllText(path, JsonSerializer.Serialize(session, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            Check("legacySessionMigration", store.LoadSession() == session && !File.ReadAllText(path).Contains(session.Token, StringComparison.Ordinal));
        }
        finally { store.ClearSession(); Directory.Delete(directory); }

        await CheckRenewalAsync(Check);
        // The other self checks run even after a failure here, and their results are combined with
        // this suite's result.
        var accountDataPassed = passed;
        var supportPassed = await CustomerSupportSelfCheck.RunAsync();
        passed = accountDataPassed && supportPassed;
        var banPassed = passed;
        var accountBanPassed = await AccountLoginBanSelfCheck.RunAsync();
        passed = banPassed && accountBanPassed;
        return passed ? 0 : 1;
    }

    private static async Task CheckRenewalAsync(Action<string, bool> check)
    {
        var session = new UserSession("fixture-renewal", "测试", "fixture-renewal-token", "fixture-refresh",
            9_999_999_999, true, 9_999_999_999, "", false, "");
        // The injected clock variable is the only time source for renewal here, and it is also
        // passed to every Accept call.
        var clock = 5_000L;
        var renewal = new PlaybackAccessRenewal(() => clock);
        var requests = 0;
        PlaybackAccess.Accept(session.Token, 1_000, 100_000, true, clock);
        // The lease is reset to 120 seconds after every 30-second step, so at most 90 seconds ever
        // pass and 60 seconds or less never remain.
        for (var i = 0; i < 12; i++)
        {
            clock += 30_000;
            await renewal.RefreshIfDueAsync(session, () =>
            {
                requests++;
                return Task.CompletedTask;
            });
            PlaybackAccess.Accept(session.Token, 1_000, 100_000, true, clock);
        }
        check("healthyWatchAvoidsExtraVerification", requests == 0);
        PlaybackAccess.Accept(session.Token, 1_000, 1_120, true, clock);
        // With the lease at clock+120000, 60001 ms remain at clock+59999, which is not due, and
        // exactly 60000 ms remain at clock+60000, which is due.
        check("independentRenewalStartsAt60SecondsRemaining", !PlaybackAccess.NeedsRenewal(session.Token, clock + 59_999)
            && PlaybackAccess.NeedsRenewal(session.Token, clock + 60_000));
        requests = 0;
        PlaybackAccess.Accept(session.Token, 1_000, 1_120, true, clock);
        var continuous = true;
        // A refresh is due every second step, when 60 seconds remain, and each refresh renews the
        // lease for 120 seconds. Twelve 30-second steps therefore make 6 requests and the lease
        // never lapses.
        for (var i = 0; i < 12; i++)
        {
            clock += 30_000;
            await renewal.RefreshIfDueAsync(session, () =>
            {
                requests++;
                PlaybackAccess.Accept(session.Token, 1_000, 1_120, true, clock);
                return Task.CompletedTask;
            });
            continuous &= PlaybackAccess.Permits(session.Token, clock);
        }
        check("stalledWatchIndependentVerificationSurvivesSixMinutes", continuous && requests == 6);
        // Expiry 1300 gives a 120-second lease but 300 seconds of membership. Every refresh below
        // throws, so the lease must end exactly at lastVerified+120000.
        PlaybackAccess.Accept(session.Token, 1_000, 1_300, true, clock);
        var lastVerified = clock;
        for (var i = 0; i < 4; i++)
        {
            clock += 30_000;
            await renewal.RefreshIfDueAsync(session, () => Task.FromException(new HttpRequestException("fixture offline")));
        }
        check("failedVerificationCannotExtendShortLease", !PlaybackAccess.Permits(session.Token, clock)
            && PlaybackAccess.Permits(session.Token, lastVerified + 119_999)
            && !PlaybackAccess.Permits(session.Token, lastVerified + 120_000));
        // A new instance starts with no backoff. The 60-second lease makes renewal due
        // immediately.
        renewal = new PlaybackAccessRenewal(() => clock);
        PlaybackAccess.Accept(session.Token, 1_000, 1_060, true, clock);
        var pending = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var concurrentRequests = 0;
        // The first refresh stays pending, so _running remains set while the second call arrives
        // and returns without running its delegate.
        var first = renewal.RefreshIfDueAsync(session, () =>
        {
            concurrentRequests++;
            return pending.Task;
        });
        await renewal.RefreshIfDueAsync(session, () =>
        {
            concurrentRequests++;
            return Task.CompletedTask;
        });
        check("independentRenewalHasSingleInFlightRequest", concurrentRequests == 1);
        pending.SetResult();
        await first;
        // Backoff starts when the first refresh finishes, so 14999 ms later nothing runs and 1 ms
        // more lets a retry through.
        clock += 14_999;
        await renewal.RefreshIfDueAsync(session, () =>
        {
            concurrentRequests++;
            return Task.CompletedTask;
        });
        check("failedOrIncompleteRenewalHasRetryBackoff", concurrentRequests == 1);
        clock += 1;
        await renewal.RefreshIfDueAsync(session, () =>
        {
            concurrentRequests++;
            return Task.CompletedTask;
        });
        check("renewalRetriesAfterBackoff", concurrentRequests == 2);
        PlaybackAccess.Revoke(session.Token);
        // From here on, the checks use the API client against a fake handler whose reply text is
        // swapped between calls.
        using var handler = new RenewalHandler();
        var api = new HaoZhuiApiClient(handler);
        var stamp = Environment.TickCount64;
        PlaybackAccess.Accept(session.Token, 1_000, 100_000, true, stamp);
        handler.Reply = "{\"ok\":true}";
        var incompleteRejected = false;
        // A reply with no user data must raise IOException while the existing lease stays valid.
        try { await api.WaitAccountRestrictionAsync(session); }
        catch (IOException) { incompleteRejected = true; }
        check("emptyWatchReplyCannotStopPlaybackOrSpin", incompleteRejected && PlaybackAccess.Permits(session));
        check("watchUsesRefreshCredentialAtMainland", handler.LastPath.EndsWith("/api/account/watch")
            && handler.LastBearer == session.RefreshToken && handler.MainlandOnly);
        handler.Reply = "{\"ok\":true,\"token\":\"fixture-rotated\",\"refreshToken\":\"fixture-rotated-refresh\"}";
        var rotated = await api.RefreshTokenAsync(session);
        // A rotated token with no user data inherits only the remaining lease, still ending at
        // stamp+120000.
        check("refreshWithoutUserPreservesOnlyRemainingLease", PlaybackAccess.Permits(rotated)
            && PlaybackAccess.Permits(rotated.Token, stamp + 119_999) && !PlaybackAccess.Permits(rotated.Token, stamp + 120_000));
        check("oldTokenValidUntilSessionPublication", PlaybackAccess.Permits(session));
        handler.Reply = "{\"ok\":true,\"token\":\"fixture-rotated-partial\",\"user\":{\"isVip\":true}}";
        var partial = await api.RefreshTokenAsync(rotated);
        check("partialRefreshUserPreservesVipAndOriginalDeadline", partial.IsVip == rotated.IsVip &&
            partial.VipExpireAt == rotated.VipExpireAt && PlaybackAccess.Permits(partial) &&
            PlaybackAccess.Permits(partial.Token, stamp + 119_999) && !PlaybackAccess.Permits(partial.Token, stamp + 120_000));
        PlaybackAccess.Revoke(partial.Token);
        handler.Reply = "{\"ok\":true,\"user\":{\"isVip\":true}}";
        var partialUser = await api.GetCurrentUserAsync(rotated);
        check("partialAccountReplyCannotWipeVipOrRenewLease", partialUser == rotated &&
            PlaybackAccess.Permits(rotated) && PlaybackAccess.Permits(rotated.Token, stamp + 119_999) && !PlaybackAccess.Permits(rotated.Token, stamp + 120_000));
        var strictRejected = false;
        try
        {
            await api.GetCurrentUserAsync(rotated, CancellationToken.None, true);
        }
        catch (HttpRequestException)
        {
            strictRejected = true;
        }
        // In strict mode, an incomplete user reply must throw even though a cached lease exists.
        check("newPlaybackRejectsIncompleteVerificationEvenWithCachedLease", strictRejected);
        handler.Reply = "{\"ok\":true,\"user\":{\"isVip\":true,\"serverTime\":1000,\"vipExpireAt\":2000}}";
        var current = await api.GetCurrentUserAsync(rotated);
        check("shortVerificationUsesCurrentTokenAtMainland", PlaybackAccess.Permits(current)
            && handler.LastPath.EndsWith("/api/me") && handler.LastBearer == rotated.Token && handler.MainlandOnly);
        // An explicit non-VIP reply ends playback for the token but keeps the same token, so the
        // user stays signed in.
        handler.Reply = "{\"ok\":true,\"user\":{\"isVip\":false}}";
        var revoked = await api.GetCurrentUserAsync(rotated);
        check("realMembershipLossStillRevokesPlaybackWithoutLogout", !PlaybackAccess.Permits(revoked)
            && revoked.Token == rotated.Token && !revoked.IsVip);
        PlaybackAccess.Revoke(session.Token);
        PlaybackAccess.Revoke(rotated.Token);
    }

    /// <summary>
    /// Fake transport for account calls. Each request overwrites LastPath and LastBearer, while
    /// MainlandOnly stays false after any request that is not HTTPS to the fixture host.
    /// </summary>
    private sealed class RenewalHandler : HttpMessageHandler
    {
        internal string Reply = "{}";
        internal string LastPath = "";
        internal string LastBearer = "";
        internal bool MainlandOnly = true;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastPath = request.RequestUri?.AbsolutePath ?? "";
            LastBearer = request.Headers.Authorization?.Parameter ?? "";
            MainlandOnly &= request.RequestUri?.Scheme == Uri.UriSchemeHttps && request.RequestUri.Host == "203.0.113.10";
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            { Content = new StringContent(Reply, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Fake transport for music calls. Authorized reflects only the latest request, which must
    /// carry the expected bearer and target the fixture host.
    /// </summary>
    private sealed class MusicHandler : HttpMessageHandler
    {
        private readonly string _token;
        internal bool Authorized;
        public MusicHandler(string token) => _token = token;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Authorized = request.Headers.Authorization?.Parameter == _token && request.RequestUri?.Host == "203.0.113.10";
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            { Content = new StringContent("{\"ok\":true,\"text\":\"fixture\"}", Encoding.UTF8, "application/json") });
        }
    }
}
