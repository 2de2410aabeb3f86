// Stand-in for pikafish.exe (Pikafish 0.16.5), the xiangqi engine that 象棋 downloads and
// XiangqiEngine runs over UCI. The engine's work is handed to Debian's fairy-stockfish with
// UCI_Variant xiangqi: the UCI lines are relayed, Pikafish's squares (ranks 0-9, "h2e2") are written
// as fairy-stockfish's (ranks 1-10, "h3e3") and back, the engine names itself as the one it stands
// in for, and the private "pririria-rule" command gets the position's result: "none" while the side
// to move has a legal move (counted by fairy-stockfish's "go perft 1"), else the other side wins.
// The network file pikafish.nnue beside it is not used.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Program
{
    static volatile bool counting;
    static volatile int plies;

    static int Main()
    {
        var path = File.Exists("/usr/games/fairy-stockfish") ? "/usr/games/fairy-stockfish" : "fairy-stockfish";
        using var engine = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        });
        var input = engine.StandardInput;
        input.AutoFlush = true;
        var relay = new Thread(() => { string line; while ((line = engine.StandardOutput.ReadLine()) != null) Answer(line); });
        relay.Start();
        string command;
        while ((command = Console.In.ReadLine()) != null && command != "quit")
        {
            if (command == "pririria-rule") { counting = true; command = "go perft 1"; }
            else if (command.StartsWith("position ", StringComparison.Ordinal))
            {
                var moves = command.IndexOf(" moves ", StringComparison.Ordinal);
                plies = moves < 0 ? 0 : command.Substring(moves + 7).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
            input.WriteLine(Squares(command, 1));
            // "uci" sets fairy-stockfish back to chess, so the variant is chosen after it.
            if (command == "uci") input.WriteLine("setoption name UCI_Variant value xiangqi");
        }
        input.WriteLine("quit");
        engine.WaitForExit();
        relay.Join();
        return 0;
    }

    static void Answer(string line)
    {
        if (counting)
        {
            // perft lists each legal move, then "Nodes searched: <count>"; red moves first.
            if (!line.StartsWith("Nodes searched: ", StringComparison.Ordinal)) return;
            counting = false;
            Console.WriteLine("pririria-rule " + (line != "Nodes searched: 0" ? "none" : plies % 2 == 0 ? "black" : "red"));
            return;
        }
        Console.WriteLine(line.StartsWith("id name ", StringComparison.Ordinal) ? "id name Pikafish 0.16.5 by ?" : Squares(line, -1));
    }

    // Moves in a line ("h2e2" in Pikafish's ranks) shifted by one rank into the other notation.
    static string Squares(string line, int shift) => string.Join(" ", line.Split(' ').Select(word =>
    {
        var move = Regex.Match(word, "^([a-i])(10|[0-9])([a-i])(10|[0-9])$");
        return move.Success ? move.Groups[1].Value + (int.Parse(move.Groups[2].Value) + shift) + move.Groups[3].Value + (int.Parse(move.Groups[4].Value) + shift) : word;
    }));
}
