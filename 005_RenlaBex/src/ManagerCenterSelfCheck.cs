/*
 * Runs an offline contract check of the manager-center API client. A stub HTTP handler stands in
 * for the network, records the latest request and answers every call with one fixed JSON reply.
 * Run drives the client through lookup, VIP changes, password reset, delete, create and history
 * calls, and asserts on the recorded request after each one. The first failed Check throws, so the
 * run prints a False line with the root message and returns false; otherwise it prints a True
 * line. Because the handler keeps only the latest request, each assertion must follow its own
 * call.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

internal static class ManagerCenterSelfCheck
{
    public static async Task<bool> Run()
    {
        try
        {
            // Pins the boundary of the permanent-membership text: 4102444800 and 4102444801 must
            // show it, 4102444799 must not, and 0 must show the no-membership text.
            Check(WinFormsMainForm.ManagerVipExpiryText(4102444800) == "永久" && WinFormsMainForm.ManagerVipExpiryText(4102444801) == "永久" && WinFormsMainForm.ManagerVipExpiryText(4102444799) != "永久" && WinFormsMainForm.ManagerVipExpiryText(0) == "无", "永久会员到期显示永久");
            var handler = new Handler();
            // The client is built on the stub handler, so no request leaves the process.
            var client = new HaoZhuiApiClient(handler, null);
            var session = new UserSession("manager", "管理号", "test-token", "", 0, false, 0, "", true, "");
            var user = await client.ManagerLookupUserAsync(session, "13800000000", 41);
            Check(user.Id == 41 && !user.IsManager && user.CreatedAt == 1799000000, "用户权限及注册时间解析");
            Check(user.VipRemainingText == "2天3小时4分钟", "剩余时长采用服务端结果");
            // Lookup must post to the lookup endpoint with userId 41 in the JSON body.
            Check(handler.Path == "/api/manager/users/lookup" && handler.Body.GetProperty("userId").GetInt32() == 41, "历史查询携带稳定身份");
            await client.ManagerOpenVipAsync(session, user, "extend", 30);
            Check(handler.Path == "/api/manager/users/vip" && handler.Body.GetProperty("userId").GetInt32() == 41 && handler.Body.GetProperty("days").GetInt32() == 30, "开通携带稳定身份");
            await client.ManagerOpenVipAsync(session, user, "cancel");
            Check(handler.Body.GetProperty("action").GetString() == "cancel" && handler.Body.GetProperty("userId").GetInt32() == 41, "取消携带稳定身份");
            await client.ManagerResetPasswordAsync(session, user, "local-test-password");
            Check(handler.Path == "/api/manager/users/reset-password" && handler.Body.GetProperty("userId").GetInt32() == 41, "重置携带稳定身份");
            await client.ManagerDeleteUserAsync(session, user);
            // Delete is checked on the phone field instead of userId, and it must equal the phone
            // parsed from the lookup reply.
            Check(handler.Path == "/api/manager/users/delete" && handler.Body.GetProperty("phone").GetString() == user.Phone, "删除校验手机号");
            Check(await client.ManagerCreateUserAsync(session, user.Phone, "本地测试", "local-test-password", "secret") == "账号注册成功，5天会员已到账。", "注册显示服务端提示");
            var page = await client.ManagerVipHistoryAsync(session, 50);
            // Passing offset 50 must reach the query string, and nextOffset -1 from the reply
            // marks the last page.
            Check(handler.Query == "?offset=50" && page.NextOffset == -1, "历史分页结束");
            // The stub history item has userExists false, so the parsed item must still keep the
            // recorded userId 41.
            Check(page.Items.Count == 1 && page.Items[0].UserId == 41 && !page.Items[0].UserExists, "删除后历史保留原身份");
            // This runs after all the calls above, so it only proves that the last request carried
            // the session token as a Bearer header.
            Check(handler.Authorization == "Bearer test-token", "管理请求需要当前会话");
            // Set last: from here on, every stub reply is a 409 Conflict, which would fail any
            // later call.
            handler.IdentityChanged = true;
            var rejected = false;
            // Only an ApiException with code 409 counts. Any other exception escapes to the outer
            // catch and fails the run, and a normal return leaves rejected false.
            try { await client.ManagerLookupUserAsync(session, user.Phone, user.Id); }
            catch (HaoZhuiApiClient.ApiException error) { rejected = error.Code == 409; }
            Check(rejected, "身份变化不能当查询成功");
            Console.WriteLine("managerCenterApiContract=True");
            return true;
        }
        catch (Exception error) { Console.WriteLine("managerCenterApiContract=False: " + (error.GetBaseException().Message)); return false; }
    }

    /// <summary>
    /// Turns a false assertion into an exception whose message is the description, which the catch
    /// in Run prints.
    /// </summary>
    private static void Check(bool result, string description)
    {
        if (!result) throw new InvalidOperationException(description);
    }

    /// <summary>
    /// Fake transport whose public fields describe the latest request and are overwritten on every
    /// send.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        public string Path = "";
        public string Query = "";
        public string Authorization = "";
        public JsonElement Body;
        public bool IdentityChanged;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Strips the base URL's path prefix, so Path holds only the endpoint part, such as
            // /api/manager/users/vip.
            Path = request.RequestUri!.AbsolutePath[new Uri(HaoZhuiApiClient.BaseUrl).AbsolutePath.Length..];
            Query = request.RequestUri.Query;
            Authorization = request.Headers.Authorization?.ToString() ?? "";
            // A request without a body, such as the history query, is treated as an empty JSON
            // object so that parsing still succeeds.
            var content = request.Content is null ? "{}" : await request.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(content);
            // Clone keeps the element usable after the using statement disposes the document.
            Body = document.RootElement.Clone();
            if (IdentityChanged)
                return new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{\"ok\":false,\"error\":\"user_changed\",\"message\":\"用户身份已变化\"}", Encoding.UTF8, "application/json") };
            // A single body holds message, user, items and nextOffset together, so the same reply
            // can answer every endpoint.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"ok\":true,\"message\":\"账号注册成功，5天会员已到账。\",\"serverTime\":1800000000,\"user\":{\"id\":41,\"username\":\"13800000000\",\"phone\":\"13800000000\",\"nickname\":\"本地测试\",\"isVip\":true,\"vipExpireAt\":1800183840,\"vipText\":\"正式VIP\",\"createdAt\":1799000000,\"isManager\":false,\"vipRemainingText\":\"2天3小时4分钟\"},\"items\":[{\"id\":\"h1\",\"userId\":41,\"phone\":\"13800000000\",\"nickname\":\"本地测试\",\"time\":1800000000,\"action\":\"extend\",\"days\":30,\"oldVipExpireAt\":0,\"newVipExpireAt\":1800183840,\"userExists\":false}],\"nextOffset\":-1}", Encoding.UTF8, "application/json") };
        }
    }
}
