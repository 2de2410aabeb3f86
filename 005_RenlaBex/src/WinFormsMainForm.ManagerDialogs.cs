/*
 * Shows a read-only modal dialog with one manager user's account details, one label per field, and
 * a single close button. Role, disabled state and cancellation time are turned into display text
 * first.
 */
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    private void ShowManagerUserDialog(Control? owner, ManagerUser user)
    {
        // The using declaration disposes the dialog once ShowDialog returns.
        using var dialog = CreateDialog(owner, "用户详情", 20, 1, out var content);
        CreateLabel(content, $"昵称：{user.Nickname}", SmallFont);
        CreateLabel(content, $"手机号：{user.Phone}", SmallFont);
        CreateLabel(content, $"账号：{user.Username}", SmallFont);
        // Only a role of exactly "admin" shows as administrator. Any other value, including null,
        // shows as an ordinary user.
        CreateLabel(content, $"身份：{(user.Role == "admin" ? "管理员" : "普通用户")}", SmallFont);
        CreateLabel(content, $"VIP到期：{ManagerVipExpiryText(user.VipExpireAt)}", SmallFont);
        CreateLabel(content, $"建档时间：{user.CreatedAt}", SmallFont);
        CreateLabel(content, $"凭据版本：{user.TokenVersion}", SmallFont);
        CreateLabel(content, $"账号状态：{(user.Disabled ? "已停用" : "正常")}", SmallFont);
        CreateLabel(content, $"注销状态：{ManagerTimeText(FormatCanceledAt(user.CanceledAt))}", SmallFont);
        CreateLabel(content, $"最近登录：{user.LastLoginAt}", SmallFont);
        CreateLabel(content, $"最近注册ID：{user.AccountId}", SmallFont);
        CreateLabel(content, $"最近设备ID：{user.DeviceId}", SmallFont);
        var close = CreateButton(content, "关闭", CmdClose);
        // The same button is both AcceptButton and CancelButton, so Enter and Escape both close
        // the dialog.
        dialog.AcceptButton = dialog.CancelButton = close; close.Click += (_, _) => dialog.Close();
        dialog.ShowDialog(owner);
    }
}
