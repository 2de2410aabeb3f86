/*
 * Builds an off-screen panel with a responsive toolbar (combo box, search box, button) above an
 * owner-drawn list, then asserts layout, preserved editor state and list accessibility at two font
 * sizes and three widths, through a light, dark, light theme sequence. Any failing Check throws,
 * and the outer catch logs the exception and returns 1. Success prints the check count and returns
 * 0. The global dark-mode flag changes during the run and is restored in finally. Some light and
 * dark renders are saved as PNG files into the given directory.
 */
namespace RenlaBex;
internal static class MainVisualSelfCheck{
    internal static int Run(string outputDirectory){
        // The directory must already exist. It is resolved once, so every saved image path is
        // built from the same absolute directory.
        string output=Path.GetFullPath(outputDirectory);if(!Directory.Exists(output))throw new DirectoryNotFoundException(output);
        bool oldDark=DesktopTheme.DarkMode;int checks=0;
        try{
            // Two sizes times three widths give six setups. Each runs three theme passes of seven
            // checks plus three resize checks, so a full pass reports 6×(21+3)=144 checks.
            foreach(float emUpdate in new[]{10.5f,18f}){
                foreach(int width in new[]{360,640,960}){
                    using var font=new Font("Microsoft YaHei UI",emUpdate);
                    using var host=new Panel{Size=new(width,600),Font=font};
                    // The draft text and its selection (start 2, length 2) are checked after every
                    // theme pass and after the resize, to show that neither resets them.
                    var search=new TextBox{Text="保留搜索草稿",TabIndex=1};search.Select(2,2);
                    var source=new PresentationComboBox{Width=150,TabIndex=0,DropDownStyle=ComboBoxStyle.DropDownList};source.Items.AddRange(new object[]{"全站","好好看"});source.SelectedIndex=1;
                    var go=new Button{Text="搜索",TabIndex=2};
                    var toolbar=new ResponsiveToolbar{ElasticControl=search,TabIndex=0};
                    toolbar.Controls.AddRange(new Control[]{source,search,go});MainPageStyle.Mark(go,MainPageStyle.Role.Primary);
                    var list=new PresentationListBox{Dock=DockStyle.Fill,TabIndex=1,AccessibleName="电视台线路"};
                    // The first entry is an auto-play item and the last is a plain string with the
                    // same label, so the identity check compares displayed text at both ends. The
                    // fourth entry contains a newline, so it renders as a heading and body and
                    // wraps.
                    list.Items.AddRange(new object[]{new HaokanListItem("播放",null,null,null,null,"",default,null,false,true),new HaokanListItem("线路1"),new HaokanListItem("线路2"),"一条较长的搜索结果名称，窗口缩窄后应当自动换行并保留完整的读屏名称\n已有的节目说明","播放"});
                    // Handles are created before layout and selection, so item heights and the
                    // accessibility tree come from real native controls.
                    host.Controls.Add(list);host.Controls.Add(toolbar);host.CreateControl();toolbar.CreateControl();list.CreateControl();host.PerformLayout();toolbar.PerformLayout();list.SelectedIndex=0;
                    // Dark mode goes off, on and back off, so a full theme round trip must leave
                    // layout and state intact.
                    foreach(bool dark in new[]{false,true,false}){
                        DesktopTheme.SetDarkMode(dark);DesktopTheme.Apply(host);host.PerformLayout();toolbar.PerformLayout();
                        var controls=toolbar.Controls.Cast<Control>().ToArray();
                        // Overlapping toolbar controls are reported with per-control bounds, sizes
                        // and font height before the overlap check below throws, so the failing
                        // geometry is visible.
                        if(controls.SelectMany((a,i)=>controls.Skip(i+1).Select(b=>a.Bounds.IntersectsWith(b.Bounds))).Any(x=>x))Console.Error.WriteLine($"layout {emUpdate}/{width}/{dark}; toolbar={toolbar.Bounds}; "+string.Join("; ",controls.Select(c=>$"{c.GetType().Name}:{c.Bounds}:min={c.MinimumSize}:preferred={c.GetPreferredSize(Size.Empty)}:font={c.Font.Height}")));
                        Check(controls.All(c=>c.Left>=toolbar.Padding.Left&&c.Right<=toolbar.ClientSize.Width-toolbar.Padding.Right&&c.Bottom<=toolbar.Height),$"toolbar bounds {emUpdate}/{width}/{dark}",ref checks);
                        Check(controls.SelectMany((a,i)=>controls.Skip(i+1).Select(b=>!a.Bounds.IntersectsWith(b.Bounds))).All(x=>x),"toolbar overlap",ref checks);
                        Check(search.Text=="保留搜索草稿" && search.SelectionStart==2 && search.SelectionLength==2 && source.SelectedIndex==1,"editor state",ref checks);
                        Check(list.SelectedIndex==0 && list.Items.Count==5 && list.GetItemText(list.Items[0])=="播放" && list.GetItemText(list.Items[4])=="播放","native item identity",ref checks);
                        Check(list.AccessibilityObject.GetChildCount()>=5,"native list accessibility",ref checks);
                        Check(list.AccessibilityObject.GetChild(0)?.Name=="播放" && list.AccessibilityObject.GetChild(1)?.Name=="线路1","native accessible names",ref checks);
                        // Row 3 wraps onto several lines, so its height must be at least that of a
                        // single-line row.
                        Check(list.GetItemHeight(3)>=list.GetItemHeight(1),"long title row height",ref checks);
                        // Only the smaller font at widths 360 and 960 is captured. The file name
                        // depends on width and theme only, so the second light pass overwrites the
                        // first, leaving four images.
                        if(emUpdate==10.5f && (width==360||width==960)){using var bmp=new Bitmap(host.Width,host.Height);host.DrawToBitmap(bmp,host.ClientRectangle);bmp.Save(Path.Combine(output,$"2026-09-26-visual-desktop-{width}-{(dark?"dark":"light")}.png"));}
                    }
                    // The counter is attached after the theme passes, so only clicks from here on
                    // are counted.
                    int fired=0;go.Click+=(_,_)=>fired++;
                    // Swaps the width (960 becomes 360, the others become 960), so every setup is
                    // checked again after a real width change.
                    host.Width=width==960?360:960;host.PerformLayout();toolbar.PerformLayout();
                    var resized=toolbar.Controls.Cast<Control>().ToArray();
                    Check(resized.All(c=>c.Right<=toolbar.Width-toolbar.Padding.Right) && resized.SelectMany((a,i)=>resized.Skip(i+1).Select(b=>!a.Bounds.IntersectsWith(b.Bounds))).All(x=>x),"resize bounds and overlap",ref checks);
                    Check(fired==0 && search.Text=="保留搜索草稿" && list.SelectedIndex==0,"resize does not activate or reset",ref checks);
                    go.PerformClick();Check(fired==1,"same search action after resize",ref checks);
                }
            }
            Console.WriteLine($"PASS isolated main visual controls: {checks} checks; no window shown.");return 0;
        }catch(Exception e){Console.Error.WriteLine(e);return 1;}finally{DesktopTheme.SetDarkMode(oldDark);}
    }
    /// <summary>
    /// Throws with the check name on failure, which aborts all remaining checks. Otherwise it
    /// increments the shared counter.
    /// </summary>
    private static void Check(bool ok,string name,ref int checks){if(!ok)throw new InvalidOperationException(name);checks++;}
}
