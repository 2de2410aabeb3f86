using System.Security.Cryptography;

namespace RenlaBex;

/// <summary>
/// Picks the computer's move among the engine's candidate lines. The weaker levels ask the engine
/// for several lines (XiangqiEngine.Variations) and one is drawn at random, so play varies; a
/// candidate that only moves back the piece the computer moved last time (a piece oscillating
/// between two squares) is passed over while another candidate remains.
/// </summary>
internal static class XiangqiOscillator
{
    internal static string Choose(string[] variations, int level, int depth, int milliseconds, string moves)
    {
        if (variations.Length == 0) throw new IOException("引擎没有候选走法");
        var history = moves.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // The computer's own previous move is two plies back: the side to move played it.
        var back = history.Length >= 2 ? history[^2][2..] + history[^2][..2] : "";
        var candidates = variations.Where(move => move != back).ToArray();
        if (candidates.Length == 0) candidates = variations;
        return candidates[RandomNumberGenerator.GetInt32(candidates.Length)];
    }
}
