namespace RenlaBex;

/// <summary>
/// A combo box drawn like PresentationListBox: padded rows on the surface colour, the selected
/// row in the selection colour, and the focused row framed in the accent colour.
/// </summary>
internal sealed class PresentationComboBox : ComboBox
{
    private const TextFormatFlags TextFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;

    internal PresentationComboBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        UpdateItemHeight();
    }

    /// <summary>Rows are the font's height plus Dp(12), so larger fonts get taller rows.</summary>
    private void UpdateItemHeight() => ItemHeight = Font.Height + MainPageStyle.Dp(this, 12);

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        UpdateItemHeight();
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The closed box of a DropDownList draws with index -1 when nothing is selected.
        var selected = (e.State & DrawItemState.Selected) != 0;
        using var background = new SolidBrush(selected ? MainPageStyle.Selection : MainPageStyle.Surface);
        e.Graphics.FillRectangle(background, e.Bounds);
        var text = e.Index >= 0 && e.Index < Items.Count ? GetItemText(Items[e.Index]) ?? "" : "";
        var bounds = Rectangle.Inflate(e.Bounds, -MainPageStyle.Dp(this, 8), 0);
        var foreground = selected ? MainPageStyle.SelectedText : MainPageStyle.Text;
        TextRenderer.DrawText(e.Graphics, text, Font, bounds, foreground, TextFlags);
        if ((e.State & DrawItemState.Focus) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0)
        {
            using var pen = new Pen(selected ? foreground : MainPageStyle.Accent, 2f);
            e.Graphics.DrawRectangle(pen, Rectangle.Inflate(e.Bounds, -1, -1));
        }
        base.OnDrawItem(e);
    }
}
