namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>Serialises the speech runtime preparation of the games' voices with the novel reader's.</summary>
    private readonly SemaphoreSlim _novelVoicePreparationGate = new(1, 1);

    /// <summary>What is said when a game closes and the tools list has the focus again.</summary>
    private string ToolsLabel => _toolsList.SelectedItem?.ToString() ?? "工具";

    /// <summary>
    /// The card game's login check before and during a match: the session (refreshed when due) is
    /// checked with the server. True while it is still the signed-in session; a revoked login
    /// throws the server's refusal, which ends the match.
    /// </summary>
    private async Task<bool> EnterDoudizhuContinuousMatch()
    {
        var session = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
        if (session is null)
        {
            return false;
        }
        await _apiClient.GetCurrentUserAsync(session);
        return IsCurrentUserSession(session);
    }

    /// <summary>
    /// Starts the shared voice ahead of the card game's first line; nothing while closing or while
    /// the voice is marked unavailable.
    /// </summary>
    private void ResetDoudizhuSpeech()
    {
        if (_appClosing || _zheYinSpeechUnavailable)
        {
            return;
        }
        PrepareZheYinSpeech();
    }
}
