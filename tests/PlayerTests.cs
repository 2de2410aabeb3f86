namespace RenlaBex.Tests;

// 好追's player: an episode of the business stand-in plays through mpv in the player window, the
// form's pause and seek act on it, and its end starts the next episode (the form in a fresh
// AppDomain, signed in with VIP granted by the stand-in's test administration).
public class PlayerTests
{
    [Fact]
    public async Task AnEpisodePlaysInThePlayerWindowPausesAndSeeksAndItsEndStartsTheNext()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() });
        var detail = server.Origin + "/pririria_api/public/index.php/api/video/detail?source=hhkan&url=shanhai";
        var result = AccountTests.InFreshDomain(server, driver => driver.PlayPauseSeekToTheNextEpisode("13800000001", "renlabex-test", detail));
        Assert.Equal(["需要登录账号后才能播放", "True", "mpv True True", "pause True", "seek True", "第2集"], result);
    }
}
