using System.Diagnostics;

namespace RenlaBex.Tests;

// The helpers 005 starts join its job object (kernel32, under Mono its stand-in in stubs/).
public class ChildProcessGroupTests
{
    [Fact]
    public void StartsHelpersUntilDisposed()
    {
        var group = new OwnedChildProcessGroup();
        using (var child = group.Start(new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false }))
        {
            child.WaitForExit();
            Assert.Equal(3, child.ExitCode);
        }
        group.Dispose();
        Assert.Throws<OperationCanceledException>(() => { group.Start(new ProcessStartInfo("true") { UseShellExecute = false }); });
    }
}
