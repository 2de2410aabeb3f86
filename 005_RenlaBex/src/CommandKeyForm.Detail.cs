namespace RenlaBex;

public partial class CommandKeyForm
{
    /// <summary>Shows a text read only in a window over owner (the 公告栏's 查看公告); Enter or Escape closes it.</summary>
    internal static void ShowDetail(Form owner, string title, string text)
    {
        using var detail = new AccessibleAnnouncementDialog(title, text, false, null);
        detail.ShowDialog(owner);
    }
}
