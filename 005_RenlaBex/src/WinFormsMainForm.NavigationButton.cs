/*
 * Supplies the main form's private helper types. MainNavigationButton is a self-painted,
 * keyboard-focusable entry. Its selection and focus state decide its colors, font, accent bar and
 * focus outline, and its accessibility object reports its current text. ShortcutListItem,
 * ResourceSearchRow and BatchDownloadFailure wrap data so that list controls and messages show a
 * chosen string through ToString. MusicHistoryContext and VideoHistoryContext are mutable holders
 * for browse state such as results, selected indexes, search terms and paging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using SysProcess = System.Diagnostics.Process;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private sealed partial record CachedVodResolve;

    /// <summary>
    /// Draws itself entirely in OnPaint, and only the Selected flag and keyboard focus change how
    /// it looks.
    /// </summary>
    private sealed class MainNavigationButton : Control
    {
        private bool _selected;

        public MainNavigationButton(string text)
        {
            Text = text;
            AccessibleName = text;
            AccessibleRole = AccessibleRole.None;
            TabStop = true;
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer lets OnPaint draw the
            // whole surface into a buffer. Selectable lets the control take focus, which the focus
            // painting and arrow-key handling below depend on.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.Selectable,
                true);
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                // Skipping an unchanged value avoids a needless repaint.
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Selected buttons use the shared MainPageStyle colors, and others fall back to the
            // control's own BackColor and ForeColor.
            var background = Selected ? MainPageStyle.Selection : BackColor;
            var foreground = Selected ? MainPageStyle.SelectedText : ForeColor;
            using var backgroundBrush = new SolidBrush(background);
            e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);

            // Text starts 8 pixels in and leaves 4 pixels at the right, so a 100-pixel-wide button
            // gives a box from x=8 that is 88 wide. Widths under 12 clamp to 0 instead of going
            // negative.
            var textBounds = new Rectangle(8, 0, Math.Max(0, Width - 12), Height);
            // A new font is built on every paint and disposed by the using declaration when
            // OnPaint returns.
            using var textFont = new Font(Font, Selected ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                textFont,
                textBounds,
                foreground,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            if (Selected)
            {
                using var accentBrush = new SolidBrush(foreground);
                // Draws an accent bar on the left edge, 3 pixels wide and inset 5 pixels top and
                // bottom, so a 30-pixel-high button gets a 20-pixel bar.
                e.Graphics.FillRectangle(accentBrush, 0, 5, 3, Math.Max(0, Height - 10));
            }

            if (Focused)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, foreground, background);
            }
        }

        /// <summary>
        /// Repainting when focus changes is what shows or removes the focus rectangle drawn in
        /// OnPaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Masking with KeyCode drops the modifier bits, so Shift+Up or Ctrl+Left also count as
            // input keys and reach the control's key events.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override AccessibleObject CreateAccessibilityInstance()
            => new MainNavigationAccessibleObject(this);

        private sealed class MainNavigationAccessibleObject : ControlAccessibleObject
        {
            public MainNavigationAccessibleObject(MainNavigationButton owner) : base(owner) { }

            private MainNavigationButton NavigationButton => (MainNavigationButton)Owner!;
            public override string Name
            {
                // Name always reflects the button's current Text, and assignments are ignored.
                get => NavigationButton.Text;
                set { }
            }
            public override AccessibleRole Role => AccessibleRole.None;
            public override AccessibleStates State
            {
                get
                {
                    // Every button reports Focusable, and Focused is added only while it holds
                    // keyboard focus. The selection state is not exposed here.
                    var state = AccessibleStates.Focusable;
                    if (NavigationButton.Focused)
                        state |= AccessibleStates.Focused;
                    return state;
                }
            }
        }
    }

    /// <summary>
    /// ToString returns Text, which is what list controls display. Text is settable, so the label
    /// can change while Definition stays the same.
    /// </summary>
    private sealed class ShortcutListItem(ShortcutDefinition definition, string text)
    {
        public ShortcutDefinition Definition { get; } = definition;
        public string Text { get; set; } = text;
        public override string ToString() => Text;
    }

    /// <summary>
    /// Holds music browsing state, with Page starting at 1 and Kind defaulting to "music".
    /// </summary>
    private sealed class MusicHistoryContext
    {
        public string Kind { get; set; } = "music";
        public List<MusicSong> Results { get; set; } = [];
        public int SelectedIndex { get; set; }
        public string Source { get; set; } = "";
        public string SearchType { get; set; } = "";
        public string Keyword { get; set; } = "";
        public int Page { get; set; } = 1;
        public int ResultCount { get; set; }
        public MusicSong? Album { get; set; }
        public string PersonalPlaylistId { get; set; } = "";
        public string PersonalPlaylistName { get; set; } = "";
    }

    /// <summary>
    /// Holds video browsing state, with separate selected indexes for the result, its source line
    /// and its episode. Search paging starts at page 1 with source "all".
    /// </summary>
    private sealed class VideoHistoryContext
    {
        public string Kind { get; set; } = "video";
        public List<VideoResult> Results { get; set; } = [];
        public List<SourceLine> Sources { get; set; } = [];
        public int SelectedResultIndex { get; set; }
        public int SelectedSourceIndex { get; set; }
        public int SelectedEpisodeIndex { get; set; }
        public string VideoTitle { get; set; } = "";
        public string DetailUrl { get; set; } = "";
        public string SearchKeyword { get; set; } = "";
        public string SearchSource { get; set; } = "all";
        public int SearchPage { get; set; } = 1;
        public bool SearchHasNext { get; set; }
        public string CatalogPath { get; set; } = "";
    }

    private sealed record BatchDownloadFailure(
        string Title,
        string Reason)
    {
        /// <summary>
        /// A blank or whitespace title becomes a fixed placeholder, and any other title is trimmed.
        /// The reason always passes through SanitizeDownloadFailureReason before it is appended.
        /// </summary>
        public override string ToString() => (string.IsNullOrWhiteSpace(Title) ? "未命名作品" : Title.Trim())
            + "下载失败：" + SanitizeDownloadFailureReason(Reason);
    }

    private sealed record ResourceSearchRow(VideoResult Item)
    {
        /// <summary>
        /// Rows show the result's DisplayText when a list control calls ToString.
        /// </summary>
        public override string ToString() => Item.DisplayText;
    }
}
