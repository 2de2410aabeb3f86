using System.Diagnostics;
using System.Text.Json;

namespace RenlaBex.Tests;

// Starts the business-server stand-in (stubs/business-server/server.py) for one test on 127.0.0.1,
// port 0, with a test-admin token of its own; cert.sh makes and trusts its certificate first.
internal sealed class BusinessServer : IDisposable
{
    private static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "stubs", "business-server"));
    private readonly Process process;
    private readonly StringBuilder errors = new();

    internal string Origin { get; }
    internal string AdminToken { get; } = Guid.NewGuid().ToString("N");

    internal BusinessServer()
    {
        var cache = Start("bash", Path.Combine(Folder, "cert.sh"));
        var cacheFolder = cache.StandardOutput.ReadToEnd().Trim();
        cache.WaitForExit();
        if (cache.ExitCode != 0) throw new InvalidOperationException("cert.sh: " + cache.StandardError.ReadToEnd());
        process = Start("python3", Path.Combine(Folder, "server.py"), "--port", "0", "--cache", cacheFolder, "--test-admin-token", AdminToken);
        process.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
        process.BeginErrorReadLine();
        var first = process.StandardOutput.ReadLine() ?? "";
        if (!first.StartsWith("listening ", StringComparison.Ordinal))
        {
            process.WaitForExit(5000);
            lock (errors) throw new InvalidOperationException("server.py did not start: " + errors);
        }
        Origin = first["listening ".Length..];
    }

    private static Process Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>Calls the stand-in's test administration (VIP, points, paid chat, manager, ban, user).</summary>
    internal async Task<JsonElement> AdminAsync(string action, object body)
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, Origin + "/test-admin/" + action)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("X-Test-Admin-Token", AdminToken);
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(action + ": " + text);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Sends requests built for the business host to the stand-in: the business origin is read once
    /// per process, so the tests reach the stand-in through the client's handler instead.
    /// </summary>
    internal sealed class Reroute(string origin, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(new Uri(origin), request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    public void Dispose()
    {
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.WaitForExit(5000);
        process.Dispose();
    }
}
