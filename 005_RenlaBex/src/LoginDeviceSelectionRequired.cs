/*
 * Turns a server reply that asks the user to pick a login device into an exception that carries an
 * account display string and a validated list of device choices. The constructor rejects the whole
 * reply if any id is neither "main" nor a well-formed "secondary:" id, if there are not 1 to 6
 * choices, if ids repeat, or if "main" is absent. The self-check parses a sample reply and
 * confirms that malformed variants are rejected. It then drives the API client through a fake
 * message handler that counts preview and commit requests, to check that previews never finish a
 * login and that an explicit device choice is forwarded.
 */
using System.Text.Json;
using System.IO;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal sealed class LoginDeviceSelectionRequired : Exception
{
    internal LoginDeviceSelectionRequired(JsonElement response) : base("请选择登录设备。")
    {
        var account = response.GetProperty("account");
        // The account shows the nickname followed by the phone in full-width brackets, or the
        // username when the phone is missing or empty.
        Account = Text(account, "nickname") + "（" + (Text(account, "phone") is { Length: > 0 } phone ? phone : Text(account, "username")) + "）";
        var devices = response.GetProperty("devices");
        Choices = devices.EnumerateArray().Select(row =>
        {
            string id = Text(row, "id"), label = Text(row, "label");
            // A secondary id needs 1 to 128 letters, digits, underscores or hyphens after the
            // colon.
            if (id is not "main" && !Regex.IsMatch(id, "^secondary:[A-Za-z0-9_-]{1,128}$"))
                throw new IOException("登录设备列表无效，请重新登录。");
            bool current = row.TryGetProperty("current", out var c) && c.ValueKind == JsonValueKind.True;
            bool occupied = row.TryGetProperty("occupied", out var o) && o.ValueKind == JsonValueKind.True;
            // The label gets exactly one status, and "current" wins over "occupied". A flag counts
            // only when it is JSON true.
            return new Choice(id, label + "，" + (current ? "当前设备" : occupied ? "已占用，登录会替换原设备" : "未占用"));
        }).ToArray();
        // Count, uniqueness and the presence of "main" can only be judged after the whole array
        // has been mapped.
        if (Choices.Count is < 1 or > 6 || Choices.Select(c => c.Id).Distinct().Count() != Choices.Count || !Choices.Any(c => c.Id == "main"))
            throw new IOException("登录设备列表无效，请重新登录。");
    }
    internal string Account { get; }
    internal IReadOnlyList<Choice> Choices { get; }
    internal static string Text(JsonElement obj, string key)
    {
        // A missing key and a JSON null both become the empty string.
        return obj.TryGetProperty(key, out var value) ? value.GetString() ?? "" : "";
    }
    internal sealed record Choice(string Id, string Label);
}

internal static class LoginDeviceSelectionSelfCheck
{
    /// <summary>
    /// The sample lists an occupied main device and a secondary device marked as current.
    /// </summary>
    private const string Preview = "{\"ok\":true,\"requiresDeviceSelection\":true,\"account\":{\"nickname\":\"测试账号\",\"phone\":\"13800000001\"},\"devices\":[{\"id\":\"main\",\"label\":\"主设备（电脑版）\",\"occupied\":true},{\"id\":\"secondary:d1\",\"label\":\"附属设备1（电脑版）\",\"current\":true}]}";

    internal static async Task<int> RunAsync()
    {
        int count = 0;
        using var json = JsonDocument.Parse(Preview);
        var parsed = new LoginDeviceSelectionRequired(json.RootElement);
        Check(parsed.Account.Contains("13800000001") && parsed.Choices.Count == 2, "verified account and both device choices");
        Check(parsed.Choices[0].Id == "main" && parsed.Choices[0].Label.Contains("替换原设备"), "main remains explicit even occupied");
        Check(parsed.Choices[1].Label.Contains("当前设备"), "same installation displayed");
        // Each substitution breaks the sample. "main" duplicates the main id, "foreign:1" has the
        // wrong prefix, "secondary:" has nothing after the colon, and the empty string matches
        // neither form.
        foreach (var original in new[] { "main", "foreign:1", "secondary:", "" })
        {
            using var changed = JsonDocument.Parse(Preview.Replace("secondary:d1", original));
            bool rejected = false; try { _ = new LoginDeviceSelectionRequired(changed.RootElement); } catch (IOException) { rejected = true; }
            Check(rejected, "malformed or duplicate choice rejected");
        }

        var handler = new Handler();
        var api = new HaoZhuiApiClient(handler, null);
        // Thirty preview attempts without a device must each surface as the selection exception
        // with both choices.
        for (int i = 0; i < 30; i++)
        {
            bool asked = false;
            try { await api.LoginAsync("test-account", "synthetic-password", true, default); }
            catch (LoginDeviceSelectionRequired login) { asked = login.Choices.Count == 2; }
            Check(asked, "preview cannot be parsed as an authenticated session");
        }
        Check(handler.PreviewCount == 30 && handler.CommitCount == 0, "repeated preview/cancel never commits login");
        // The handler refuses the committed request with 401, so the check expects an ApiException
        // with that error code, showing that the handler accepted the request as a password login.
        try { await api.LoginAsync("test-account", "synthetic-password", true, default, "main"); }
        catch (HaoZhuiApiClient.ApiException denied) { Check(denied.Error == "bad_credentials", "final request still uses password authentication"); }
        Check(handler.CommitCount == 1 && handler.Selected == "main", "explicit main reaches server unchanged");
        // An already-cancelled token must make the final login throw OperationCanceledException.
        using var cancelled = new CancellationTokenSource(); cancelled.Cancel();
        bool stopped = false; try { await api.LoginAsync("test-account", "synthetic-password", true, cancelled.Token, "secondary:d1"); }
        catch (OperationCanceledException) { stopped = true; }
        Check(stopped, "cancelled final login is not applied locally");
        Console.WriteLine($"Login device selection: {count} checks passed; no client window or production account.");
        return 0;
        void Check(bool ok, string message) { if (!ok) throw new Exception(message); count++; }
    }

    /// <summary>
    /// Every request must ask for device selection and carry the test password, or the handler
    /// throws. A request without loginDevice is a preview and gets the sample back; one with it is
    /// a commit that records the chosen id and is refused with 401.
    /// </summary>
    private sealed class Handler : System.Net.Http.HttpMessageHandler
    {
        internal int PreviewCount, CommitCount; internal string Selected = "";
        protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
            var root = body.RootElement;
            if (!root.GetProperty("selectDevice").GetBoolean() || root.GetProperty("password").GetString() != "synthetic-password") throw new Exception("invalid login request");
            if (!root.TryGetProperty("loginDevice", out var selected)) { PreviewCount++; return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.StringContent(Preview, System.Text.Encoding.UTF8, "application/json") }; }
            CommitCount++; Selected = selected.GetString()!;
            return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized) { Content = new System.Net.Http.StringContent("{\"ok\":false,\"error\":\"bad_credentials\",\"message\":\"账号或密码不正确\"}", System.Text.Encoding.UTF8, "application/json") };
        }
    }
}
