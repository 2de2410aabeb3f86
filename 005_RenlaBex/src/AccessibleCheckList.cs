/*
 * Builds a vertically scrolling panel of CheckBox rows that acts as a checked list. Labels are
 * added through the nested Rows collection into AddRow, which creates each row and wires its
 * focus, check and key handlers. SelectedIndex follows the focused row, and only that row (or row
 * 0 when nothing is selected) keeps TabStop, so Tab enters the group once. Check changes raise
 * ItemCheck, and a handler may override the new state. Width changes resize every row to the
 * panel's width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenlaBex;

/// <summary>
/// Replacement for <see cref="CheckedListBox"/> that provides Narrator with the information it
/// needs: list role, selected count, position, and per-item checkbox state. The WinForms owner-
/// drawn CheckedListBox exposes none of that to UI Automation.
/// </summary>
internal sealed class AccessibleCheckList : FlowLayoutPanel
{
    private readonly List<CheckBox> _rows = new();
    private bool _changing;
    /// <summary>
    /// -1 means no row is selected yet; focus and the tab stop then fall back to row 0.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// Starts at -1 so the first size change always resizes the rows.
    /// </summary>
    private int _rowWidth = -1;

    internal event ItemCheckEventHandler? ItemCheck;

    internal Rows Items { get; }

    /// <summary>
    /// Builds a new array on each access, so callers get a snapshot rather than a live view.
    /// </summary>
    internal IReadOnlyList<int> CheckedIndices => Enumerable.Range(0, _rows.Count).Where(GetItemChecked).ToArray();

    internal IReadOnlyList<string> CheckedItems => CheckedIndices.Select(index => _rows[index].Text).ToArray();

    internal int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // -1 is accepted as "no selection"; any other value must index an existing row.
            if (value < -1 || value >= _rows.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            if (_selectedIndex == value)
            {
                return;
            }

            // The old target drops out of the tab order so a future Shift+Tab back into the group
            // lands on the newly focused row.
            int oldTarget = Math.Max(0, _selectedIndex);
            // Example: going from -1 to 0 gives oldTarget 0 and newTarget 0, so row 0 keeps its
            // tab stop and is not switched off.
            int newTarget = Math.Max(0, value);
            _selectedIndex = value;

            if (oldTarget < _rows.Count && oldTarget != newTarget)
            {
                _rows[oldTarget].TabStop = false;
            }

            if (newTarget < _rows.Count)
            {
                _rows[newTarget].TabStop = true;
            }
        }
    }

    internal AccessibleCheckList()
    {
        AutoScroll = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        TabStop = false;
        Padding = new Padding(4);
        Items = new Rows(this);
    }

    internal CheckBox Row(int index) => _rows[index];

    internal bool GetItemChecked(int index) => _rows[index].Checked;

    internal void SetItemChecked(int index, bool value) => _rows[index].Checked = value;

    internal Rectangle GetItemRectangle(int index) => _rows[index].Bounds;

    protected override void Select(bool directed, bool forward)
    {
        if (_rows.Count == 0)
        {
            base.Select(directed, forward);
            return;
        }

        // Tab into the group focuses the remembered row rather than the panel itself.
        int target = SelectedIndex < 0 ? 0 : SelectedIndex;
        _rows[target].Focus();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        if (_rows.Count > 0)
        {
            // Forward focus to the remembered row so the group acts as a single tab stop.
            _rows[Math.Max(0, SelectedIndex)].Focus();
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Only width affects row size, so height-only changes skip the resize pass.
        if (_rowWidth == ClientSize.Width)
        {
            return;
        }

        _rowWidth = ClientSize.Width;
        // Layout is suspended so resizing every row triggers one layout pass instead of one per
        // row.
        SuspendLayout();
        try
        {
            foreach (CheckBox row in _rows)
            {
                SizeRow(row);
            }
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
    }

    private void SizeRow(CheckBox row)
    {
        // The width leaves room for padding, a vertical scrollbar and a small gap, and never drops
        // below 80. Example: a client width of 300 with the panel's 4-pixel padding gives 300 - 8
        // - scrollbar width - 4.
        int width = Math.Max(80, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
        row.MinimumSize = new Size(width, 30);
        // A maximum height of 0 leaves height unconstrained, so long labels can wrap into taller
        // rows at the fixed width.
        row.MaximumSize = new Size(width, 0);
    }

    private void AddRow(string label, bool isChecked)
    {
        // The handlers below capture this index, so it stays tied to this row's position in _rows.
        int index = _rows.Count;
        var row = new CheckBox
        {
            Text = label,
            AccessibleName = label,
            AutoSize = true,
            Checked = isChecked,
            Margin = new Padding(0, 2, 0, 2),
            TabStop = index == 0,
            TabIndex = index,
        };

        _rows.Add(row);
        SizeRow(row);

        row.Enter += (_, _) =>
        {
            SelectedIndex = index;
            ScrollControlIntoView(row);
        };

        row.CheckedChanged += (_, _) =>
        {
            if (_changing)
            {
                return;
            }

            // The row already holds its new state here, so the old state is passed as the opposite
            // value.
            var args = new ItemCheckEventArgs(index, row.CheckState, row.Checked ? CheckState.Unchecked : CheckState.Checked);
            ItemCheck?.Invoke(this, args);
            // A handler may replace NewValue; the row is then set to it, and _changing stops that
            // assignment from raising ItemCheck again.
            if (args.NewValue != row.CheckState)
            {
                _changing = true;
                try
                {
                    row.CheckState = args.NewValue;
                }
                finally
                {
                    _changing = false;
                }
            }
        };

        // Treat the navigation keys as input so the rows can handle list-style navigation.
        row.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown)
            {
                e.IsInputKey = true;
            }
        };

        row.KeyDown += (_, e) =>
        {
            // Raises the list's own KeyDown first, so subscribers can handle a key and prevent the
            // built-in navigation.
            OnKeyDown(e);
            if (e.Handled)
            {
                return;
            }

            // PageUp and PageDown step by the number of rows that fit in view, at least 1.
            // Example: a height of 300 and rows of 30 give a step of 10, so PageUp from row 3
            // lands on row 0.
            int target = e.KeyCode switch
            {
                Keys.Up => Math.Max(0, index - 1),
                Keys.Down => Math.Min(_rows.Count - 1, index + 1),
                Keys.PageUp => Math.Max(0, index - Math.Max(1, ClientSize.Height / row.Height)),
                Keys.PageDown => Math.Min(_rows.Count - 1, index + Math.Max(1, ClientSize.Height / row.Height)),
                Keys.Home => 0,
                Keys.End => _rows.Count - 1,
                _ => -1,
            };

            // Keys pressed with Shift, Ctrl or Alt are left alone, and keys not in the switch give
            // -1, which is ignored.
            if (e.Modifiers == 0 && target >= 0)
            {
                SelectedIndex = target;
                _rows[target].Focus();
                e.Handled = e.SuppressKeyPress = true;
            }
        };

        Controls.Add(row);
    }

    internal sealed class Rows
    {
        private readonly AccessibleCheckList _owner;

        public Rows(AccessibleCheckList owner) => _owner = owner;

        internal int Count => _owner._rows.Count;

        internal string this[int index] => _owner._rows[index].Text;

        internal void Add(string label, bool isChecked = false) => _owner.AddRow(label, isChecked);

        internal void AddRange(string[] labels, bool isChecked = false)
        {
            // One layout suspension covers the whole batch, so adding many labels lays out only
            // once.
            _owner.SuspendLayout();
            try
            {
                foreach (string label in labels)
                {
                    Add(label, isChecked);
                }
            }
            finally
            {
                _owner.ResumeLayout(performLayout: true);
            }
        }
    }
}
