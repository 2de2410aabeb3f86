/*
 * Exercises the direct-files client and the reading-progress store against a BusinessServer. Both
 * go through CallAsync, which posts JSON to the server's api root, and through the token that
 * LoginAsync gets for a fixed test account. The upload test changes process-wide state: it points
 * RENLABEX_FILES_URL at the server for the length of the test and clears it in a finally block.
 * The progress test hands a sync body from one store to the server and the reply back to the same
 * store. It then checks that a second store with its own file picks up the saved position.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenlaBex.Tests;

// The 工具 and 我的 jobs whose own code is in the build, against the business-server stand-in.
public class ToolsTests
{
    /// <summary>
    /// Posts the body serialized as JSON to the api path under the server's origin and parses the
    /// reply as JSON, whatever the status code. A Bearer header is added only when a token is
    /// given, so the login call goes out without one.
    /// </summary>
    private static async Task<JsonElement> CallAsync(BusinessServer server, string path, object body, string token = "")
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, server.Origin + "/pririria_api/public/index.php/api/" + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        if (token.Length > 0) request.Headers.Add("Authorization", "Bearer " + token);
        using var response = await client.SendAsync(request);
        // Clone detaches the root element from its JsonDocument, so it stays readable after this
        // method returns.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    private static async Task<string> LoginAsync(BusinessServer server) =>
        (await CallAsync(server, "auth/login", new { username = "13800000001", password = "renlabex-test", deviceId = "win-test" }))
            .GetProperty("token").GetString()!;

    [Fact]
    public async Task DirectFilesUploadListAndDeleteOnTheFilesHostWithUploadForVipOnly()
    {
        using var server = new BusinessServer();
        var token = await LoginAsync(server);
        // The client asks for a fresh direct-files token for each action by posting that action
        // name with the login token. The two ignored arguments play no part here.
        var client = new DirectFilesClient(async (action, _, _) =>
            (await CallAsync(server, "direct-files/token", new { action }, token)).GetProperty("token").GetString()!);
        // The files host comes from this environment variable, so it is set before the first
        // request and reset to null in finally, even when an assert fails.
        Environment.SetEnvironmentVariable("RENLABEX_FILES_URL", server.Origin);
        try
        {
            // The account has no VIP yet, so the upload must fail with an IOException that carries
            // the server's message, before the admin call grants VIP.
            using (var unpaid = new MemoryStream([1, 2, 3]))
                Assert.Equal("上传需要有效VIP。", (await Assert.ThrowsAsync<IOException>(() =>
                    client.RequestAsync("upload", "", default, unpaid, "a.bin"))).Message);
            await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = 4102444800L });
            using var file = new MemoryStream(Encoding.UTF8.GetBytes("直链"));
            long sent = 0;
            var listed = await client.RequestAsync("upload", "", default, file, "笔记.txt", n => sent = n);
            var item = listed.GetProperty("items")[0];
            // The body "直链" is two characters of three UTF-8 bytes each, so both the listed size
            // and the last progress value must be 6.
            Assert.Equal(("笔记.txt", 6L, 6L), (item.GetProperty("name").GetString(), item.GetProperty("size").GetInt64(), sent));
            Assert.True(DirectFilesClient.ValidLink(item.GetProperty("url").GetString()));
            var after = await client.RequestAsync("delete", item.GetProperty("id").GetString()!, default);
            // Deleting by the listed id leaves an empty list, which shows the reply to delete is
            // the refreshed listing.
            Assert.Equal(0, after.GetProperty("items").GetArrayLength());
        }
        finally { Environment.SetEnvironmentVariable("RENLABEX_FILES_URL", null); }
    }

    // 阅读's progress sync: a position saved on one device reaches another through the account.
    [Fact]
    public async Task ReadingProgressReachesAnotherDeviceThroughTheSync()
    {
        using var server = new BusinessServer();
        var token = await LoginAsync(server);
        var first = new ReadProgressStore(Path.Combine(Run.TempDir(), "first.json"));
        var second = new ReadProgressStore(Path.Combine(Run.TempDir(), "second.json"));
        first.Put(new JsonObject
        {
            ["source"] = "fanqie", ["book"] = "n-shanju", ["title"] = "山居笔记", ["author"] = "青石", ["chapter"] = "2",
            ["chapterTitle"] = "第二章 夜雨", ["offset"] = 12, ["updatedAt"] = 1767225600000L, ["completed"] = false
        });
        async Task Sync(ReadProgressStore store)
        {
            var body = store.Request();
            var reply = JsonNode.Parse((await CallAsync(server, "read-progress/sync", body, token)).GetRawText())!.AsObject();
            // Accept takes the body that was sent together with the reply, so the store can match
            // the server's answer to the operations it sent.
            store.Accept(body, reply);
        }
        await Sync(first);
        // Once the sync has been accepted, the first store has no pending operations left to send.
        Assert.Empty(first.Request()["operations"]!.AsArray());
        await Sync(second);
        var found = second.Find("fanqie", "n-shanju")!;
        Assert.Equal(("2", 12L), (found["chapter"]!.GetValue<string>(), found["offset"]!.GetValue<long>()));
    }
}
