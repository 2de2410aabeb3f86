/*
 * Renders a ListBox whose rows have variable heights. Each label is measured with word wrapping at
 * the current client width, and a newline splits it into a bold heading and a normal body.
 * Auto-play items get a triangle marker and a muted second line. Layouts are cached per index and
 * reused only while text, width and play flag still match. Font changes, width changes and one
 * specific window message clear the cache or push fresh heights to the native control through
 * SendMessage.
 */
using System.Runtime.InteropServices;
namespace RenlaBex;
/// <summary>Owner-drawn list rendering with wrapped, measured rows.</summary>
internal sealed class PresentationListBox:ListBox{
    /// <summary>
    /// Measuring and drawing share these flags so painted text wraps exactly as measured. The
    /// ellipsis trims text that overflows a capped row.
    /// </summary>
    private const TextFormatFlags TextFlags=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak;
    [DllImport("user32.dll",CharSet=CharSet.Auto)]private static extern nint SendMessage(nint handle,int message,nint wParam,nint lParam);
    /// <summary>
    /// Text, Width and Play decide whether a cached entry is still valid. Height is the final
    /// clamped row height, and HeadingHeight is the measured height of the bold first line.
    /// </summary>
    private sealed record RowLayout(string Text,int Width,bool Play,int Height,int HeadingHeight);
    private readonly Dictionary<int,RowLayout> rowLayouts=new();
    /// <summary>
    /// Holds the client width that heights were last pushed for. It stays -1 until the handle
    /// exists.
    /// </summary>
    private int measuredWidth=-1;
    /// <summary>
    /// A lazily created bold copy of the current font. It is disposed and reset whenever the font
    /// changes.
    /// </summary>
    private Font BoldFont=>boldFont??=new Font(Font,FontStyle.Bold);
    private Font? boldFont;
    /// <summary>
    /// With variable owner draw, each row's height is requested through OnMeasureItem. Turning
    /// IntegralHeight off lets the last row show partially.
    /// </summary>
    internal PresentationListBox(){DrawMode=DrawMode.OwnerDrawVariable;BorderStyle=BorderStyle.None;IntegralHeight=false;}
    private string Label(int index)=>index<0||index>=Items.Count?"":GetItemText(Items[index])??"";
    private bool IsPlay(int index)=>index>=0&&index<Items.Count&&Items[index] is HaokanListItem item&&item.IsAutoPlayEntry;
    private RowLayout LayoutRow(int index){
        bool play=IsPlay(index);
        // Play rows reserve more horizontal space for the marker. The measuring width never drops
        // below 32 pixels.
        int width=Math.Max(32,ClientSize.Width-MainPageStyle.Dp(this,play?60:28));
        // Play rows gain a second line, so they are measured as a heading plus a body.
        string text=Label(index)+(play?"\n自动选线":"");
        if(rowLayouts.TryGetValue(index,out RowLayout? cached)&&cached.Text==text&&cached.Width==width&&cached.Play==play)return cached;
        int split=text.IndexOf('\n');
        // Only a newline after position 0 splits the text. A leading newline measures the whole
        // text as one regular-font block.
        int headingHeight=split>0?TextRenderer.MeasureText(text[..split],BoldFont,new Size(width,int.MaxValue),TextFlags).Height:0;
        int naturalHeight=split>0?headingHeight+TextRenderer.MeasureText(text[(split+1)..],Font,new Size(width,int.MaxValue),TextFlags).Height+2:TextRenderer.MeasureText(text,Font,new Size(width,int.MaxValue),TextFlags).Height;
        // The height adds 20 dp of padding and is clamped between 40 dp and 255. For example, if
        // Dp returns its input, a natural height of 30 gives 50, while 12 is raised to 40.
        var result=new RowLayout(text,width,play,Math.Clamp(naturalHeight+MainPageStyle.Dp(this,20),MainPageStyle.Dp(this,40),255),headingHeight);
        rowLayouts[index]=result;
        return result;
    }
    private int RowHeight(int index)=>LayoutRow(index).Height;
    protected override void OnMeasureItem(MeasureItemEventArgs e){e.ItemHeight=RowHeight(e.Index);base.OnMeasureItem(e);}
    protected override void OnDrawItem(DrawItemEventArgs e){
        // Returns without drawing for an index outside the items, such as -1 in an empty list.
        if(e.Index<0||e.Index>=Items.Count)return; bool selected=(e.State&DrawItemState.Selected)!=0,play=IsPlay(e.Index);
        using var background=new SolidBrush(selected?MainPageStyle.Selection:MainPageStyle.Surface);
        e.Graphics.FillRectangle(background,e.Bounds);
        // Text is inset 14 dp horizontally and 8 dp vertically from the row edges.
        var bounds=Rectangle.Inflate(e.Bounds,-MainPageStyle.Dp(this,14),-MainPageStyle.Dp(this,8));
        Color foreground=selected?MainPageStyle.SelectedText:MainPageStyle.Text;
        Font boldFont=BoldFont;
        if(play){
            Color marker=selected?foreground:MainPageStyle.Accent;
            // The triangle is side pixels tall and is centered vertically, but never placed above
            // the inset top.
            using var markerBrush=new SolidBrush(marker);int side=MainPageStyle.Dp(this,14),left=bounds.Left,top=bounds.Top+Math.Max(0,(bounds.Height-side)/2);
            e.Graphics.FillPolygon(markerBrush,new[]{new Point(left,top),new Point(left,top+side),new Point(left+side,top+side/2)});
            bounds.X+=side+MainPageStyle.Dp(this,12);bounds.Width-=side+MainPageStyle.Dp(this,12);
            // The play heading is drawn single-line in the marker colour, in a strip one font
            // height plus 2 pixels tall, matching the 2 added when measuring.
            TextRenderer.DrawText(e.Graphics,Label(e.Index),boldFont,new Rectangle(bounds.X,bounds.Y,bounds.Width,Font.Height+2),marker,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
            bounds.Y+=Font.Height+2;bounds.Height=Math.Max(Font.Height,bounds.Height-Font.Height-2);
            TextRenderer.DrawText(e.Graphics,"自动选线",Font,bounds,selected?foreground:MainPageStyle.Muted,TextFlags);
        }else{
            string text=Label(e.Index); int split=text.IndexOf('\n');
            if(split>0){
                // Uses the cached heading height so the body starts exactly where measuring placed
                // it.
                int headingHeight=LayoutRow(e.Index).HeadingHeight;
                TextRenderer.DrawText(e.Graphics,text[..split],boldFont,new Rectangle(bounds.X,bounds.Y,bounds.Width,headingHeight),foreground,TextFlags);
                bounds.Y+=headingHeight;bounds.Height=Math.Max(0,bounds.Height-headingHeight);
                TextRenderer.DrawText(e.Graphics,text[(split+1)..],Font,bounds,selected?foreground:MainPageStyle.Muted,TextFlags);
            }else TextRenderer.DrawText(e.Graphics,text,Font,bounds,foreground,TextFlags|TextFormatFlags.VerticalCenter);
        }
        using var divider=new Pen(MainPageStyle.Border);
        // The divider is inset 12 pixels on each side along the row's bottom pixel.
        e.Graphics.DrawLine(divider,e.Bounds.Left+12,e.Bounds.Bottom-1,e.Bounds.Right-12,e.Bounds.Bottom-1);
        // When focused, the row draws both an accent outline and the system dotted focus
        // rectangle, 2 pixels inside the row.
        if((e.State&DrawItemState.Focus)!=0){
            Rectangle focus=Rectangle.Inflate(e.Bounds,-2,-2);using Pen pen=new(selected?foreground:MainPageStyle.Accent,2f);
            e.Graphics.DrawRectangle(pen,focus);ControlPaint.DrawFocusRectangle(e.Graphics,focus,foreground,background.Color);
        }
    }
    /// <summary>
    /// Does nothing before the handle exists or after disposal. Otherwise it records the width,
    /// re-sends every row's height inside BeginUpdate/EndUpdate, restores the scroll position and
    /// repaints.
    /// </summary>
    private void RefreshHeights(){
        if(!IsHandleCreated||IsDisposed)return;
        measuredWidth=ClientSize.Width;int top=TopIndex;BeginUpdate();
        try{
            // Sends each row's height through SendMessage, with the index as wParam and the height
            // as lParam.
            for(int i=0;i<Items.Count;i++)SendMessage(Handle,0x1A0,i,RowHeight(i));
            // The earlier top index is restored, limited to the last item if the list became
            // shorter.
            if(Items.Count>0)TopIndex=Math.Min(top,Items.Count-1);
        }finally{EndUpdate();}
        Invalidate();
    }
    /// <summary>
    /// Heights are re-measured only when the client width actually changes; a height-only resize
    /// keeps the current rows.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(measuredWidth!=ClientSize.Width)RefreshHeights();}
    /// <summary>
    /// Sets the baseline width at handle creation, so a later size change that keeps this width
    /// triggers no re-measure.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);measuredWidth=ClientSize.Width;}
    /// <summary>
    /// The old bold font and all cached layouts are dropped before base handling, then heights are
    /// pushed again for the new font.
    /// </summary>
    protected override void OnFontChanged(EventArgs e){boldFont?.Dispose();boldFont=null;rowLayouts.Clear();base.OnFontChanged(e);RefreshHeights();}
    /// <summary>
    /// Cached layouts are cleared when message 0x184 arrives, before the base control processes it,
    /// so later rows at reused indices are measured fresh.
    /// </summary>
    protected override void WndProc(ref Message m){if(m.Msg==0x184)rowLayouts.Clear();base.WndProc(ref m);}
    /// <summary>
    /// Disposes the bold font and empties the cache only on explicit disposal.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){boldFont?.Dispose();boldFont=null;rowLayouts.Clear();}base.Dispose(disposing);}
}
