/*
 * Shows a modal dialog that pages through VIP grant history from the API, appending each page to a
 * list. It also opens the user behind a selected row. Two local async functions share the captured
 * busy flag, the nextOffset cursor and the items list. busy blocks re-entry and closing while a
 * request runs, and a negative nextOffset marks that no pages remain. The first page loads when
 * the dialog is shown.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>分页加载开通历史。</summary>
    private Task ShowManagerVipHistoryDialogAsync(Control? owner)
    {
        var items = new List<ManagerVipHistoryItem>();
        bool busy = false;
        int nextOffset = 0;
        using var dialog = CreateDialog(owner, "我的开通历史", 76, 9, out var content);
        var history = CreatePresentationList(content, SmallFont);
        history.Width = _layout.Small(470);
        var next = Sized(CreateButton(content, "加载更多历史", 1), _layout.Small(120));
        var details = Sized(CreateButton(content, "查看选中用户", 2), _layout.Small(118));
        var close = Sized(CreateButton(content, "关闭", 3, It.BtnClose), _layout.Small(72));
        CommandCenter(content, next, details, close);
        // Closing is refused while a request is pending, so its continuation still has a live
        // dialog to update.
        dialog.FormClosing += (_, e) => e.Cancel = busy;
        async Task LoadAsync()
        {
            // A negative offset means the server reported no further pages.
            if (busy || nextOffset < 0) return;
            busy = true;
            next.Enabled = details.Enabled = close.Enabled = false;
            try
            {
                var page = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerVipHistoryAsync(current, nextOffset, cancellation));
                if (page == null) throw new InvalidOperationException("请重新登录后再查看历史。");
                // firstNew records where this page starts so the first new row gets selected. For
                // example, with 20 rows loaded and a page of 10, index 20 is selected.
                int firstNew = items.Count;
                foreach (var item in page.Items)
                {
                    items.Add(item);
                    // items and the list rows are appended in lockstep, so a list index is also an
                    // index into items, which OpenSelectedAsync relies on.
                    history.Items.Add($"{item.Nickname}，{item.Phone}，{ManagerTimeText(item.Time)}，{(item.Action == "forever" ? "永久VIP" : item.Days + "天")}，原到期：{ManagerVipExpiryText(item.OldVipExpireAt)}，新到期：{ManagerVipExpiryText(item.NewVipExpireAt)}{(item.UserExists ? "" : "，用户已删除")}");
                }
                nextOffset = page.NextOffset;
                next.Text = next.AccessibleName = nextOffset < 0 ? "已加载全部历史" : "加载更多";
                if (items.Count > firstNew) history.SelectedIndex = firstNew;
                if (items.Count == 0) ThemedMessageBox.Show(dialog, "你还没有开通记录。", "我的开通历史");
            }
            catch (Exception exception) { ThemedMessageBox.Show(dialog, exception.Message, "加载失败"); }
            finally
            {
                busy = false;
                // Buttons are restored from state even after a failure. Next stays disabled once
                // the end is reached, and details stays disabled while nothing is loaded.
                next.Enabled = nextOffset >= 0;
                details.Enabled = items.Count > 0;
                close.Enabled = true;
            }
            if (items.Count > 0) history.Focus(); else close.Focus();
        }
        next.Click += async (_, _) => await LoadAsync();
        // “查看选中用户”始终用 user_id 反查原账户。
        async Task OpenSelectedAsync()
        {
            int selected = history.SelectedIndex;
            // The range check guards against a selection that no longer matches items.
            if (busy || selected < 0 || selected >= items.Count) return;
            var item = items[selected];
            if (!item.UserExists) { ThemedMessageBox.Show(dialog, "该用户已删除，历史记录仍保留。", "用户已删除"); return; }
            busy = true;
            next.Enabled = details.Enabled = close.Enabled = false;
            ManagerUser? user = null;
            try
            {
                // A row without a positive user id cannot be looked up.
                if (item.UserId <= 0) throw new InvalidOperationException("该历史记录缺少用户身份，无法打开。请使用完整手机号重新查询。");
                user = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerLookupUserAsync(current, item.Phone, item.UserId, cancellation));
                if (user == null) throw new InvalidOperationException("请重新登录后再查询。");
                // The returned user must match both the id and the phone of the history row.
                // Otherwise the account is treated as deleted or changed, and no details are
                // shown.
                if (user.Id != item.UserId || user.Phone != item.Phone) throw new InvalidOperationException("原用户已删除或身份已变化。");
            }
            catch (Exception exception) { user = null; ThemedMessageBox.Show(dialog, exception.Message, "查询失败"); }
            finally
            {
                busy = false;
                next.Enabled = nextOffset >= 0;
                details.Enabled = items.Count > 0;
                close.Enabled = true;
            }
            // The details dialog opens only after busy is cleared, owned by this history dialog.
            if (user != null) ShowManagerUserDialog(dialog, user);
            history.Focus();
        }
        details.Click += async (_, _) => await OpenSelectedAsync();
        history.DoubleClick += async (_, _) => await OpenSelectedAsync();
        // Enter is marked handled and suppressed so the list does not process the key itself.
        history.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; await OpenSelectedAsync(); } };
        close.Click += (_, _) => dialog.Close();
        dialog.Cancelled = keys => CloseDialogOnEscape(dialog, keys);
        dialog.Shown += async (_, _) => await LoadAsync();
        dialog.ShowDialog(owner);
        // ShowDialog blocks until the dialog closes, so the returned task is already complete.
        return Task.CompletedTask;
    }
}
