using System.Globalization;

namespace RenlaBex;

/// <summary>
/// How the players fit the picture into the player window: the whole picture, keeping its aspect,
/// without resizing the window it is drawn in.
/// </summary>
internal static class VideoDisplayPolicy
{
    internal static void AddMpvArguments(List<string> args)
    {
        args.Add("--keepaspect=yes");
        args.Add("--keepaspect-window=no");
    }

    internal static void AddVlcArguments(List<string> args)
    {
        args.Add("--autoscale");
    }

    /// <summary>
    /// Centres MCI video in the window at the largest size that keeps the source's aspect; the
    /// source size comes from "where ... source" (x y width height).
    /// </summary>
    internal static bool ResizeNativeVideo(string alias, Size window, Func<string, string> query, Func<string, bool> send)
    {
        var parts = query("where " + alias + " source").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || !int.TryParse(parts[2], out var width) || !int.TryParse(parts[3], out var height) ||
            width <= 0 || height <= 0 || window.Width <= 0 || window.Height <= 0)
            return false;
        var scale = Math.Min((double)window.Width / width, (double)window.Height / height);
        var fitted = new Size((int)(width * scale), (int)(height * scale));
        return send(string.Format(CultureInfo.InvariantCulture, "put {0} destination at {1} {2} {3} {4}", alias,
            (window.Width - fitted.Width) / 2, (window.Height - fitted.Height) / 2, fitted.Width, fitted.Height));
    }
}
