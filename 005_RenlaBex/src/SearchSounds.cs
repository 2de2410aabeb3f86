using System.Media;
using System.Reflection;

namespace RenlaBex;

/// <summary>Plays the built-in notification tones without interrupting app work.</summary>
internal static class SearchSounds
{
    private static readonly SemaphoreSlim Gate = new(1);

    internal static async Task CueAsync(string name, CancellationToken token = default)
    {
        // One tone at a time keeps rapid submissions quiet.
        if (AppSoundPolicy.Quiet || !await Gate.WaitAsync(0, token)) return;
        try
        {
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "RenlaBex.Assets.Sounds." + name + ".wav");
                if (stream is null) return;
                using var player = new SoundPlayer(stream);
                // Watch lets a policy change stop a tone that is already playing.
                using var _ = AppSoundPolicy.Watch(player.Stop);
                // Checked again because quiet mode may have turned on while the resource was
                // loading.
                if (AppSoundPolicy.Quiet) return;
                player.PlaySync();
            }, token);
        }
        catch (OperationCanceledException) { throw; }
        catch { /* A missing audio device must not interrupt app work. */ }
        finally { Gate.Release(); }
    }
}
