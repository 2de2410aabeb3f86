/*
 * Defines one immutable positional record that groups the program's settings, with a default on
 * every parameter so callers can pass any subset by name and change values through `with` copies.
 */
namespace RenlaBex;

/// <summary>
/// Collection members default to null rather than empty, so readers must handle null. Record
/// equality compares those lists and dictionaries by reference, so two settings with equal contents
/// in separate collections are not equal. A `with` copy shares the same collection instances. The
/// non-empty defaults are ClockStartHour 7, ClockEndHour 22, PlaybackSpeedValue 50, ClockTwelveHour
/// true and MusicDownloadOrganization "source".
/// </summary>
public sealed record AppSettings(
    bool DarkMode = false,
    string DownloadRootDir = "",
    string VideoSearchSource = "",
    string MusicSource = "",
    string MusicSearchType = "",
    string MusicLoopMode = "",
    bool MusicAutoAnalysisEnabled = false,
    bool DownloadRootDirConfirmed = false,
    string AudioDevice = "",
    IReadOnlyList<ShortcutSetting>? ShortcutSettings = null,
    string ChatReadUsername = "",
    long LastReadAdminChatMessageId = 0,
    int ClockAutomaticScheme = 0,
    int ClockStartHour = 7,
    int ClockEndHour = 22,
    string ClockShortcut = "",
    string ClockLastAutomaticSlot = "",
    int PlaybackSpeedValue = 50,
    string StartupUnavailableTitle = "",
    string StartupUnavailableMessage = "",
    string AiChatModel = "",
    double? PlaybackSpeedRate = null,
    bool ClockTwelveHour = true,
    IReadOnlyDictionary<string, string>? AiConversationModels = null,
    IReadOnlyList<string>? MusicSourceOrder = null,
    IReadOnlyList<string>? VideoSourceOrder = null,
    bool SubtitleRecognitionEnabled = false,
    IReadOnlyDictionary<string, double>? MusicPlaybackSpeedRates = null,
    double? MusicPlaybackSpeedInitialRate = null,
    IReadOnlyDictionary<string, IReadOnlyList<long>>? IgnoredAnnouncementIdsByAccount = null,
    bool QuietMode = false,
    IReadOnlyDictionary<string, bool>? SuppressedAnnouncementsByAccount = null,
    bool ManagedAgreementAccepted = false,
    string MusicDownloadOrganization = "source",
    IReadOnlyDictionary<string, int>? FavoriteCategoriesByAccount = null,
    IReadOnlyDictionary<string, PlaybackSkipRule>? MusicPlaybackSkipRules = null);
