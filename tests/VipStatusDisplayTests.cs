namespace RenlaBex.Tests;

// The membership line of a verified session: only a live verified expiry reads as a member.
public class VipStatusDisplayTests
{
    [Fact]
    public void OnlyALiveVerifiedExpiryReadsAsMemberAndFrom2100ItIsPermanent()
    {
        const long now = 1_800_000_000;
        Assert.Equal("普通用户", VipStatusDisplay.Format(false, now + 86_400, "VIP到期：2027-01-16 08:00:00", now));
        Assert.Equal("普通用户", VipStatusDisplay.Format(true, now, "永久VIP", now));
        Assert.Equal("VIP 尊享中，永久有效", VipStatusDisplay.Format(true, 4_102_444_800, "", now));
        Assert.Equal("VIP 尊享中，有效期至：" + DateTimeOffset.FromUnixTimeSeconds(now + 60).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            VipStatusDisplay.Format(true, now + 60, null, now));
    }
}
