/*
 * Tests VBusClient with an in-process HttpMessageHandler that passes each request and its body
 * text to a test function and returns that function's text as a 200 JSON reply. The login tests
 * check the form body and how ParseLoginResponse reads the token, the uid and error messages. The
 * upload test checks the multipart body of program/create and the exact order of progress reports,
 * which a Recorder collects.
 */
using System.Net;
using System.Security.Cryptography;

namespace RenlaBex.Tests;

// VBusClient against a handler that answers the way vbus.cc does; nothing leaves the process.
public class VBusClientTests
{
    /// <summary>
    /// Reads the whole request body as UTF-8 text before calling answer, so asserts inside answer
    /// can match the form or multipart text. Every reply is 200 OK, so any failure the tests check
    /// comes from the JSON content.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, string, string> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "" : Encoding.UTF8.GetString(await request.Content.ReadAsByteArrayAsync());
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request, body), Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Records every report in order, so the test can compare the full sequence and also look at it
    /// while the request is in flight.
    /// </summary>
    private sealed class Recorder : IProgress<VBusUploadProgress>
    {
        public List<VBusUploadProgress> Reports { get; } = [];
        public void Report(VBusUploadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task LoginPostsTheFormAndReadsTheSession()
    {
        var client = new VBusClient(new Handler((request, body) =>
        {
            Assert.Equal("https://vbus.cc/api/v1/user/login", request.RequestUri!.AbsoluteUri);
            // The body is form-urlencoded, with & in the password escaped as %26. The expected
            // session shows that the username is trimmed and that the HTML entities in the
            // nickname are unescaped.
            Assert.Equal("username=%E6%B5%8B%E8%AF%95&password=p%26w", body);
            return "{\"code\":1,\"data\":{\"user\":{\"uid\":10001,\"username\":\"&lt;昵称&gt;\"},\"token\":\"t-1\"}}";
        }));
        var session = await client.LoginAsync(" 测试 ", "p&w");
        Assert.Equal(new VBusAccountSession("测试", "t-1", "10001", "<昵称>"), session);
    }

    [Theory]
    [InlineData("{\"code\":1,\"data\":\"t-2\"}", "10001", "t-2", "10001")]
    [InlineData("{\"code\":1,\"data\":\"t-2\"}", "名字", "t-2", "")]
    [InlineData("{\"code\":\"1\",\"data\":{\"userToken\":\"t-3\",\"user_id\":\"7\"}}", "名字", "t-3", "7")]
    public void LoginTokenAndUidRules(string answer, string username, string token, string uid)
    {
        // The rows show that a bare string in data is the token, and that only a numeric username
        // also becomes the uid. They also show that code may arrive as the string "1" and that
        // userToken and user_id are accepted as keys.
        var session = VBusClient.ParseLoginResponse(answer, username);
        Assert.Equal((token, uid), (session.Token, session.Uid));
    }

    [Theory]
    [InlineData("{\"code\":0,\"data\":\"账号或密码错误。\"}", "账号或密码错误。")]
    [InlineData("{\"code\":0,\"msg\":\"已封禁\"}", "已封禁")]
    [InlineData("{\"code\":0}", "声音巴士账号或密码错误")]
    [InlineData("{\"code\":1,\"data\":{}}", "声音巴士登录成功，但没有返回登录令牌")]
    [InlineData("<html>", "声音巴士登录返回的数据无法读取")]
    public void LoginFailuresCarryTheServerMessage(string answer, string message)
    {
        // A failed login throws InvalidOperationException. Its message comes from data when data
        // is a string, otherwise from msg, otherwise from a fixed text. A success without a token
        // and text that is not JSON each get their own message.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => VBusClient.ParseLoginResponse(answer, "名字")).Message);
    }

    [Fact]
    public async Task UploadReportsValidatingUploadingAndCompleted()
    {
        var path = Path.Combine(Run.TempDir(), "节目.MP3");
        var bytes = new byte[200000];
        new Random(9).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        // The expected SHA-1 of the file, in lowercase hex, appears in the upload's file name and
        // in its file_hash field.
        var hash = BitConverter.ToString(SHA1.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        var progress = new Recorder();
        var client = new VBusClient(new Handler((request, body) =>
        {
            Assert.Equal("https://vbus.cc/api/v1/program/create", request.RequestUri!.AbsoluteUri);
            // The uploaded name is haozhui- plus the hash, with the extension lower-cased from
            // .MP3. The patterns accept field names with or without quotes and any part headers
            // before the blank line.
            Assert.Matches("filename=\"?haozhui-" + hash + "\\.mp3", body);
            Assert.Matches("name=\"?file_hash\"?\r\n(.+\r\n)*\r\n" + hash + "\r\n", body);
            Assert.Matches("name=\"?token\"?\r\n(.+\r\n)*\r\nt-1\r\n", body);
            // Every progress report so far came while the body was being sent.
            Assert.DoesNotContain(progress.Reports, report => report.Stage == VBusUploadStage.Completed);
            return "{\"code\":1,\"data\":{\"program_id\":\"9001\"}}";
        }));
        // A seeded Random fills the 200000 bytes, so the hash and the progress steps are the same
        // on every run.
        var result = await client.CreateProgramAsync(new VBusAccountSession("测试", "t-1", "10001"),
            "节目", "", "799", "", "", path, uploadProgress: progress);
        Assert.Equal(new VBusWriteResult("节目发布成功，上传音频可能需要稍后处理", "9001"), result);
        // Upload reports come in 81920-byte steps, with the percent truncated: 81920 / 200000 is
        // 40.96 %, reported as 40, and 163840 is 81.92 %, reported as 81. The last chunk reaches
        // 100. Completed comes only after the server's reply.
        Assert.Equal(
            [
                (VBusUploadStage.Validating, 0, 0L), (VBusUploadStage.Validating, 100, 0L),
                (VBusUploadStage.Uploading, 0, 0L), (VBusUploadStage.Uploading, 40, 81920L),
                (VBusUploadStage.Uploading, 81, 163840L), (VBusUploadStage.Uploading, 100, 200000L),
                (VBusUploadStage.Completed, 100, 200000L)
            ],
            progress.Reports.Select(report => (report.Stage, report.Percent, report.BytesSent)));
    }
}
