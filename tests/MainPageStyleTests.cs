/*
 * Builds a panel with a list box and a ResponsiveToolbar of combo box, search box and button, at
 * two font sizes, and checks the layout. At 960 pixels wide the controls share one row and the
 * search box fills the gap. At 360 and 200 pixels each control stays inside the toolbar and no two
 * overlap. The search text survives every relayout.
 */
namespace RenlaBex.Tests;

public class MainPageStyleTests
{
    // MainVisualSelfCheck's toolbar rule (its native list accessibility checks need Windows).
    [Fact]
    public void ToolbarWrapsWithoutOverlapAndItsSearchBoxTakesTheFreeWidth()
    {
        // A small and a large font, so wrapping is checked at both.
        foreach (var size in new[] { 10.5f, 18f })
        {
            using var font = new Font(FontFamily.GenericSansSerif, size);
            using var host = new Panel { Size = new(960, 600), Font = font };
            var source = new PresentationComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            var search = new TextBox { Text = "草稿" };
            var go = new Button { Text = "搜索" };
            var toolbar = new ResponsiveToolbar { ElasticControl = search };
            toolbar.Controls.AddRange([source, search, go]);
            host.Controls.Add(new PresentationListBox { Dock = DockStyle.Fill });
            host.Controls.Add(toolbar);
            host.CreateControl();
            host.PerformLayout();
            // Wide: one row, the search box filling what the combo and button leave.
            Assert.Equal(source.Top, go.Top);
            // The search box's right margin meets the button's left margin exactly, so the search
            // box takes all free width.
            Assert.Equal(go.Left - go.Margin.Left, search.Right + search.Margin.Right);
            Assert.Equal(toolbar.ClientSize.Width, go.Right + go.Margin.Right);
            foreach (var width in new[] { 360, 200 })
            {
                host.Width = width;
                host.PerformLayout();
                var controls = toolbar.Controls.Cast<Control>().ToArray();
                Assert.All(controls, control => Assert.True(control.Left >= 0 && control.Right <= toolbar.ClientSize.Width && control.Bottom <= toolbar.Height, $"{size}/{width}: {control.Bounds} in {toolbar.Bounds}"));
                // Each pair is compared once, since every control is checked only against the ones
                // after it.
                Assert.False(controls.SelectMany((a, i) => controls.Skip(i + 1).Where(b => a.Bounds.IntersectsWith(b.Bounds))).Any(), $"{size}/{width} overlap");
            }
            Assert.Equal("草稿", search.Text);
        }
    }
}
