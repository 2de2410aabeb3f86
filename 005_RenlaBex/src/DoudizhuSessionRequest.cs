/*
 * Runs one authenticated request and retries it once with a refreshed session after a 401 that
 * Renewable accepts. After each await it checks that the token is not cancelled and current()
 * still holds.
 */
namespace RenlaBex;

internal static class DoudizhuSessionRequest
{
    /// <summary>
    /// Only a 401 whose error is unauthorized or invalid_token qualifies for a refresh.
    /// </summary>
    private static bool Renewable(Exception error) =>
        error is HaoZhuiApiClient.ApiException api && api.Code == 401 &&
        api.Error is "unauthorized" or "invalid_token";

    /// <summary>
    /// A refresh that yields null or an empty token rethrows the first error. If the retry also
    /// gets a renewable 401, settleRefresh is awaited when given; if the stored session's token
    /// then differs, an IOException is thrown, otherwise the retry error is rethrown.
    /// </summary>
    internal static async Task<T> RunAsync<T>(Func<bool> current, Func<CancellationToken, Task<UserSession>> fresh,
        Func<UserSession, CancellationToken, Task<UserSession?>> refresh, Func<UserSession?> latest,
        Func<UserSession, CancellationToken, Task<T>> request, CancellationToken ct,
        Func<CancellationToken, Task>? settleRefresh = null)
    {
        void live() { ct.ThrowIfCancellationRequested(); if (!current()) throw new OperationCanceledException("登录已变化。"); }
        live();
        var session = await fresh(ct) ?? throw new IOException("登录正在重新核验。");
        live();
        try
        {
            var value = await request(session, ct);
            live();
            return value;
        }
        catch (Exception error) when (Renewable(error))
        {
            live();
            var renewed = await refresh(session, ct);
            live();
            if (renewed is null || string.IsNullOrEmpty(renewed.Token)) throw;
            try
            {
                var value = await request(renewed, ct);
                live();
                return value;
            }
            catch (Exception retryError) when (Renewable(retryError))
            {
                live();
                if (settleRefresh is not null) await settleRefresh(ct);
                live();
                if (renewed.Token != latest()?.Token) throw new IOException("登录正在重新核验，请稍后重试。", retryError);
                throw;
            }
        }
    }
}
