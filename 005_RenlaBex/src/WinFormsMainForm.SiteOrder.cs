/*
 * Lets the signed-in account reorder the video or music search sites. Without a source order store
 * it only shows a message. Each choice in the scope combo calls Load, which rebuilds the id list,
 * a SourceOrder that records the ticking order, and a fresh check list. 保存 stores order.Result()
 * under "video" or "music" and starts SyncSourceOrderAsync without awaiting it; a failure leaves
 * the dialog open with the error message.
 */
namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// 站点自定义排序: the 好追 video sites or the 好听 music sites in their current order. Sites
    /// ticked in turn come first in that order, the others keep theirs; 保存 stores the order for
    /// the account and syncs it.
    /// </summary>
    private void ShowSiteOrderDialog()
    {
        var owner = Form.ActiveForm ?? this;
        // The pattern copies the field into store, which the save handler and Load keep using.
        if (_sourceOrderStore is not { } store)
        {
            ThemedMessageBox.Show(owner, "请先登录好追账号，再设置站点排序。", "站点自定义排序");
            return;
        }
        using var dialog = new CommandKeyForm
        {
            Text = "站点自定义排序",
            Width = 520,
            Height = 540,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var scope = new PresentationComboBox
        {
            Left = 16,
            Top = 16,
            Width = 470,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "排序的站点",
            TabIndex = 0
        };
        scope.Items.AddRange(["好追视频站点", "好听音乐站点"]);
        var note = new Label
        {
            Left = 16,
            Top = 52,
            Width = 470,
            Height = 44,
            Text = "按想要的先后依次勾选站点，勾选的排在前面，其余保持原来的顺序。"
        };
        var save = new Button { Left = 16, Top = 450, Width = 100, Text = "保存", TabIndex = 2 };
        var close = new Button { Left = 386, Top = 450, Width = 100, Text = "关闭", TabIndex = 3 };
        // Load and the handlers capture these locals, and each Load replaces all three.
        AccessibleCheckList? list = null;
        SourceOrder? order = null;
        string[] ids = [];
        // Index 1 means music; 0, and -1 with nothing selected, mean video.
        string ScopeName() => scope.SelectedIndex == 1 ? "music" : "video";
        // A new list per choice of sites, in the stored order merged with the sites there are.
        void Load()
        {
            var music = scope.SelectedIndex == 1;
            var values = music ? MusicClient.SourceValues : HHKanClient.SearchSourceValues;
            var labels = music ? MusicClient.SourceLabels : HHKanClient.SearchSourceLabels;
            // ids drives both the labels and the index mapping in ItemCheck, so the list rows and
            // order stay aligned.
            ids = SourceOrder.Merge(values, store.List(ScopeName()));
            order = new SourceOrder(ids);
            if (list is not null)
            {
                // The previous list is removed and disposed, so only one list and one ItemCheck
                // handler exist.
                dialog.Controls.Remove(list);
                list.Dispose();
            }
            list = new AccessibleCheckList { Left = 16, Top = 100, Width = 470, Height = 336, AccessibleName = "站点列表", TabIndex = 1 };
            // Each id must appear in values: a missing id gives index -1 and the label lookup
            // throws.
            list.Items.AddRange(ids.Select(id => labels[Array.IndexOf(values, id)]).ToArray());
            list.ItemCheck += (_, e) =>
            {
                // ItemCheck fires before the check changes, so e.NewValue is the state being set.
                // A position above zero is announced as the rank.
                order!.Select(ids[e.Index], e.NewValue == CheckState.Checked);
                var position = order.Position(ids[e.Index]);
                Announce(position > 0 ? "排第" + position + "位" : "取消排序");
            };
            dialog.Controls.Add(list);
            ApplyTheme(list);
        }
        // The handler is attached before SelectedIndex is set, so that assignment performs the
        // first Load.
        scope.SelectedIndexChanged += (_, _) => Load();
        save.Click += (_, _) =>
        {
            try
            {
                // order is not null here, because the first Load ran before the dialog was shown.
                store.Change(ScopeName(), order!.Result());
                SyncSourceOrderAsync();
                Announce("站点排序已保存。");
                dialog.Close();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(dialog, "站点排序未保存：" + ex.Message, "站点自定义排序");
            }
        };
        close.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Controls.AddRange([scope, note, save, close]);
        // Setting the index raises SelectedIndexChanged, which loads the video sites.
        scope.SelectedIndex = 0;
        ApplyTheme(dialog);
        dialog.ShowDialog(owner);
    }
}
