namespace RenlaBex;

/// <summary>
/// A top bar of controls that wraps onto more rows as it narrows, never letting controls overlap.
/// Its ElasticControl (usually the search box) takes the free width of its row, and gets a row of
/// its own when the bar is too narrow for everything on one row.
/// </summary>
internal sealed class ResponsiveToolbar : FlowLayoutPanel
{
    private Control? elasticControl;
    private bool arranging;
    /// <summary>The height the wrapped rows took in the last layout.</summary>
    private int contentHeight;

    internal ResponsiveToolbar()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = true;
    }

    internal Control? ElasticControl
    {
        get => elasticControl;
        set
        {
            elasticControl = value;
            PerformLayout();
        }
    }

    /// <summary>
    /// Keeps the current width and asks for the height of the rows as laid out at that width, so
    /// the parent never sizes the bar to one long row.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => new(Width, contentHeight);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Resizing the elastic control asks for another layout; that nested call only lays out.
        if (arranging)
        {
            base.OnLayout(levent);
            return;
        }
        arranging = true;
        try
        {
            var available = Math.Max(0, ClientSize.Width - Padding.Horizontal);
            var elastic = elasticControl is { Visible: true } candidate && Controls.Contains(candidate) ? candidate : null;
            if (elastic != null)
            {
                // With the elastic control at its minimum, does everything fit on one row?
                var minimum = Math.Max(elastic.MinimumSize.Width, MainPageStyle.Dp(this, 160));
                var others = Controls.Cast<Control>().Where(control => control != elastic && control.Visible).Sum(control => control.Width + control.Margin.Horizontal);
                var width = others + minimum + elastic.Margin.Horizontal <= available
                    ? available - others - elastic.Margin.Horizontal
                    : available - elastic.Margin.Horizontal;
                elastic.Width = Math.Max(1, width);
            }
            base.OnLayout(levent);
            // The height follows the wrapped rows, so the last row is never cut off.
            contentHeight = Controls.Cast<Control>().Where(control => control.Visible)
                .Select(control => control.Bottom + control.Margin.Bottom).DefaultIfEmpty(Padding.Top).Max() + Padding.Bottom;
            if (AutoSize && Height != contentHeight) Height = contentHeight;
        }
        finally
        {
            arranging = false;
        }
    }
}
