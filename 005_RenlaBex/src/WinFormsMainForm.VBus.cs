using System.Windows.Forms;

namespace RenlaBex;

/// <summary>
/// Helpers of the 声音巴士 login and the program and album editors (WinFormsMainForm.VBusEditors).
/// </summary>
public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Shows the upload row and sets it to value of maximum, for sight and for screen readers.
    /// </summary>
    private static void SetUploadProgress(Label caption, ProgressBar bar, Label percentLabel, int value, int maximum)
    {
        var percent = maximum <= 0 ? 0 : (int)Math.Round(Math.Clamp(value, 0, maximum) * 100.0 / maximum);
        caption.Visible = bar.Visible = percentLabel.Visible = true;
        bar.Value = Math.Clamp(percent, bar.Minimum, bar.Maximum);
        bar.AccessibleDescription = percent >= 100 ? "上传完成，100%" : "正在上传，" + percent + "%";
        percentLabel.Text = percent + "%";
        percentLabel.AccessibleName = "上传进度百分比：" + percent + "%";
        percentLabel.AccessibleDescription = bar.AccessibleDescription;
    }

    /// <summary>
    /// A server or client message for the user, or the fallback when there is none.
    /// </summary>
    private static string EnsureUserFacingErrorMessage(string? message, string fallback) =>
        string.IsNullOrWhiteSpace(message) ? fallback : message!.Trim();

    /// <summary>
    /// After a program is published or saved, 我的节目 opens with that program selected.
    /// </summary>
    private async Task VBusReturnToProgramsAfterPublish(string programId)
    {
        await OpenVBusMySectionAsync(VBusClient.UserSectionPrograms);
        SelectMusicResultById(programId);
    }

    /// <summary>
    /// After an album is created or saved, 我的专辑 opens with that album selected (the edited one
    /// when the server names no id).
    /// </summary>
    private async Task VBusReturnToAlbumsAfterPublish(string albumId, string? existingAlbumId)
    {
        await OpenVBusMySectionAsync(VBusClient.UserSectionAlbums);
        SelectMusicResultById(albumId.Length > 0 ? albumId : existingAlbumId ?? "");
    }

    private void SelectMusicResultById(string id)
    {
        var index = id.Length == 0 ? -1 : _musicResults.FindIndex(song => string.Equals(song.Id, id, StringComparison.Ordinal));
        if (index < 0 || _musicList.IsDisposed) return;
        _selectedMusicIndex = index;
        _musicList.SelectedIndex = MusicListIndexFromSongIndex(index);
    }
}

/// <summary>
/// Input limits of the 声音巴士 login dialog: the lengths its boxes accept and how long the login
/// request may take (the client's own request timeout).
/// </summary>
internal static class VBusLimits
{
    internal const int MaximumCredentialLength = 200;
    internal const int MaximumPasswordLength = 512;
    internal static readonly TimeSpan PlaybackControlTimeout = TimeSpan.FromSeconds(45);
}

/// <summary>
/// A third-party media address typed into the program editor: an absolute http or https URL
/// without user info. Anything else gives an empty address.
/// </summary>
internal static class TrustedVBusMediaUrlPolicy
{
    internal static bool TryValidateInput(string? text, out string url)
    {
        url = (text ?? "").Trim();
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
            && parsed.UserInfo.Length == 0)
            return true;
        url = "";
        return false;
    }
}
