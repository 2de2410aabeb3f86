namespace RenlaBex;

/// <summary>
/// Links an action id to a key code, with a Global flag that defaults to false.
/// </summary>
public sealed record ShortcutSetting(string ActionId, int KeyData, bool Global = false);
