/*
 * Replaces the context menu's native popup with a modal list dialog. Opening is always cancelled.
 * The source control, owner form, focus, list selection and command context are captured, and a
 * Present callback is posted to the owner or the source control. OperationMenuDialog lists the
 * menu's available items, steps into submenus using a stack, and closes with OK when a leaf item
 * is chosen. Present clicks the chosen command only if none of the captured values has changed, a
 * second Opening pass is not cancelled, and CanExecute still finds the item usable within this
 * menu.
 */
namespace RenlaBex;

/// <summary>
/// 右键菜单在打开事件中取消原弹出，投递一个 ThemedForm 来表示操作菜单，
/// 选中后再真正点击 ToolStripMenuItem。
/// 命令源内容已变化时，绝不允许盲目执行。
/// </summary>
internal sealed class DialogContextMenu : ContextMenuStrip
{
    /// <summary>
    /// Set when a Present callback is queued. It is cleared in that callback's finally block, or at
    /// once when nothing can be posted, so repeated Opening events cannot stack dialogs.
    /// </summary>
    bool _pending;
    internal Form? DialogOwner { get; set; }
    internal Action<Action>? PostForTest { get; set; }
    internal Func<object?>? CommandContext { get; set; }
    // 生产默认 modal；测试可以替换展示方式。
    internal Func<OperationMenuDialog, IWin32Window?, DialogResult>? PresentForTest { get; set; }
    protected override void OnOpening(System.ComponentModel.CancelEventArgs e)
    {
        // Base runs the Opening subscribers first, so a handler that sets Cancel suppresses the
        // dialog as well as the native popup.
        base.OnOpening(e);
        var attempt = !e.Cancel && !_pending && !IsDisposed;
        // Shift+F10、无障碍展开和右键都走 Opening；当前键盘焦点也必须保存。
        e.Cancel = true;
        if (!attempt) return;
        // These values are captured now and compared again after the dialog closes. The owner
        // falls back to DialogOwner when the source control has no form.
        var source = SourceControl; var owner = source?.FindForm() ?? DialogOwner;
        var focus = source ?? (owner as ContainerControl)?.ActiveControl;
        var selected = (source as ListBox)?.SelectedItem;
        var context = CommandContext?.Invoke();
        // From here until Present's finally runs, attempt is false for every later Opening event.
        _pending = true;
        void Present()
        {
            try
            {
                // 投递的回调可能在 Opening 后较晚才执行；原源窗口/控件已释放时绝不展示菜单。
                if (IsDisposed || owner?.IsDisposed == true || source?.IsDisposed == true) return;
                using var dialog = new OperationMenuDialog(string.IsNullOrWhiteSpace(AccessibleName) ? "操作菜单" : AccessibleName, Items);
                // A hidden or minimized owner is not passed to the dialog, which is then shown
                // with a null owner.
                var dialogOwner = owner is { Visible: true, WindowState: not FormWindowState.Minimized } ? owner : null;
                var result = PresentForTest is { } present ? present(dialog, dialogOwner) : dialog.ShowDialog(dialogOwner);
                // Focus goes back to the captured control whether or not a command was chosen.
                if (focus is { IsDisposed: false, CanFocus: true }) focus.Focus();
                if (result != DialogResult.OK || dialog.SelectedCommand is not { } command || IsDisposed || owner?.IsDisposed == true || source?.IsDisposed == true) return;
                if (source is ListBox list && !Equals(selected, list.SelectedItem)) return;
                if (!Equals(context, CommandContext?.Invoke())) return;
                // A fresh Opening pass lets subscribers refresh item state or veto the click. For
                // example, a handler that disables the chosen item makes CanExecute return false.
                var click = new System.ComponentModel.CancelEventArgs();
                base.OnOpening(click);
                if (!click.Cancel && CanExecute(command)) command.PerformClick();
            }
            finally { _pending = false; }
        }
        // 没有可投递的源窗口/控件时，绝不回落为同步模态菜单。
        if (PostForTest is not null) PostForTest(Present);
        else if (owner is not null && owner.IsHandleCreated) owner.BeginInvoke(Present);
        else if (source is not null && source.IsHandleCreated) source.BeginInvoke(Present);
        else _pending = false;
    }
    /// <summary>Adds a command with the given text (also its accessible name) and returns it.</summary>
    internal ToolStripMenuItem Item(string text)
    {
        var item = new ToolStripMenuItem(text) { AccessibleName = text };
        Items.Add(item);
        return item;
    }
    /// <summary>
    /// Walks from the command up through each owning drop-down's OwnerItem. A disposed, unavailable
    /// or disabled link gives false, an item owned directly by this menu gives true, and running
    /// out of owners gives false. For a child of a top-level item, the child is checked first, then
    /// the top-level item, whose Owner is this menu.
    /// </summary>
    internal bool CanExecute(ToolStripMenuItem command)
    {
        // 子菜单必须整链仍是本菜单内容；否则后续更新可能 Dispose 父命令后仍执行它的子命令。
        for (ToolStripItem? item = command; item is not null; item = item.Owner as ToolStripDropDown is { OwnerItem: { } owner } ? owner : null)
            if (item.IsDisposed || !item.Available || !item.Enabled) return false; else if (item.Owner == this) return true; return false;
    }
}

