namespace RenlaBex.Tests;

// The computer's move among the engine's candidate lines.
public class XiangqiOscillatorTests
{
    [Fact]
    public void AMoveBackToTheSquareTheComputerLastLeftIsPassedOverWhileAnotherRemains()
    {
        // The computer (side to move) last played h2e2; e2h2 would shuttle the cannon back.
        const string moves = "h2e2 h9g7";
        for (var draw = 0; draw < 20; draw++)
            Assert.Equal("b0c2", XiangqiOscillator.Choose(["e2h2", "b0c2"], 1, 3, 500, moves));
        Assert.Equal("e2h2", XiangqiOscillator.Choose(["e2h2"], 3, 12, 2500, moves));
    }
}
