/*
 * Runs a self-check of the chat session and its API client, printing "name=True/False" for each
 * check and returning exit code 0 only when every check passed. It first drives an AiChatSession
 * in memory: model list, input and image validation, history, context clipping and budgets. It
 * then sends requests through a fake handler that records the last request and returns a
 * configurable body, status or stall, to check the wire format, error mapping, size limits, reply
 * validation, validation before any HTTP call, and cancellation. The handler's fields persist
 * between checks, so each block resets what it changed before later blocks rely on the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

internal static class AiChatSelfCheck
{
    /// <summary>
    /// Fake transport that records only the most recent request in its fields and answers with
    /// whatever Reply and Status are set to at that moment.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request that reaches the transport; checks compare it before and after a
        /// call to prove a request was sent exactly once, or not at all.
        /// </summary>
        internal int Calls;
        internal bool Wait;
        internal bool OmitContentLength;
        internal string Reply = "{\"ok\":true,\"model\":\"glm-4-flash\",\"content\":\"回复\"}";
        internal HttpStatusCode Status = HttpStatusCode.OK;
        internal string Body = "";
        internal string Address = "";
        internal string Authorization = "";
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            Address = request.Method + " " + request.RequestUri!.AbsoluteUri;
            Authorization = request.Headers.Authorization?.ToString() ?? "";
            // The body is read before the optional stall, so it is captured even for a request
            // that is later cancelled.
            Body = await request.Content!.ReadAsStringAsync(token);
            // With Wait set, the call blocks until the token is cancelled, and Task.Delay then
            // throws a TaskCanceledException, which is an OperationCanceledException.
            if (Wait) await Task.Delay(Timeout.Infinite, token);
            HttpResponseMessage response = new(Status) { Content = OmitContentLength ? new UnknownLengthContent(Reply) : new StringContent(Reply, Encoding.UTF8, "application/json") };
            // Redirect statuses get a Location header, so the 307 and 308 cases look like real
            // redirects that the client must refuse rather than follow.
            if ((int)Status is >= 300 and < 400) response.Headers.Location = new("https://outside.example.test/receive");
            return response;
        }
    }

    /// <summary>
    /// Content whose length cannot be computed, so the response carries no Content-Length header
    /// and any size limit has to be enforced while the body streams.
    /// </summary>
    private sealed class UnknownLengthContent : HttpContent
    {
        private readonly string text;
        public UnknownLengthContent(string text) => this.text = text;
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();
        protected override Task<Stream> CreateContentReadStreamAsync() => Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(text), false));
    }

    internal static async Task<int> RunAsync()
    {
        bool passed = true;
        // Failures are accumulated instead of thrown, so every check still runs and prints even
        // after one fails.
        void Check(string name, bool ok)
        {
            Console.WriteLine(name + "=" + ok);
            passed &= ok;
        }
        AiChatSession chat = new();
        string model = AiChatSession.Models[0];
        Check("aiModelsInConfirmedOrder", AiChatSession.Models.SequenceEqual(new[] { "glm-4-flash", "glm-4.6v-flash", "glm-4v-flash" }));
        // Model names outside the current list are expected to be rejected when a request is
        // built.
        Check("aiRemovedModelsCannotStartNewRequests", new[] { "glm-4.7-flash", "glm-4-flash-250414" }.All(removed => Failed(() => chat.BuildRequest(removed, "问", null, false))));
        AiChatRequest first = chat.BuildRequest(model, "第一问", null, false);
        // BuildRequest must leave Rows untouched; only AddExchange appends to the history.
        Check("aiBuildDoesNotMutateHistory", chat.Rows.Count == 0 && first.Messages.Count == 1);
        List<AiChatMessage> callerMessages = new() { new AiChatMessage("user", "原始问题") };
        // The request constructor copies the list, so replacing an element in the caller's list
        // afterwards must not show up in the request.
        AiChatRequest frozen = new(model, callerMessages);
        callerMessages[0] = new AiChatMessage("user", "被修改的问题");
        Check("aiRequestFreezesCallerMessages", frozen.Messages[0].Text == "原始问题");
        // A whitespace-only reply must throw and leave the history empty.
        Check("aiEmptyReplyCannotMutateHistory", Failed(() => chat.AddExchange(first, " ")) && chat.Rows.Count == 0);
        chat.AddExchange(first, "第一答");
        AiChatRequest second = chat.BuildRequest(model, "第二问", null, false);
        Check("aiMultiTurnRoles", second.Messages.Select(m => m.Role).SequenceEqual(new[] { "user", "assistant", "user" }) && second.Messages[1].Text == "第一答");
        Check("aiInvalidInputRejected", Failed(() => chat.BuildRequest("other", "问", null, false)) && Failed(() => chat.BuildRequest(model, " ", null, false)) && Failed(() => chat.BuildRequest(model, new('字', 4001), null, false)));
        string emoji = string.Concat(Enumerable.Repeat("😀", 4000));
        // 4000 emoji are 8000 UTF-16 units but only 4000 scalars, so they are accepted; one more
        // character makes 4001 scalars and is rejected.
        Check("aiInput4000UnicodeScalars", chat.BuildRequest(model, emoji, null, false).Messages[^1].Text == emoji && Failed(() => chat.BuildRequest(model, emoji + "a", null, false)));
        Check("aiRejectsUnpairedSurrogate", Failed(() => chat.BuildRequest(model, "\uD800", null, false)));
        Check("aiTextModelRejectsNewImage", Failed(() => chat.BuildRequest(model, "问", "data:image/jpeg;base64,/9j/2Q==", false)));
        Check("ai4vNeedsImage", Failed(() => chat.BuildRequest("glm-4v-flash", "问", null, false)));
        Check("aiInvalidImageRejected", Failed(() => chat.BuildRequest("glm-4.6v-flash", "问", "https://private.example/image", false)) && Failed(() => chat.BuildRequest("glm-4.6v-flash", "问", "data:image/jpeg;base64,???", false)));
        chat.Clear();
        chat.AddExchange(chat.BuildRequest("glm-4.6v-flash", "图一", "data:image/jpeg;base64,/9j/2Q==", false), "第一图");
        // After an image exchange on glm-4.6v-flash, a glm-4v-flash request with no new image is
        // expected to carry exactly one image taken from history.
        Check("ai4vReusesRecentImage", chat.BuildRequest("glm-4v-flash", "继续", null, false).Messages.Count(m => m.ImageDataUrl != null) == 1);
        Check("aiTextModelStripsHistoryImages", chat.BuildRequest(model, "继续", null, false).Messages.All(m => m.ImageDataUrl == null));
        AiChatRequest secondImage = chat.BuildRequest("glm-4.6v-flash", "图二", "data:image/jpeg;base64,/9j/2Q==", false);
        Check("aiRequestOnlyLatestImage", secondImage.Messages.Count(m => m.ImageDataUrl != null) == 1 && secondImage.Messages[^1].ImageDataUrl == "data:image/jpeg;base64,/9j/2Q==");
        chat.AddExchange(secondImage, "第二图");
        // Storing a second image exchange must leave only one image in the whole history.
        Check("aiMemoryOnlyLatestImage", chat.Rows.Count(m => m.ImageDataUrl != null) == 1);
        chat.Clear();
        // 3999 'a' plus one emoji is exactly 4000 scalars, so a clip at 4000 lands just after the
        // surrogate pair instead of splitting it.
        string longReply = new string('a', 3999) + "😀" + new string('b', 5000);
        chat.AddExchange(chat.BuildRequest(model, "问", null, false), longReply);
        AiChatRequest nextAfterLong = chat.BuildRequest(model, "继续", null, false);
        Check("aiLongAnswerDisplayedInFull", chat.Rows[1].Text == longReply);
        Check("aiContextClippedWithoutBrokenSurrogate", nextAfterLong.Messages[1].Text == new string('a', 3999) + "😀");
        // The history already holds 2 rows from the long exchange; 25 more exchanges add 50, and
        // the check expects the history to be capped at 40 rows.
        for (int i = 0; i < 25; i++) chat.AddExchange(chat.BuildRequest(model, "问" + i, null, false), "答" + i);
        AiChatRequest bounded = chat.BuildRequest(model, "下一问", null, false);
        // 19 messages are 9 complete user/assistant turns plus the new question, so the request
        // both starts and ends with a user message.
        Check("aiHistory40Request19CompleteTurns", chat.Rows.Count == 40 && bounded.Messages.Count == 19 && bounded.Messages[0].Role == "user" && bounded.Messages[^1].Role == "user");
        for (int i = 0; i < 10; i++) chat.AddExchange(chat.BuildRequest(model, new('问', 4000), null, false), new('答', 4000));
        bounded = chat.BuildRequest(model, new('新', 4000), null, false);
        // The new question is 4000 scalars and each stored turn is 8000; two turns bring the total
        // to 20000, while a third would reach 28000, over 24000. That gives 5 messages. Counting
        // chars that are not low surrogates counts scalars.
        Check("aiContextBudgetDropsCompleteTurns", bounded.Messages.Count == 5 && bounded.Messages.Sum(m => m.Text.Count(c => !char.IsLowSurrogate(c))) <= 24000);
        chat.Clear();
        Check("aiClearRemovesAllHistory", chat.Rows.Count == 0);
        chat.AddExchange(chat.BuildRequest("glm-4v-flash", "图", "data:image/jpeg;base64,/9j/2Q==", false), "答");
        for (int i = 0; i < 10; i++) chat.AddExchange(chat.BuildRequest(model, "问", null, false), "答");
        // Only 22 rows exist here, so the history cap doesn't apply; the check expects an image
        // from eleven exchanges back to no longer be reused, forcing glm-4v-flash to get a new
        // one.
        Check("aiExpired4vImageRequiresReselection", Failed(() => chat.BuildRequest("glm-4v-flash", "问", null, false)));
        using (HttpClientHandler transport = HaoZhuiApiClient.CreateMusicRecognitionHandler())
            Check("aiTransportRejectsRedirects", !transport.AllowAutoRedirect && transport.ServerCertificateCustomValidationCallback is { });
        // Only the second handler is expected to receive chat traffic; the first must record zero
        // calls.
        Handler handler = new(), unused = new();
        HaoZhuiApiClient api = new(unused, handler);
        // The fields marked "private-" let the body check confirm that no user details other than
        // the bearer token leave the client.
        UserSession user = new("private-user", "private-nickname", "test-token", "private-refresh", 0, false, 0, "", false, "");
        chat.Clear();
        first = chat.BuildRequest(model, "你好", null, false);
        string reply = await api.SendAiChatAsync(user, first, CancellationToken.None);
        Check("aiReplyParsed", reply == "回复");
        using (JsonDocument document = JsonDocument.Parse(handler.Body))
            Check("aiOnlyAuthorizedFixedRouteAndChatFields",
                handler.Address == "POST https://203.0.113.10/pririria_api/public/index.php/api/ai/chat" &&
                handler.Authorization == "Bearer test-token" &&
                document.RootElement.EnumerateObject().Count() == 2 &&
                document.RootElement.GetProperty("model").GetString() == model &&
                document.RootElement.GetProperty("messages")[0].GetProperty("content").GetString() == "你好" &&
                !handler.Body.Contains("private-") &&
                unused.Calls == 0);
        foreach (string vision in AiChatSession.Models.Where(AiChatSession.SupportsImages))
        {
            // The reply's model has to match the requested vision model, or the client would
            // reject it as malformed.
            handler.Reply = JsonSerializer.Serialize(new { ok = true, model = vision, content = "图片回复" });
            await api.SendAiChatAsync(user, chat.BuildRequest(vision, "描述图片", "data:image/jpeg;base64,/9j/2Q==", false), CancellationToken.None);
            using JsonDocument imageDocument = JsonDocument.Parse(handler.Body);
            JsonElement content = imageDocument.RootElement.GetProperty("messages")[0].GetProperty("content");
            // For vision models, a user message with an image is expected to be sent as a content
            // array: a text part followed by an image_url part.
            Check("aiVisionWire_" + vision, content.GetArrayLength() == 2 &&
                content[0].GetProperty("text").GetString() == "描述图片" &&
                content[1].GetProperty("image_url").GetProperty("url").GetString() == "data:image/jpeg;base64,/9j/2Q==");
        }
        // Each error status, including the redirects, must become an ApiException carrying that
        // code without upstream message or error text, after exactly one call, with no retry and
        // no redirect followed.
        foreach (int status in new[] { 401, 429, 307, 308, 500 })
        {
            handler.Status = (HttpStatusCode)status;
            handler.Reply = "{\"ok\":false,\"message\":\"secret upstream details\",\"error\":\"private-error\"}";
            int calls = handler.Calls;
            bool rejected = false;
            try { await api.SendAiChatAsync(user, first, CancellationToken.None); }
            catch (HaoZhuiApiClient.ApiException e) { rejected = e.Code == status && !e.Message.Contains("secret") && !e.Error.Contains("private"); }
            Check("aiSafeErrorNoRetry_" + status, rejected && handler.Calls == calls + 1);
        }
        handler.Status = HttpStatusCode.OK;
        foreach (bool unknownLength in new[] { false, true })
        {
            handler.OmitContentLength = unknownLength;
            // The padding is 262144 characters, so the response is at least that many bytes; it
            // must be rejected both when the length is declared and when it is known only from
            // streaming.
            handler.Reply = JsonSerializer.Serialize(new { ok = true, model, content = "答", pad = new string('x', 262144) });
            int calls = handler.Calls;
            bool rejected = false;
            try { await api.SendAiChatAsync(user, first, CancellationToken.None); }
            catch (InvalidOperationException) { rejected = true; }
            Check("aiResponseByteLimit_" + (unknownLength ? "stream" : "header"), rejected && handler.Calls == calls + 1);
        }
        handler.OmitContentLength = false;
        // 65537 ASCII characters are 65537 UTF-8 bytes, one over the 65536-byte answer limit that
        // the check at 165 accepts.
        handler.Reply = JsonSerializer.Serialize(new { ok = true, model, content = new string('x', 65537) });
        bool answerRejected = false;
        try { await api.SendAiChatAsync(user, first, CancellationToken.None); }
        catch (InvalidOperationException) { answerRejected = true; }
        Check("aiAnswerByteLimit", answerRejected);
        // 21846 three-byte characters make 65538 UTF-8 bytes, over the limit, even though the
        // string is only 21846 UTF-16 units long.
        handler.Reply = JsonSerializer.Serialize(new { ok = true, model, content = new string('字', 21846) });
        answerRejected = false;
        try { await api.SendAiChatAsync(user, first, CancellationToken.None); }
        catch (InvalidOperationException) { answerRejected = true; }
        Check("aiAnswerLimitCountsUtf8Bytes", answerRejected);
        handler.Reply = JsonSerializer.Serialize(new { ok = true, model, content = new string('x', 65536) });
        reply = await api.SendAiChatAsync(user, first, CancellationToken.None);
        Check("aiAnswerAtByteLimitAccepted", reply.Length == 65536);
        // Rejected replies: a model that differs from the request's, blank content, an array, text
        // that isn't JSON, and "ok" given as a string instead of true.
        foreach (string body in new[] { "{\"ok\":true,\"model\":\"other\",\"content\":\"答\"}", "{\"ok\":true,\"model\":\"glm-4-flash\",\"content\":\" \"}", "[]", "not-json", "{\"ok\":\"true\"}" })
        {
            handler.Reply = body;
            bool rejected = false;
            try { await api.SendAiChatAsync(user, first, CancellationToken.None); }
            catch (InvalidOperationException) { rejected = true; }
            Check("aiMalformedReplyRejected", rejected);
        }
        // This count stays the baseline for every later check, so none of the following invalid
        // calls may reach the handler.
        int before = handler.Calls;
        bool invalid = false;
        try { await api.SendAiChatAsync(user, new AiChatRequest("untrusted", first.Messages), CancellationToken.None); }
        catch (InvalidOperationException) { invalid = true; }
        Check("aiApiRevalidatesRequest", invalid && handler.Calls == before);
        // Requests built directly, bypassing the session: a system role, a trailing assistant
        // message, text over 4000 scalars, an image sent to the text model, and glm-4v-flash with
        // no image.
        foreach (AiChatRequest malformed in new[] {
            new AiChatRequest(model, new[] { new AiChatMessage("system", "私有提示") }),
            new AiChatRequest(model, new[] { new AiChatMessage("user", "问"), new AiChatMessage("assistant", "答") }),
            new AiChatRequest(model, new[] { new AiChatMessage("user", new string('字', 4001)) }),
            new AiChatRequest(model, new[] { new AiChatMessage("user", "问", "data:image/jpeg;base64,/9j/2Q==") }),
            new AiChatRequest("glm-4v-flash", new[] { new AiChatMessage("user", "问") })
        })
        {
            invalid = false;
            try { await api.SendAiChatAsync(user, malformed, CancellationToken.None); }
            catch (InvalidOperationException) { invalid = true; }
            Check("aiMalformedRequestNeverPosted", invalid && handler.Calls == before);
        }
        invalid = false;
        // An empty token must be rejected before any HTTP request is made.
        try { await api.SendAiChatAsync(user with { Token = "" }, first, CancellationToken.None); }
        catch (InvalidOperationException) { invalid = true; }
        Check("aiLoginRequiredBeforeHttp", invalid && handler.Calls == before);
        handler.Wait = true;
        using CancellationTokenSource cancellation = new();
        Task<string> pending = api.SendAiChatAsync(user, first, cancellation.Token);
        // Cancelling while the handler is stalled has to surface as an OperationCanceledException
        // from the pending task.
        cancellation.Cancel();
        bool rejectedCancellation = false;
        try { await pending; }
        catch (OperationCanceledException) { rejectedCancellation = true; }
        Check("aiHttpCancellation", rejectedCancellation);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Only InvalidOperationException counts as a failure; any other exception escapes and stops
    /// the self-check.
    /// </summary>
    internal static bool Failed(Action action)
    {
        try { action(); return false; }
        catch (InvalidOperationException) { return true; }
    }
}
