/*
 * Runs self-checks in a throwaway temp folder and returns whether all of them passed. The first
 * part drives LocalDataStore's remembered-login storage through save, reload, logout, replace,
 * clear, corruption and empty-input cases. The second part points HaoZhuiApiClient at a fake
 * handler that answers every request with a 401 session-replaced error. It checks that each call
 * fails after a single request, which replaceDevice flag login and refresh send, and how often
 * AccountBanned fires.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

internal static class RememberedLoginSelfCheck
{
    internal static async Task<bool> RunAsync()
    {
        var passed = true;
        // Prints every result and keeps going; a single false makes the final result false.
        void Check(string name, bool ok) { Console.WriteLine(name + "=" + ok); passed &= ok; }
        // A unique folder name per run keeps runs from sharing files; the finally block deletes
        // it.
        var directory = Path.Combine(Path.GetTempPath(), "pririria-remember-test-" + Guid.NewGuid().ToString("N"));
        var store = new LocalDataStore(directory);
        var file = Path.Combine(directory, "remembered_login.dat");
        var session = new UserSession("synthetic-user", "测试", "synthetic-access", "synthetic-refresh",
            1800000000, false, 0, "", false, "");
        try
        {
            Check("rememberInitiallyEmpty", store.LoadRememberedLogin() is null);
            Check("rememberEncryptedSave", store.SaveRememberedLogin("synthetic-user", "synthetic-password"));
            var raw = File.ReadAllBytes(file);
            var text = Encoding.UTF8.GetString(raw);
            // Decodes the saved bytes as UTF-8 and looks for the plain username and password in
            // them.
            Check("rememberNoPlaintext", !text.Contains("synthetic-user") && !text.Contains("synthetic-password"));
            // A fresh store instance shows the login was read back from the file, not held in
            // memory.
            Check("rememberRoundTrip",
                new LocalDataStore(directory).LoadRememberedLogin() is { Username: "synthetic-user", Password: "synthetic-password" });
            store.SaveSession(session);
            store.ClearSession();
            // Clearing the session must leave the remembered login in place.
            Check("rememberSurvivesLogout", store.LoadSession() is null && store.LoadRememberedLogin()?.Password == "synthetic-password");
            Check("rememberReplace", store.SaveRememberedLogin("another-user", "another-password") &&
                store.LoadRememberedLogin()?.Username == "another-user");
            Check("rememberAtomicNoTemp", !File.Exists(file + ".tmp"));
            Check("rememberExplicitClear", store.ClearRememberedLogin() && !File.Exists(file) &&
                store.LoadRememberedLogin() is null);
            // Truncates the first saved bytes to half to simulate a damaged file; loading must
            // then return null and delete it.
            File.WriteAllBytes(file, raw.Take(raw.Length / 2).ToArray());
            Check("rememberCorruptionClears", store.LoadRememberedLogin() is null && !File.Exists(file));
            store.SaveRememberedLogin("synthetic-user", "synthetic-password");
            // Saving empty strings must report success yet leave nothing to load.
            Check("rememberEmptyClears", store.SaveRememberedLogin("", "") && store.LoadRememberedLogin() is null);
            Check("rememberDescriptionRedacted", !new RememberedLogin("synthetic-user", "synthetic-password")
                .ToString().Contains("synthetic-password"));

            var handler = new Handler();
            var api = new HaoZhuiApiClient(handler, null);
            var notices = 0;
            // Counts only notices that carry this session's token and the session-replaced
            // message.
            api.AccountBanned += (token, error) =>
            {
                if (token == session.Token && error.IsSessionReplaced && error.Message == "已有另一个设备登录") notices++;
            };
            // True only if the call throws a session-replaced restriction that is not a ban and
            // exactly one HTTP request went out, so any retry fails the check.
            async Task<bool> Takeover(Func<Task> request)
            {
                var before = handler.Calls;
                try { await request(); return false; }
                catch (HaoZhuiApiClient.ApiException error)
                {
                    return error.IsSessionReplaced && error.IsAccountRestriction && error.IsAccountBanned == false &&
                        error.Message == "已有另一个设备登录" && handler.Calls == before + 1;
                }
            }
            Check("takeoverPasswordLogin", await Takeover(() => api.LoginAsync(
                "synthetic-user", "synthetic-password", replaceDevice: true)) && handler.LoginReplaces);
            Check("takeoverRefreshNeverReplaces", await Takeover(() => api.RefreshTokenAsync(session)) &&
                !handler.RefreshReplaces);
            // notices is a running total, so it must be 1 after the first three calls and 2 after
            // the fourth.
            Check("takeoverApiNotifies", await Takeover(() => api.GetCurrentUserAsync(session)) && notices == 1);
            Check("takeoverWatchMapsRefreshToAccess", await Takeover(() => api.WaitAccountRestrictionAsync(session)) && notices == 2);
        }
        catch (Exception error) { Console.WriteLine("rememberSelfCheckFailure=" + error.GetType().Name); passed = false; }
        finally
        {
            // Deletes only a folder that sits inside the temp path and carries this test's prefix.
            if (Path.GetFullPath(directory).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) &&
                Path.GetFileName(directory).StartsWith("pririria-remember-test-", StringComparison.Ordinal)) Directory.Delete(directory, true);
        }
        return passed;
    }

    /// <summary>
    /// Stands in for the network: it counts calls, records the replaceDevice flag sent with
    /// password or refresh-token bodies, and answers every request with the same 401 error.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        internal int Calls;
        internal bool LoginReplaces;
        internal bool RefreshReplaces;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            if (request.Content is not null)
            {
                using var body = JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
                // A missing replaceDevice counts as false; GetBoolean throws if it is present but
                // not a boolean.
                var replaceDevice = body.RootElement.TryGetProperty("replaceDevice", out var value) && value.GetBoolean();
                // Bodies are told apart by field: password marks a login, refreshToken a refresh.
                if (body.RootElement.TryGetProperty("password", out _)) LoginReplaces = replaceDevice;
                if (body.RootElement.TryGetProperty("refreshToken", out _)) RefreshReplaces = replaceDevice;
            }
            return new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                Content = new StringContent(JsonSerializer.Serialize(
                        new { success = false, code = "session_replaced", error = "已有另一个设备登录" }),
                    Encoding.UTF8, "application/json")
            };
        }
    }
}
