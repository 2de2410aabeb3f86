using System.Diagnostics;

namespace RenlaBex;

/// <summary>
/// RunAsync checks that history updates keep the same result on every path: the local merge rules
/// (HistoryIntegritySelfCheck) and a round trip of the 我看的 progress list through a server reply
/// built as the server builds it. ProbeAsync times the connections the update check uses. Each
/// prints name=True/False; the exit code is 0 when all pass, 1 otherwise.
/// </summary>
internal static class HistoryUpdateSelfCheck
{
    internal static Task<int> RunAsync()
    {
        var directory = Directory.CreateTempSubdirectory("haozhui-history-update-").FullName;
        try
        {
            foreach (var name in HistoryIntegritySelfCheck.Run()) Console.WriteLine(name + "=True");
            var store = new ListenProgressStore(directory, "history-update-check", null, watch: true);
            var first = new PlayHistoryItem("show", "测试剧", "腾讯视频", "第1集", "show", "episode-1", "media-1", 150_000L, 600_000L, 1L, "", "", "");
            var epoch = new string('a', 32);
            var revision = 0L;
            // The reply holds the puts of the request, as the server stores a row under the key
            // of the put that brought it.
            void Sync()
            {
                var request = store.Request();
                store.Accept(request, new ListenProgressReply(true, epoch, ++revision, request.Operations.Select(o => o.Seq).DefaultIfEmpty(0).Max(),
                    request.Operations.Where(o => o.Kind == "put").Select(o => new ListenProgressRow(o.Key, o.Item)).ToList()));
            }
            store.Upsert(first, false);
            Sync();
            var synced = store.List();
            var uploaded = synced.Count == 1 && synced[0].PlayUrl == "episode-1" && synced[0].PositionMs == 150_000L && !store.HasPending;
            Console.WriteLine("historyUpdateUploaded=" + uploaded);
            // The next episode at zero replaces the old one after the round trip, as the local
            // merge does.
            store.Upsert(first with { EpisodeTitle = "第2集", PlayUrl = "episode-2", MediaUrl = "media-2", PositionMs = 0L, UpdatedAt = 2L }, false);
            Sync();
            var local = PlayHistoryHelper.MergeHistory([first], [first with { EpisodeTitle = "第2集", PlayUrl = "episode-2", MediaUrl = "media-2", PositionMs = 0L, UpdatedAt = 2L }]);
            synced = store.List();
            var parity = synced.Count == 1 && local.Count == 1 && synced[0].PlayUrl == local[0].PlayUrl && synced[0].PositionMs == local[0].PositionMs && !store.HasPending;
            Console.WriteLine("historyUpdateParity=" + parity);
            return Task.FromResult(uploaded && parity ? 0 : 1);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message + "=False");
            return Task.FromResult(1);
        }
        finally
        {
            try { Directory.Delete(directory, true); } catch { }
        }
    }

    internal static async Task<int> ProbeAsync()
    {
        var ok = true;
        async Task Probe(string name, Func<CancellationToken, Task<string>> probe)
        {
            var watch = Stopwatch.StartNew();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                var detail = await probe(timeout.Token);
                Console.WriteLine($"{name}=True");
                Console.WriteLine($"{name}Detail={detail}");
            }
            catch (Exception ex)
            {
                ok = false;
                Console.WriteLine($"{name}=False");
                Console.WriteLine($"{name}Error={ex.Message}");
            }
            Console.WriteLine($"{name}Ms={watch.ElapsedMilliseconds}");
        }
        await Probe("updateInfoConnection", async token =>
            (await new HaoZhuiApiClient().GetDesktopUpdateInfoAsync(token))?.VersionName ?? "none");
        await Probe("betaUpdateConnection", async token =>
        {
            var result = await UpdateClient.CheckAvailableUpdate(0, HaoZhuiApiClient.BaseUrl, token);
            return result.Ok ? "available=" + result.Data!.Available : throw new InvalidOperationException(result.Error);
        });
        return ok ? 0 : 1;
    }
}