internal sealed class OperationMenuDialog : ThemedForm
{
    internal readonly ListBox Choices;
    readonly Button _accept;
    /// <summary>
    /// Holds one frame per opened submenu level, with the title, items and selected index that Back
    /// restores.
    /// </summary>
    readonly Stack<(string Title, ToolStripItemCollection Items, int Selected)> _parents;
    ToolStripItemCollection _items;
    internal ToolStripMenuItem? SelectedCommand { get; private set; }
    internal bool FourWayNavigation { get; set; }
    internal OperationMenuDialog(string title, ToolStripItemCollection items)
    {
        Choices = new ListBox { Dock = DockStyle.Fill, TabIndex = 0, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "菜单操作" };
        _accept = new Button { Text = "确定", AutoSize = true, TabIndex = 0 };
        _parents = new Stack<(string, ToolStripItemCollection, int)>();
        _items = items; Text = title; AccessibleName = title; AccessibleRole = AccessibleRole.Dialog; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(520, 410); Padding = new Padding(12);
        // Accept has no DialogResult of its own. It closes the dialog only through
        // ActivateSelection setting OK on a leaf item.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, TabIndex = 1, Padding = new Padding(0, 8, 0, 0), WrapContents = false }; var cancel = new Button { Text = "取消", AutoSize = true, TabIndex = 1, DialogResult = DialogResult.Cancel }; buttons.Controls.AddRange([_accept, cancel]);
        Controls.Add(Choices); Controls.Add(buttons); AcceptButton = _accept; CancelButton = cancel;
        _accept.Click += (_, _) => ActivateSelection();
        // Disabled items stay in the list but cannot be accepted.
        Choices.SelectedIndexChanged += (_, _) => _accept.Enabled = Choices.SelectedItem is Entry { Item.Enabled: true };
        // IndexFromPoint is negative when the click misses every row, so double-clicking empty
        // space does nothing.
        Choices.MouseDoubleClick += (_, e) => { if (Choices.IndexFromPoint(e.Location) >= 0) ActivateSelection(); };
        Shown += (_, _) => Choices.Focus();
        RefreshChoices(0);
    }
    /// <summary>
    /// Lists only available ToolStripMenuItem entries, so separators and other item types are
    /// skipped. The requested index is clamped: 5 with three entries selects index 2. An empty list
    /// leaves nothing selected and Accept disabled.
    /// </summary>
    void RefreshChoices(int selected)
    {
        Choices.BeginUpdate(); Choices.Items.Clear();
        foreach (var element in (System.Windows.Forms.Layout.ArrangedElementCollection)_items) if (element is ToolStripMenuItem item && item.Available) Choices.Items.Add(new Entry(item));
        if (Choices.Items.Count > 0) Choices.SelectedIndex = Math.Clamp(selected, 0, Choices.Items.Count - 1); _accept.Enabled = Choices.SelectedItem is Entry { Item.Enabled: true }; Choices.EndUpdate();
    }
    internal void ActivateSelection()
    {
        if (Choices.SelectedItem is not Entry { Item.Enabled: true, Item.Available: true } selected) return;
        var item = selected.Item;
        // An item with children opens a new level instead of returning, after the current level is
        // pushed so Back can restore it. A leaf sets SelectedCommand and OK, which ends the modal
        // ShowDialog.
        if (item.DropDownItems.Count > 0)
        {
            _parents.Push((Text, _items, Choices.SelectedIndex));
            Text = item.Text; AccessibleName = Text; _items = item.DropDownItems; RefreshChoices(0); Choices.Focus();
        }
        else { SelectedCommand = item; DialogResult = DialogResult.OK; }
    }
    internal void Back()
    {
        // Going back from the root level cancels the whole dialog.
        if (_parents.Count == 0) { DialogResult = DialogResult.Cancel; Close(); return; }
        var parent = _parents.Pop(); Text = parent.Title; AccessibleName = Text; _items = parent.Items; RefreshChoices(parent.Selected); Choices.Focus();
    }
    internal void OpenSubmenu()
    {
        if (Choices.SelectedItem is Entry { Item.DropDownItems.Count: > 0 })
            ActivateSelection();
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (FourWayNavigation && keyData is Keys.Left or Keys.Up or Keys.Right or Keys.Down)
        {
            // Every arrow key wraps around the list. With four rows at index 0, Up gives (0 + 3) %
            // 4 = 3. With no row selected, Down gives (-1 + 1) % 4 = 0.
            var count = Choices.Items.Count; if (count > 0) Choices.SelectedIndex = (Choices.SelectedIndex + (keyData is Keys.Down or Keys.Right ? 1 : count - 1)) % count; Choices.Focus(); return true;
        }
        // Escape and Left are handled here, so at a submenu level they return to the parent
        // instead of reaching CancelButton.
        if (keyData == Keys.Back || keyData == Keys.Escape || keyData == Keys.Left) { Back(); return true; }
        if (Choices.ContainsFocus && keyData == Keys.Right) { OpenSubmenu(); return true; }
        if (Choices.ContainsFocus && keyData is Keys.Enter or Keys.Space) { ActivateSelection(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    sealed record Entry(ToolStripMenuItem Item)
    {
        /// <summary>
        /// The ListBox shows this text. Ampersand mnemonic markers are removed and state suffixes
        /// are appended, so a checked "&amp;Open" reads "Open，已选择".
        /// </summary>
        public override string ToString() => (Item.AccessibleName ?? Item.Text ?? "操作").Replace("&", "")
            + (Item.Checked ? "，已选择" : "")
            + (!Item.Enabled ? "，不可用" : "")
            // 子菜单需要对辅助技术说明 Enter 会打开更多选项，而非直接执行当前名称。
            + (Item.DropDownItems.Count > 0 ? "，更多选项" : "");
    }
}
