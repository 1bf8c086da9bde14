/*
 * Paints a ListBox as variable-height song rows. Each item is a SongEntry, or any object shown
 * through its string form. Normal rows become rounded cards with a cover, a type dot, a
 * favourite/wish chip, a title with an optional speed pill, a subtitle, a cloud like button and a
 * badge pill. Group-header entries become short bars that show a collapse arrow. Painting and
 * mouse hit-testing use the same geometry helpers (CardOf, LikeRect, MarkRect, ActionRect), so the
 * drawn buttons and the click zones line up. Mouse handlers track hover, store the clicked row in
 * a public index field before raising its event, and run a drag-to-reorder gesture that is
 * reported through DropFrom, DropTo and ItemDropOn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PritaTia
{
    // Custom-drawn selectable list: rounded cards with hover/selection states and an accent rail.
    public class CardList : ListBox
    {
        // Click zones per item.
        public event EventHandler ItemAction;
        /// <summary>
        /// Handlers read LikeIndex to find the clicked row, because the event itself carries only
        /// EventArgs.Empty.
        /// </summary>
        public event EventHandler ItemLike;        // heart button: toggle like (云 item)
        /// <summary>
        /// Handlers read MarkIndex to find the row, which is set just before this event is raised.
        /// </summary>
        public event EventHandler ItemMark;        // star button: toggle favourite (本地 item)
        /// <summary>
        /// Handlers read DropFrom and DropTo, which OnMouseUp sets just before raising this event.
        /// </summary>
        public event EventHandler ItemDropOn;      // a row was dragged and dropped onto another row (local reorder)
        /// <summary>
        /// When set, OnPaintBackground draws this image over the theme colour and covers it with a
        /// scrim instead of using the default background.
        /// </summary>
        public Image BgImage;                      // optional cover art painted behind the rows
        /// <summary>
        /// Insets an item's bounds by 4px on each side and 6px on top and bottom. For example,
        /// bounds (0,0,300,76) give the card (4,6,292,64). Every button rectangle is derived from
        /// this, so changing these insets also moves the click zones.
        /// </summary>
        public static Rectangle CardOf(Rectangle b)
        {
            int g = 6;
            return new Rectangle(b.X + 4, b.Y + g, b.Width - 8, b.Height - g * 2);
        }
        bool HasAction(int index) { return false; }
        // What the heart shows / hit-tests for is the item's cloud record.
        bool HasLike(int index)
        {
            // Any failure while reading the item is treated as having no like button.
            try
            {
                if (index < 0 || index >= Items.Count) { return false; }
                SongEntry e = Items[index] as SongEntry;
                // Plain string items, and entries without a cloud record, get no heart.
                return e != null && e.FromCloud != null;
            }
            catch { return false; }
        }
        public Rectangle ActionRect(int index)
        {
            Rectangle ir = GetItemRectangle(index);
            Rectangle c = CardOf(ir);
            // Builds a 64x22 pill ending 12px inside the card's right edge and centred vertically.
            // With a 64px card, its top is at c.Y + 21.
            return new Rectangle(c.Right - 76, c.Y + Math.Max(0, (c.Height - 22) / 2), 64, 22);
        }
        public Rectangle LikeRect(int index)
        {
            Rectangle ir = GetItemRectangle(index);
            Rectangle c = CardOf(ir);
            // Like button sits left of the action pill if any, else at the right edge.
            int rightX = HasAction(index) ? (c.Right - 76 - 8) : (c.Right - 6);
            // The button is 62x22 and centred vertically. For example, a card whose Right is 296
            // gives rightX 290 and a rectangle starting at x 228.
            return new Rectangle(rightX - 62, c.Y + Math.Max(0, (c.Height - 22) / 2), 62, 22);
        }
        // Favourite/wish toggle: a small round chip on the cover's top-left corner.
        // ★ = favourite, ☆ = wishlist.
        public Rectangle MarkRect(int index)
        {
            Rectangle irm = GetItemRectangle(index);
            Rectangle cm = CardOf(irm);
            // yy is the top of the 48px cover that OnDrawItem draws at card X + 10. The 20px chip
            // therefore starts 5px left of the cover and 5px above it, overlapping its corner.
            int yy = cm.Y + Math.Max(0, (cm.Height - 48) / 2);
            return new Rectangle(cm.X + 5, yy - 5, 20, 20);
        }

        /// <summary>
        /// Holds the row under the pointer, or -1. OnDrawItem uses it for the hot card colour and
        /// for the hover ☆ hint.
        /// </summary>
        private int hoverIndex = -1;
        /// <summary>
        /// Holds the selection seen by the last OnSelectedIndexChanged, so that the previously
        /// selected row can be repainted.
        /// </summary>
        private int lastSel = -1;
        /// <summary>
        /// When the list has no items, this text is drawn near the top. An empty string draws
        /// nothing.
        /// </summary>
        public string EmptyText = "";

        // Local-library drag-to-reorder state.
        public int DropFrom = -1;          // index the dragged row came from
        public int DropTo = -1;            // index it was dropped on
        public int dropTargetIdx = -1;     // visual index currently being drag-hovered

        /// <summary>
        /// Holds the row pressed with the mouse, or -1 after release. A drag can start only while
        /// this is set.
        /// </summary>
        private int dragStartIdx = -1;
        private bool draggingRow = false;
        /// <summary>
        /// Holds the press position, used to measure the drag threshold.
        /// </summary>
        private Point dragStartPt;

        public int ActionIndex = -1;       // row whose button was clicked last
        /// <summary>
        /// These fields are set just before ItemLike and ItemMark are raised, so handlers know
        /// which row was clicked.
        /// </summary>
        public int LikeIndex = -1;
        public int MarkIndex = -1;

        public CardList()
        {
            // Default item height — overridden by OnMeasureItem for rows and
            // section headers (the library's 按歌手/专辑 group bars are short, ~30px tall).
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 48;
            DrawMode = DrawMode.OwnerDrawVariable;
            BorderStyle = BorderStyle.None;
            this.BackColor = Theme.Bg;
            this.ForeColor = Theme.Text;
            this.Font = Theme.F(10f);
            // Lets the control take any height instead of snapping to a whole number of rows.
            IntegralHeight = false;
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.DoubleBuffered = true;   // flicker-free repaints
            // No MouseMove arrives once the pointer leaves the control, so the hover highlight is
            // cleared here instead.
            this.MouseLeave += this.OnLeave;
        }

        /// <summary>
        /// Repaints only one row's rectangle. Indices out of range (such as -1) are ignored and
        /// exceptions are swallowed, so callers may pass stale indices.
        /// </summary>
        void InvalidateItem(int i) { try { if (i >= 0 && i < Items.Count) { this.Invalidate(GetItemRectangle(i)); } } catch { } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BgImage == null) { base.OnPaintBackground(e); return; }
            Rectangle cr = this.ClientRectangle;
            // Fills with the theme colour first, so any area the cover leaves uncovered is still
            // painted. Then the cover is drawn, with Skin.FillScrim on top.
            using (SolidBrush b = new SolidBrush(Theme.Bg)) { e.Graphics.FillRectangle(b, cr); }
            Skin.DrawCover(e.Graphics, BgImage, cr);
            Skin.FillScrim(e.Graphics, cr, 205);
        }

        void OnLeave(object sender, EventArgs e)
        {
            // The old index is copied before it is reset, so that row can still be repainted.
            if (hoverIndex >= 0) { int prev = hoverIndex; hoverIndex = -1; InvalidateItem(prev); }
        }

        // A pure selection change (wheel scroll moving the keyboard highlight, arrow
        // keys) doesn't touch mouse or focus — so the old row must be repainted here
        // or it keeps a ghost card highlight.
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // Both the old and the new rows are invalidated. InvalidateItem ignores -1 for either
            // one.
            int prev = lastSel; lastSel = this.SelectedIndex;
            InvalidateItem(prev);
            InvalidateItem(lastSel);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Left-button down on an item + dragging past a small threshold = initiate row drag.
            if (dragStartIdx >= 0 && (e.Button & MouseButtons.Left) != 0 && !draggingRow
                && Math.Abs(e.X - dragStartPt.X) + Math.Abs(e.Y - dragStartPt.Y) > 6)
            {
                // The threshold is a Manhattan distance over 6px; for example, moving 4 right and
                // 3 down (7) starts a drag. A group header never starts a drag, but dragStartIdx
                // stays set, so every later move checks again.
                SongEntry peInit = (dragStartIdx >= 0 && dragStartIdx < Items.Count) ? Items[dragStartIdx] as SongEntry : null;
                if (peInit != null && !peInit.IsGroupHeader) { draggingRow = true; }
            }
            // While dragging, only the drop target is tracked, and the hover and button-cursor
            // logic below is skipped.
            if (draggingRow)
            {
                // IndexFromPoint gives -1 when the point is below the last row. That value becomes
                // dropTargetIdx, so no row is outlined.
                int tgt = IndexFromPoint(e.Location);
                this.Cursor = Cursors.Hand;
                if (tgt != dropTargetIdx)
                {
                    int prev = dropTargetIdx; dropTargetIdx = tgt;
                    InvalidateItem(prev); InvalidateItem(tgt);
                }
                return;
            }
            int idx = IndexFromPoint(e.Location);
            if (idx != hoverIndex)
            {
                int prev = hoverIndex;
                hoverIndex = idx;
                InvalidateItem(prev);
                InvalidateItem(idx);
            }
            try
            {
                // Shows the hand cursor over a clickable zone. These checks mirror the hit-tests
                // in OnMouseDown.
                if (idx >= 0 && HasAction(idx))
                {
                    Rectangle ar = ActionRect(idx);
                    if (ar.Contains(e.Location)) { this.Cursor = Cursors.Hand; return; }
                }
                if (idx >= 0 && HasLike(idx))
                {
                    Rectangle ar = LikeRect(idx);
                    if (ar.Contains(e.Location)) { this.Cursor = Cursors.Hand; return; }
                }
                // The cursor is reset only when it is the hand, so any other cursor is left alone.
                if (this.Cursor == Cursors.Hand) { this.Cursor = Cursors.Default; }
            }
            catch { }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            try
            {
                int idx = IndexFromPoint(e.Location);
                // Every press arms a possible drag at the pressed row. The zones are then tested
                // in the order action, mark, like; the first zone hit records the row and raises
                // its event.
                dragStartIdx = idx; draggingRow = false; dragStartPt = e.Location;
                if (idx >= 0 && HasAction(idx))
                {
                    Rectangle ir = ActionRect(idx);
                    if (ir.Contains(e.Location)) { ActionIndex = idx; if (ItemAction != null) { ItemAction(this, EventArgs.Empty); } return; }
                }
                if (idx >= 0)
                {
                    // The mark zone is tested on every row without checking whether a chip is
                    // drawn. Clicking where the hover hint appears therefore also raises ItemMark.
                    Rectangle ir2 = MarkRect(idx);
                    if (ir2.Contains(e.Location)) { MarkIndex = idx; if (ItemMark != null) { ItemMark(this, EventArgs.Empty); } return; }
                }
                if (idx >= 0 && HasLike(idx))
                {
                    Rectangle lr = LikeRect(idx);
                    if (lr.Contains(e.Location)) { LikeIndex = idx; if (ItemLike != null) { ItemLike(this, EventArgs.Empty); } return; }
                }
            }
            catch { }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (draggingRow)
            {
                draggingRow = false; this.Cursor = Cursors.Default;
                // The drop row is taken again from the release point, not from dropTargetIdx.
                int tgt = IndexFromPoint(e.Location);
                int src = dragStartIdx;
                dragStartIdx = -1;
                int prevTgt = dropTargetIdx; dropTargetIdx = -1;
                InvalidateItem(prevTgt); InvalidateItem(tgt);
                // Releasing on the origin row, or off the rows, raises nothing. For example,
                // dragging row 2 onto row 5 sets DropFrom to 2 and DropTo to 5.
                if (src >= 0 && tgt >= 0 && src != tgt && ItemDropOn != null) { DropFrom = src; DropTo = tgt; ItemDropOn(this, EventArgs.Empty); }
                return;
            }
            // A plain click ends here and disarms the drag.
            dragStartIdx = -1;
        }

        // Badge colors from the unified accent set.
        public static Color BadgeColor(string badge)
        {
            // Unknown or empty badges fall back to Theme.Muted. Two spellings both map to
            // Theme.Ok.
            if (badge == "可演奏") { return Theme.Ok; }
            if (badge == "MIDI") { return Theme.Accent; }
            if (badge == "在线") { return Theme.Accent2; }
            if (badge == "已下载") { return Color.FromArgb(56, 200, 210); }
            if (badge == "本地已有" || badge == "本机已有") { return Theme.Ok; }
            if (badge == "本地没有") { return Theme.Accent2; }
            return Theme.Muted;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Runs after base painting, and only when the list is empty and EmptyText is not.
            if (Items.Count == 0 && EmptyText.Length > 0)
            {
                // The text box is 70px tall, inset 18px on each side, and word-wrapped.
                Rectangle r = new Rectangle(18, 20, this.Width - 36, 70);
                using (Font hf = Theme.F(9.5f))
                    TextRenderer.DrawText(e.Graphics, EmptyText, hf, r,
                        Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            }
        }

        // 76px rows + 30px group headers.
        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            // With CardOf's 6px insets, a 76px row gives a card 64px tall.
            int h = 76;
            try {
                // The index is range-checked and errors are caught, so measuring cannot throw; on
                // any failure the height stays 76.
                SongEntry pe = (e.Index >= 0 && e.Index < Items.Count) ? Items[e.Index] as SongEntry : null;
                if (pe != null && pe.IsGroupHeader) { h = 30; }
            } catch { }
            e.ItemHeight = h;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 means there is no item to draw.
            if (e.Index < 0) { return; }
            Graphics g = e.Graphics;
            SongEntry se = Items[e.Index] as SongEntry;

            // Library group header (aggregate library: 按歌手/按专辑, tap to collapse).
            if (se != null && se.IsGroupHeader)
            {
                // Headers use their own 4px/2px inset instead of CardOf, with square corners.
                Rectangle hr = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 2, e.Bounds.Width - 8, e.Bounds.Height - 4);
                bool hsel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                // When the header is the drag-hover target, the drop colours take precedence over
                // the selection colours.
                bool hDrop = (e.Index == dropTargetIdx);
                Color hfill = hDrop ? Color.FromArgb(90, 60, 90, 40) : (hsel ? Color.FromArgb(255, 62, 40, 20) : Color.FromArgb(255, 34, 34, 34));
                using (SolidBrush hb = new SolidBrush(hfill)) { g.FillRectangle(hb, hr); }
                using (Pen hp = new Pen(hDrop ? Theme.Ok : (hsel ? Theme.Accent : Color.FromArgb(80, 130, 160, 200)), hDrop ? 1.6f : 1f)) { g.DrawRectangle(hp, hr); }
                // The arrow shows LibraryGroups' collapsed state for this group name. The label
                // drawn comes from LibraryGroups.Show.
                string arrow = LibraryGroups.IsCollapsed(se.GroupName) ? "▸" : "▾";
                using (Font gf = Theme.FB(10f))
                {
                    TextRenderer.DrawText(g, arrow, gf, new Point(hr.X + 6, hr.Y + (hr.Height - 18) / 2), Theme.Accent2, TextFormatFlags.NoPadding);
                }
                string gShow = LibraryGroups.Show(se.GroupName);
                using (Font tf = Theme.FB(10f))
                {
                    TextRenderer.DrawText(g, gShow, tf, new Point(hr.X + 24, hr.Y + (hr.Height - 18) / 2), Color.FromArgb(240, 245, 252), TextFormatFlags.NoPadding);
                }
                using (Font cf = Theme.F(9f))
                {
                    string cs = se.GroupCount.ToString() + " 首";
                    // The count text is measured so it can be right-aligned 10px in from the bar's
                    // edge.
                    int countW = TextRenderer.MeasureText(g, cs, cf, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, cs, cf, new Point(hr.Right - countW - 10, hr.Y + (hr.Height - 16) / 2), Theme.Dim, TextFormatFlags.NoPadding);
                }
                // Header rows skip all of the card drawing below.
                return;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = CardOf(e.Bounds);
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool hot = (e.Index == hoverIndex);

            Color card = Theme.Card;
            if (hot) { card = Theme.Panel2; }
            // Selection is applied after hover, so a selected row keeps the selection tint even
            // while hovered.
            if (sel) { card = Theme.Blend(Theme.Card, Theme.Accent, Theme.SelTint); }
            Color border = sel ? Color.FromArgb(96, Theme.Accent) : (hot ? Theme.Line2 : Theme.Line);

            using (GraphicsPath gp = FlatBtn.Round(r, 14))
            {
                using (SolidBrush bg = new SolidBrush(card)) { g.FillPath(bg, gp); }
                using (Pen pe = new Pen(border, 1.0f)) { g.DrawPath(pe, gp); }
                // An extra Theme.Ok outline marks the row that is currently drag-hovered.
                if (e.Index == dropTargetIdx) { using (Pen pDrop = new Pen(Theme.Ok, 1.6f)) { g.DrawPath(pDrop, gp); } }
            }
            if (sel)
            {
                // Draws a 3px accent rail, starting 10px below the card's top and ending 10px
                // above its bottom.
                using (GraphicsPath rail = FlatBtn.Round(new Rectangle(r.X + 3, r.Y + 10, 3, r.Height - 20), 2))
                using (SolidBrush rb = new SolidBrush(Theme.Accent)) { g.FillPath(rb, rail); }
            }

            // New items are ({title, subtitle, badge}) records; legacy string items kept working too.
            string title = Convert.ToString(Items[e.Index]);
            // Items that are not SongEntry keep their string form as the title, with an empty
            // subtitle and badge.
            string sub = "";
            string badge = "";
            if (se != null) { title = se.Title; sub = se.Sub; badge = se.Badge; }
            Color bc = BadgeColor(badge);
            // The dot glyph stays ♪ for any badge not listed below.
            string dot = "♪";
            if (badge == "可演奏") { dot = "♪"; }
            else if (badge == "MIDI") { dot = "♬"; }
            else if (badge == "在线") { dot = "⌕"; }
            else if (badge == "已下载") { dot = "↓"; }
            // The cover is 48x48, 10px into the card and centred vertically; with a 64px card its
            // top is at r.Y + 8.
            Rectangle cov = new Rectangle(r.X + 10, r.Y + (r.Height - 48) / 2, 48, 48);
            Image artImg = CoverArt.For(se);
            if (artImg != null)
            {
                using (GraphicsPath cp = FlatBtn.Round(cov, 10))
                {
                    // State is saved before SetClip and restored afterwards, so the rounded clip
                    // does not affect later drawing.
                    GraphicsState st = g.Save();
                    g.SetClip(cp);
                    g.DrawImage(artImg, cov);
                    g.Restore(st);
                    using (Pen pCov = new Pen(Theme.Line, 1f)) { g.DrawPath(pCov, cp); }
                }
            }
            else
            {
                using (GraphicsPath cp = FlatBtn.Round(cov, 10))
                {
                    using (SolidBrush cb = new SolidBrush(Theme.Panel2)) { g.FillPath(cb, cp); }
                    using (Pen pc = new Pen(Theme.Line, 1f)) { g.DrawPath(pc, cp); }
                }
            }
            // The 18px type dot sits in the cover's bottom-right corner.
            Rectangle dotRect = new Rectangle(cov.Right - 18, cov.Bottom - 18, 18, 18);
            using (GraphicsPath dp = FlatBtn.Round(dotRect, 6))
            {
                // The fill uses a quarter of each channel of the badge colour. For example,
                // (56,200,210) gives (14,50,52).
                using (SolidBrush db = new SolidBrush(Color.FromArgb(bc.R / 4, bc.G / 4, bc.B / 4))) { g.FillPath(db, dp); }
                using (Pen dpn = new Pen(Color.FromArgb(150, bc), 1f)) { g.DrawPath(dpn, dp); }
            }
            using (Font df = Theme.F(8f))
            {
                TextRenderer.DrawText(g, dot, df, dotRect, bc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // Favourite (★) / wish (☆) chip on the cover's top-left corner;
            // a faint ☆ hint appears on hover when the song is unmarked.
            string mKey = SongMarks.KeyOf(se);
            // Favourite wins; wish is checked only when the song is not a favourite.
            bool mFav = SongMarks.IsFav(mKey);
            bool mWish = !mFav && SongMarks.IsWish(mKey);
            bool marked = mFav || mWish;
            if (marked)
            {
                Rectangle ms = MarkRect(e.Index);
                Color mc = mFav ? Theme.Accent : Theme.Heart;
                using (GraphicsPath mp = FlatBtn.Round(ms, ms.Height / 2))
                {
                    using (SolidBrush mb = new SolidBrush(mc)) { g.FillPath(mb, mp); }
                }
                using (Font mf = Theme.F(9f))
                {
                    TextRenderer.DrawText(g, mFav ? "★" : "☆", mf, ms, Color.FromArgb(26, 22, 8), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            else if (hot)
            {
                Rectangle ms = MarkRect(e.Index);
                using (GraphicsPath mp = FlatBtn.Round(ms, ms.Height / 2))
                {
                    using (SolidBrush mb = new SolidBrush(Color.FromArgb(160, Theme.Panel2))) { g.FillPath(mb, mp); }
                    using (Pen mpn = new Pen(Color.FromArgb(120, Theme.Line2), 1f)) { g.DrawPath(mpn, mp); }
                }
                using (Font mf = Theme.F(9f))
                {
                    TextRenderer.DrawText(g, "☆", mf, ms, Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }

            // The text column starts 70px into the card, to the right of the cover. 160px of the
            // card's width is held back, with at least 60 left; for example, a card 292px wide
            // gives avail 132.
            int tx = r.X + 70;
            float avail = r.Width - 160;
            if (avail < 60) { avail = 60; }
            string tag = (se == null) ? "" : se.SpeedTag;
            using (Font tagFont = Theme.F(8.5f))
            {
                using (Font f = Theme.FB(10f))
                {
                    int tagW = 0;
                    if (tag.Length > 0) { tagW = TextRenderer.MeasureText(g, tag, tagFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width; }
                    int availW = (int)avail;
                    // A speed tag shrinks the title width by the tag width plus 14, with a floor
                    // of 50. For example, avail 132 with a 40px tag gives 78.
                    if (tagW > 0) { availW = (int)avail - tagW - 14; if (availW < 50) { availW = 50; } }
                    bool cut = false;
                    // Drops one character at a time and measures again until the title fits,
                    // keeping at least 2 characters. An ellipsis is appended only if something was
                    // cut.
                    while (title.Length > 2 && TextRenderer.MeasureText(g, title, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width > availW) { title = title.Substring(0, title.Length - 1); cut = true; }
                    if (cut) { title = title + "…"; }
                    // The final title is measured again so the speed pill can start right after
                    // it.
                    int titleW = TextRenderer.MeasureText(g, title, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, title, f, new Rectangle(tx, r.Y + 10, titleW + 10, 20),
                        Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    if (tag.Length > 0)
                    {
                        // Speed pill — colored by SpeedGuard verdict.
                        Color so = (se == null) ? Theme.Muted : SpeedGuard.ColorOf(se.SpeedLevel);
                        // This measurement omits NoPadding, unlike tagW, so the pill's size
                        // includes TextRenderer's default padding.
                        Size ts = TextRenderer.MeasureText(g, tag, tagFont);
                        // The pill is 16px wider than the tag and starts 10px after the title.
                        Rectangle pill = new Rectangle(tx + titleW + 10, r.Y + 13, ts.Width + 16, 20);
                        using (GraphicsPath gp4 = FlatBtn.Round(pill, pill.Height / 2))
                        {
                            using (SolidBrush b1 = new SolidBrush(Color.FromArgb(28, so))) { g.FillPath(b1, gp4); }
                            using (Pen p1 = new Pen(Color.FromArgb(70, so), 1f)) { g.DrawPath(p1, gp4); }
                        }
                        TextRenderer.DrawText(g, tag, tagFont, pill, so, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            }
            // The subtitle line sits 33px below the card's top and is clipped with an ellipsis to
            // the avail width.
            if (sub.Length > 0)
            {
                using (Font f = Theme.F(8.5f))
                {
                    TextRenderer.DrawText(g, sub, f, new Rectangle(tx, r.Y + 33, (int)avail, 18),
                        Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }

            if (HasLike(e.Index))
            {
                // Cloud heart, read from the item's FromCloud record:
                // 已赞 → bright pink; liked by others → soft pink; never liked → muted,
                // so a 0-like card still shows the like affordance.
                SongEntry hse = Items[e.Index] as SongEntry;
                CloudItem lk = (hse == null) ? null : hse.FromCloud;
                Rectangle lrc = LikeRect(e.Index);
                // Mine selects the brightest colour and the 已赞 label. Otherwise a positive like
                // count gives the softer colour, and zero gives Theme.Muted.
                bool haveLike = (lk != null) && lk.Mine;
                int likes = (lk == null) ? 0 : lk.Likes;
                Color likeColor = haveLike ? Color.FromArgb(255, 96, 140)
                                     : (likes > 0 ? Color.FromArgb(214, 138, 160) : Theme.Muted);
                using (GraphicsPath lp = FlatBtn.Round(lrc, 11))
                {
                    // The fill uses a fifth of each channel of the heart colour, so it stays dark
                    // behind the text.
                    using (SolidBrush lb = new SolidBrush(Color.FromArgb(likeColor.R / 5, likeColor.G / 5, likeColor.B / 5))) { g.FillPath(lb, lp); }
                    using (Pen lpn = new Pen(Color.FromArgb(108, likeColor), 1f)) { g.DrawPath(lpn, lp); }
                }
                string likeText = haveLike ? "♥ 已赞" : "♥ 赞";
                using (Font lf = Theme.F(8.5f)) TextRenderer.DrawText(g, likeText, lf, lrc, likeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            if (badge.Length > 0)
            {
                SizeF bw;
                // Measured with GDI+ MeasureString, unlike the TextRenderer measurements used
                // elsewhere in this method.
                using (Font mf = Theme.F(8.5f)) bw = g.MeasureString(badge, mf);
                // The reserve keeps the badge clear of the right-edge buttons: 20px, plus 84 for
                // an action pill and 70 for a like button. For example, a 40px badge on a row with
                // a like button starts at r.Right - 130.
                int reserve = 20;
                if (HasAction(e.Index)) { reserve += 84; }
                if (HasLike(e.Index)) { reserve += 70; }
                // The pill is 14px wider than its text, 21px tall, and centred vertically in the
                // card.
                Rectangle pr = new Rectangle(r.Right - (int)bw.Width - reserve, r.Y + Math.Max(0, (r.Height - 21) / 2), (int)bw.Width + 14, 21);
                Color bbg = BadgeColor(badge);
                Color fbg = Color.FromArgb(bbg.R / 4, bbg.G / 4, bbg.B / 4);
                using (GraphicsPath bgpath = FlatBtn.Round(pr, pr.Height / 2))
                {
                    using (SolidBrush bb = new SolidBrush(fbg)) { g.FillPath(bb, bgpath); }
                    using (Pen bp = new Pen(Color.FromArgb(74, bbg), 1f)) { g.DrawPath(bp, bgpath); }
                }
                using (Font bf = Theme.F(8.5f))
                {
                    // The text uses the badge colour lightened by 0.35, so it reads against the
                    // darkened fill.
                    TextRenderer.DrawText(g, badge, bf, pr, Theme.Lighten(bbg, 0.35f),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
