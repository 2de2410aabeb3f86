/*
 * Runs two command-line self-tests for the TV and radio tabs. The TV test builds a loading
 * placeholder and a small in-memory catalog and checks the rows produced for them. It then
 * searches the text returned by LoadWinFormsMainFormSource and LoadOnlineTvClientSource for
 * specific calls and constants, and checks that some of them appear in a given order. Each check
 * prints a name=True/False line. The TV test returns 0 only when all eight checks pass, otherwise
 * 19. The radio test prints catalog counts and first entries, and returns 0 when there are at
 * least 30 categories and 2000 stations, otherwise 6.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace RenlaBex;

public static partial class CliRunner
{
    private static int RunTvTabSelfTest()
    {
        var loadingItems = TvTabPresentation.LoadingItems();
        // Two checks use these category names to prove that neither the placeholder row nor the
        // form's loading method shows category rows while the config is still loading.
        var topLevelNames = new[]
        {
            "电视直播",
            "中央台",
            "卫视台",
            "港澳台",
            "少儿频道",
            "地方台",
            "赛事直播",
            "广播电台",
        };
        // The placeholder must be a single text-only row with no category, area, channel or line
        // attached, so selecting it can lead nowhere.
        bool loadingPlaceholderCorrect = loadingItems.Count == 1
            && loadingItems[0].Text == "正在读取直播配置，请稍候……"
            && loadingItems[0].Category is null
            && loadingItems[0].LocalArea is null
            && loadingItems[0].Channel is null
            && loadingItems[0].Line is null
            && topLevelNames.All(name => !loadingItems[0].Text.Contains(name, StringComparison.Ordinal));
        LiveChannel tvChannel = new(
            "CCTV-1 综合",
            ["CCTV-1"],
            Array.Empty<LiveLine>(),
            false,
            "",
            ""
        );
        LiveCategory centralCategory = new("中央台", "", [tvChannel], false, false);
        LiveCategory localCategory = new("地方台", "按地区选择", Array.Empty<LiveChannel>(), true, false);
        LiveCategory radioCategory = new("广播电台", "地区电台与 Radio Browser", Array.Empty<LiveChannel>(), false, true);
        // Two local areas and one central channel are given so the expected counts are known: the
        // central row reads "1 个频道" and the local row reads "2 个地区".
        var presentationItems = TvTabPresentation.CategoryItems(
            new LiveCatalog(
                [centralCategory, localCategory, radioCategory],
                [
                    new LiveLocalArea("北京", Array.Empty<LiveChannel>()),
                    new LiveLocalArea("上海", Array.Empty<LiveChannel>()),
                ],
                [tvChannel],
                1,
                1
            )
        );
        // Only the prefix and suffix of the radio row are fixed, so any station count in the
        // middle passes.
        bool presentationCorrect = presentationItems.Count == 3
            && presentationItems[0].Text == "中央台，1 个频道"
            && ReferenceEquals(presentationItems[0].Category, centralCategory)
            && presentationItems[1].Text == "地方台" + Environment.NewLine + "按地区选择，2 个地区"
            && ReferenceEquals(presentationItems[1].Category, localCategory)
            && presentationItems[2].Text.StartsWith(
                "广播电台" + Environment.NewLine + "地区电台与 Radio Browser，",
                StringComparison.Ordinal)
            && presentationItems[2].Text.EndsWith(" 个电台", StringComparison.Ordinal)
            && ReferenceEquals(presentationItems[2].Category, radioCategory);

        string mainFormSource = LoadWinFormsMainFormSource();
        string loadingMethod = ExtractMethodBlock(
            mainFormSource,
            "private void ShowHaokanLoadingRows()");
        // The loading method must fill the list from LoadingItems and must not build a
        // HaokanListItem named after any top-level category.
        bool uiWiring = loadingMethod.Contains(
            "SetHaokanItems(TvTabPresentation.LoadingItems());",
            StringComparison.Ordinal)
            && topLevelNames.All(name => !loadingMethod.Contains(
                "new HaokanListItem(\"" + name + "\")",
                StringComparison.Ordinal));

        string invalidateMethod = ExtractMethodBlock(
            mainFormSource,
            "private void ClearUserSessionAndInvalidateLiveCatalog()");
        // Splitting on the text and subtracting one counts its occurrences in the whole form. For
        // example, two assignments give three pieces and a count of 2, which fails the check.
        // Requiring exactly one assignment means the session is cleared in a single place.
        int assignmentCount = mainFormSource.Split(
            "_userSession = null;",
            StringSplitOptions.None).Length - 1;
        bool invalidationAndPrecedence = invalidateMethod.Contains(
            "_dataStore.ClearSession();",
            StringComparison.Ordinal)
            && invalidateMethod.Contains("InvalidateLiveCatalog();", StringComparison.Ordinal)
            && assignmentCount == 1;

        string onlineClientSource = LoadOnlineTvClientSource();
        // The source must fire the preload without awaiting it and share one
        // TaskCompletionSource-backed catalog task. The client must load only the private config,
        // with fetch concurrency limits of 4 and 3.
        bool fasterLoading = mainFormSource.Contains("_ = PreloadHaokanTabAsync();", StringComparison.Ordinal)
            && mainFormSource.Contains(
                "private Task<LiveCatalog> EnsureLiveCatalogLoadedAsync()",
                StringComparison.Ordinal)
            && mainFormSource.Contains("TaskCompletionSource<LiveCatalog>", StringComparison.Ordinal)
            && onlineClientSource.Contains(
                "await TryLoadPrivateConfigAsync(session.Token, cancellationToken)",
                StringComparison.Ordinal)
            && !onlineClientSource.Contains("TryLoadPublicConfigAsync", StringComparison.Ordinal)
            && onlineClientSource.Contains("LineSourceFetchConcurrency = 4", StringComparison.Ordinal)
            && onlineClientSource.Contains("PrivateCatalogFetchConcurrency = 3", StringComparison.Ordinal)
            && onlineClientSource.Contains(
                "LoadOnePrivateCatalogSourceAsync",
                StringComparison.Ordinal);

        string refreshMethod = ExtractMethodBlock(
            mainFormSource,
            "private async Task RefreshCurrentMainPageForNavigationAsync()");
        // FocusTabsForReader must occur exactly once and come before the load call. If the load
        // call is missing, its IndexOf is -1 and the comparison fails.
        bool loadingFocusRetention = refreshMethod.Split(
            "FocusTabsForReader();", StringSplitOptions.None).Length - 1 == 1
            && refreshMethod.IndexOf(
                "FocusTabsForReader();", StringComparison.Ordinal)
            < refreshMethod.IndexOf(
                "await LoadHaokanTabAsync();", StringComparison.Ordinal);
        string onShownMethod = ExtractMethodBlock(
            mainFormSource,
            "protected override void OnShown(EventArgs e)");
        // Split length 2 means exactly one occurrence. Because && binds tighter than &=, the whole
        // OnShown condition is combined into the existing flag.
        loadingFocusRetention &= onShownMethod.IndexOf(
            "FocusTabsForReader();", StringComparison.Ordinal)
            < onShownMethod.IndexOf(
                "await CheckUpdateAsync", StringComparison.Ordinal)
            && onShownMethod.Split(
                "FocusTabsForReader();", StringSplitOptions.None).Length == 2;
        // The smoke-test guard must exist and must come before the live load call, so smoke runs
        // can skip loading live data. A missing load call gives -1 and fails.
        int smokeGuard = refreshMethod.IndexOf(
            "if (_smokeTestMode)", StringComparison.Ordinal);
        int loadIndex = refreshMethod.IndexOf(
            "await LoadHaokanTabAsync();", StringComparison.Ordinal);
        bool smokeLiveIsolation = smokeGuard >= 0 && loadIndex > smokeGuard;

        string selectMethod = ExtractMethodBlock(
            mainFormSource,
            "private async Task ShowHaokanLinesAsync");
        // Line selection must guard against stale requests and a changed session token, and must
        // match lines by PlaybackKey. Starting playback must also cancel any pending line load.
        bool incrementalLinesUiWiring = selectMethod.Contains(
            "_currentLiveChannel = complete ? playable : channel;",
            StringComparison.Ordinal)
            && selectMethod.Contains(
                "if (!IsCurrentRequest()",
                StringComparison.Ordinal)
            && selectMethod.Contains(
                "authKey == (_userSession?.Token",
                StringComparison.Ordinal)
            && selectMethod.Contains(
                "item.Line?.PlaybackKey == selectedLine.PlaybackKey",
                StringComparison.Ordinal)
            && ExtractMethodBlock(
                mainFormSource,
                "private async Task StartLivePlaybackAsync").Contains(
                "CancelHaokanLineLoad();",
                StringComparison.Ordinal);
        Console.WriteLine(
            "tvIncrementalLinesUiWiring=" + incrementalLinesUiWiring.ToString());

        Console.WriteLine("tvTabLoadingPlaceholder=" + loadingPlaceholderCorrect.ToString());
        Console.WriteLine("tvTabCategoryPresentation=" + presentationCorrect.ToString());
        Console.WriteLine("tvTabUiWiring=" + uiWiring.ToString());
        Console.WriteLine("tvTabSessionInvalidation=" + invalidationAndPrecedence.ToString());
        Console.WriteLine("tvTabFasterLoading=" + fasterLoading.ToString());
        Console.WriteLine(
            "tvTabLoadingFocusRetention=" + loadingFocusRetention.ToString());
        Console.WriteLine(
            "tvTabSmokeLiveIsolation=" + smokeLiveIsolation.ToString());
        // One failing check makes the whole test fail, while the printed lines show which check it
        // was.
        bool correct = loadingPlaceholderCorrect
            && presentationCorrect
            && uiWiring
            && invalidationAndPrecedence
            && fasterLoading
            && loadingFocusRetention
            && smokeLiveIsolation
            && incrementalLinesUiWiring;
        return correct ? 0 : 19;
    }
    /// <summary>
    /// Checks only the size of the built-in radio catalog.
    /// </summary>
    private static int RunRadioSelfTest()
    {
        var categories = RadioStationCatalog.Categories();
        var stations = RadioStationCatalog.Stations();
        Console.WriteLine("radioCategoryCount=" + categories.Count.ToString());
        Console.WriteLine("radioStationCount=" + stations.Count.ToString());
        // An empty catalog prints an empty value instead of throwing.
        Console.WriteLine("radioFirstCategory=" + (categories.FirstOrDefault() ?? ""));
        Console.WriteLine("radioFirstStation=" + (stations.FirstOrDefault()?.Name ?? ""));
        return categories.Count >= 30 && stations.Count >= 2000 ? 0 : 6;
    }
}
