/*
 * Renders a PDF page into a cached bitmap sized to the control and turns mouse, wheel and key
 * input into selections, previews and handler calls, with every position kept as a fraction 0..1
 * of the whole page. PageArea fits the shown part (whole page or table region) into the control,
 * and PageRectangle extends that area to the whole page. ToControl and ToFraction use that
 * rectangle to convert between fractions and control pixels. A left press chooses, in this order,
 * a comment under the pointer (move or resize), a snip (drag), or a new selection, and dragStart
 * marks the drag as under way until release. While the button is held, moves and resizes are shown
 * through preview copies (movedSnip, changedComment), and they reach the registered handlers only
 * on release; the viewer itself assigns nothing to project records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Dialogs;
using Licensing;
using PdfiumViewer;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    /// <summary>
    /// Shows one page of a PDF at a time, fitted to the control, rendered through PdfiumViewer.
    /// Dragging on the page selects a region (in fractions 0..1 of the page); the page's snips and
    /// comments are drawn over it. A click on a snip reports it, a double click asks to link it; a
    /// comment is edited by a double click, moved by dragging, resized from its lower right corner
    /// and deleted with the Delete key. ShowTable shows only a region with a table's grid and words.
    /// Dragging a snip moves its region (reported through the snip-move handlers, which
    /// re-capture the snip); a snip's menu goes to its cell, reviews it or removes its links.
    /// The snips and comments come from the Session's project, for the document whose stored
    /// file is the open path.
    /// </summary>
    internal sealed class PdfPageViewer : Control
    {
        /// <summary>
        /// Side, in control pixels, of the square handle drawn at a selected comment's lower right
        /// corner; a press inside that square starts a resize instead of a move.
        /// </summary>
        private const int HandleSize = 8;
        private readonly Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.White };
        private readonly Button previousButton = new Button { Text = "◀", Width = 36, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat };
        private readonly Button nextButton = new Button { Text = "▶", Width = 36, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat };
        private readonly Label pageLabel = new Label { Width = 90, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleCenter };
        private readonly CheckBox commentMode = new CheckBox { Text = "Comment", Appearance = Appearance.Button, AutoSize = true, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat };
        /// <summary>
        /// Handler lists are kept for the control's life and called in the order added; each call
        /// goes over a ToList copy, so a handler may register more handlers without breaking the
        /// loop.
        /// </summary>
        private readonly List<Action<Exception>> renderFailedHandlers = new List<Action<Exception>>();
        private readonly List<Action> selectionCompletedHandlers = new List<Action>();
        private readonly List<Action<string>> unlinkRequestedHandlers = new List<Action<string>>();
        private readonly List<Action<string>> commentEditHandlers = new List<Action<string>>();
        private readonly List<Action<string, RectangleF>> commentResizeHandlers = new List<Action<string, RectangleF>>();
        private readonly List<Action<string, RectangleF>> snipMoveHandlers = new List<Action<string, RectangleF>>();
        private readonly List<Action<string>> commentDeleteHandlers = new List<Action<string>>();
        private readonly List<Action<string>> snipClickedHandlers = new List<Action<string>>();
        private readonly List<Action<string>> reviewRequestedHandlers = new List<Action<string>>();
        /// <summary>
        /// One shared menu for every snip; menuSnipId holds the snip under the last right click and
        /// is what its items report.
        /// </summary>
        private readonly ContextMenuStrip snipMenu = new ContextMenuStrip();
        private string menuSnipId;
        /// <summary>
        /// Preview copy of the dragged snip at its new position, drawn in place of the stored snip;
        /// it stays null until the mouse moves, which lets OnMouseUp tell a click from a drag.
        /// </summary>
        private SnipRecord movedSnip;
        /// <summary>
        /// Set by a press on a snip, so OnMouseMove and OnMouseUp treat the drag as a snip move.
        /// </summary>
        private bool draggingSnip;
        private PdfDocument document;
        private string documentPath;
        /// <summary>
        /// One-based page number; GoToPage keeps it within 1..PageCount, and rendering and
        /// PageSizes use page - 1.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// Cached render of the current page; pageImageSize and pageImageNumber record what it was
        /// rendered for, so OnPaint renders again only when the size or the page changes.
        /// </summary>
        private Image pageImage;
        private Size pageImageSize;
        private int pageImageNumber;
        private RectangleF? selection;
        /// <summary>
        /// Page fraction where the left button went down; while it has a value a drag is in
        /// progress, and OnMouseMove and OnMouseUp do nothing without it.
        /// </summary>
        private PointF? dragStart;
        /// <summary>
        /// Only sets the colour the selection is drawn in.
        /// </summary>
        private SnipType? snipType;
        private string selectedSnipId;
        private string selectedCommentId;
        /// <summary>
        /// Preview copy of the selected comment while it is moved or resized; cleared on a page
        /// change, on a new press and after it is reported.
        /// </summary>
        private DocumentComment changedComment;
        private bool resizingComment;
        /// <summary>
        /// When set, only this region of the page is shown, the toolbar is hidden and editing,
        /// paging and the snip menu are off.
        /// </summary>
        private RectangleF? tableRegion;
        private TableData table;
        private bool? wordFilter;

        public PdfPageViewer()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(235, 235, 235);
            DoubleBuffered = true;
            // ResizeRedraw refits and repaints the page whenever the control changes size;
            // Selectable lets Focus in OnMouseDown succeed, so Delete and paging keys reach
            // OnKeyDown.
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            previousButton.Click += (_, _) => GoToPage(page - 1);
            nextButton.Click += (_, _) => GoToPage(page + 1);
            // Docked controls are laid out starting from the last one in the collection, so this
            // order puts the previous button leftmost, then the next button and the page label,
            // with Comment on the right.
            toolbar.Controls.AddRange(new Control[] { commentMode, pageLabel, nextButton, previousButton });
            Controls.Add(toolbar);
            // Each item reports the snip that was under the right click; Raise ignores a null id.
            snipMenu.Items.Add(App.Strings.StringTable.GoToCellMenu(), null, (_, _) => Raise(snipClickedHandlers, menuSnipId));
            snipMenu.Items.Add(App.Strings.StringTable.ReviewMenu(), null, (_, _) => Raise(reviewRequestedHandlers, menuSnipId));
            snipMenu.Items.Add(App.Strings.StringTable.RemoveLinkMenu(), null, (_, _) => Raise(unlinkRequestedHandlers, menuSnipId));
            // With no document open this leaves the page label empty and disables both buttons.
            UpdateToolbar();
        }

        /// <summary>The workbook's project session whose snips and comments are drawn.</summary>
        public WorkbookTracker Session { get; set; }

        /// <summary>True while the snip tool is off: dragging then selects nothing.</summary>
        public bool Suspended { get; set; }

        public void SetSnipType(SnipType? type)
        {
            // Used only for the selection's colour; with null the selection is drawn in the brand
            // green.
            snipType = type;
            Invalidate();
        }

        public bool IsCommentMode() => commentMode.Checked;

        /// <summary>
        /// Loads a PDF and shows its first page, closing whatever was open before.
        /// </summary>
        public void OpenDocument(string path)
        {
            // Opening the path already open (compared without case) changes nothing, so the page,
            // selection and marked snip are kept.
            if (document != null && string.Equals(documentPath, path, StringComparison.OrdinalIgnoreCase)) return;
            Reset();
            try
            {
                document = PdfDocument.Load(path);
                documentPath = path;
            }
            catch (Exception ex)
            {
                // After Reset the document stays null on failure, so GoToPage and OnPaint do
                // nothing and the viewer stays empty.
                ReportRenderFailed(ex);
                return;
            }

            GoToPage(1);
        }

        /// <summary>
        /// When the load fails, GoToPage returns at once because no document is open.
        /// </summary>
        public void OpenAndGoToPage(string path, int pageNumber)
        {
            OpenDocument(path);
            GoToPage(pageNumber);
        }

        /// <summary>Closes the document and clears the selection, the table and the page.</summary>
        public void Reset()
        {
            // Besides the document this drops the cached image, so the next paint renders anew;
            // clearing tableRegion also brings the toolbar back through UpdateToolbar.
            document?.Dispose();
            document = null;
            documentPath = null;
            page = 1;
            DropPageImage();
            selection = null;
            selectedSnipId = null;
            selectedCommentId = null;
            tableRegion = null;
            table = null;
            UpdateToolbar();
            Invalidate();
        }

        /// <summary>The open PDF's path; null when none is open.</summary>
        public string CurrentDocumentId() => documentPath;

        public int CurrentPage() => page;

        public bool HasSelection() => selection.HasValue;

        /// <summary>The selected region in fractions 0..1 of the page; empty without a selection.</summary>
        public RectangleF GetSelection() => selection ?? RectangleF.Empty;

        public void ClearSelection()
        {
            selection = null;
            Invalidate();
        }

        /// <summary>Selects a region (fractions 0..1 of the page), as a drag would.</summary>
        public void SetSelection(RectangleF region)
        {
            // The region is stored as given and drawn on the next paint; no handler is called.
            selection = region;
            Invalidate();
        }

        /// <summary>Opens the document, goes to the snip's page and marks the snip.</summary>
        public void SelectSnip(string path, SnipRecord snip)
        {
            OpenDocument(path);
            // Set before GoToPage so the repaint it triggers already draws this snip with the
            // thicker 3 pixel pen.
            selectedSnipId = snip.Id;
            GoToPage(snip.PageNumber);
        }

        /// <summary>Shows only the region of the page, with the table's grid over it.</summary>
        public void ShowTable(int pageNumber, RectangleF region, TableData tableData)
        {
            // Set before GoToPage so UpdateToolbar hides the toolbar and PageArea fits only this
            // region into the control.
            tableRegion = region;
            table = tableData;
            GoToPage(pageNumber);
        }

        /// <summary>What the table view draws: null the grid and the words, true only the grid, false only the words.</summary>
        public void SetWordFilter(bool? filter)
        {
            wordFilter = filter;
            Invalidate();
        }

        /// <summary>
        /// The box a comment needs: the given box (fractions of the page) made tall enough for the
        /// text at the font size, as CommentRenderer draws it, and kept on the page.
        /// </summary>
        public RectangleF DocumentTextBoxRectangle(RectangleF bounds, string text, double fontSize)
        {
            // Page size in PDF units of the current page, or a fixed fallback when no page is
            // available.
            SizeF pageSize = document != null && page <= document.PageCount ? document.PageSizes[page - 1] : new SizeF(595, 842);
            const int referenceWidth = 1000;
            // Text is measured at a reference width of 1000 pixels, with the height following the
            // page's aspect; for a 595 by 842 page that is about 1415 pixels.
            float referenceHeight = referenceWidth * pageSize.Height / pageSize.Width;
            // Padding is 0.6% of the reference width, 6 pixels, on each side.
            float padding = Math.Max(1, referenceWidth * 0.006f);
            // Width available to the text, e.g. a box 0.3 of the page wide gives 300 - 12 = 288
            // pixels.
            float width = Math.Max(1, bounds.Width * referenceWidth - 2 * padding);
            // A screen graphics from a null window handle is used only to measure the string; the
            // font is sized in pixels for the reference width.
            using (var font = new Font(App.Strings.StringTable.LookupString64(), CommentRenderer.ToFontSize(referenceWidth, fontSize), FontStyle.Regular, GraphicsUnit.Pixel))
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Measured height plus padding, turned back into a page fraction, e.g. 40 + 12 =
                // 52 pixels on a 1415 pixel page is about 0.037.
                float needed = (graphics.MeasureString(text ?? string.Empty, font, (int)width).Height + 2 * padding) / referenceHeight;
                // The box only grows, never shrinks, and its bottom stays on the page: with Y at
                // 0.98 the height is at most 0.02, whatever the text needs.
                float height = Math.Min(Math.Max(bounds.Height, needed), 1 - bounds.Y);
                return new RectangleF(bounds.X, bounds.Y, bounds.Width, height);
            }
        }

        /// <summary>
        /// Each Add method only appends to its list; nothing is called until the matching event
        /// happens.
        /// </summary>
        public void AddRenderFailedHandler(Action<Exception> handler) => renderFailedHandlers.Add(handler);

        /// <summary>Called when the mouse is released after selecting a region.</summary>
        public void AddSelectionCompletedHandler(Action handler) => selectionCompletedHandlers.Add(handler);

        public void AddUnlinkRequestedHandler(Action<string> handler) => unlinkRequestedHandlers.Add(handler);

        public void AddCommentEditHandler(Action<string> handler) => commentEditHandlers.Add(handler);

        public void AddCommentResizeHandler(Action<string, RectangleF> handler) => commentResizeHandlers.Add(handler);

        public void AddSnipMoveHandler(Action<string, RectangleF> handler) => snipMoveHandlers.Add(handler);

        public void AddCommentDeleteHandler(Action<string> handler) => commentDeleteHandlers.Add(handler);

        public void AddSnipClickedHandler(Action<string> handler) => snipClickedHandlers.Add(handler);

        /// <summary>Called with a snip's id when its review is asked for from the snip's menu.</summary>
        public void AddReviewRequestedHandler(Action<string> handler) => reviewRequestedHandlers.Add(handler);

        /// <summary>
        /// A null id calls no handler, so a menu item without a snip under it, or a click with no
        /// marked snip, does nothing.
        /// </summary>
        private static void Raise(List<Action<string>> handlers, string id)
        {
            if (id == null) return;
            foreach (var handler in handlers.ToList()) handler(id);
        }

        private void GoToPage(int pageNumber)
        {
            if (document == null) return;
            // Out-of-range numbers stop at the ends: on a 10 page document 0 gives 1 and 12 gives
            // 10, so paging past either end stays put.
            page = Math.Max(1, Math.Min(document.PageCount, pageNumber));
            // The comment preview belongs to the page being left.
            changedComment = null;
            UpdateToolbar();
            Invalidate();
        }

        private void UpdateToolbar()
        {
            pageLabel.Text = document == null ? string.Empty : page + " / " + document.PageCount;
            previousButton.Enabled = document != null && page > 1;
            nextButton.Enabled = document != null && page < document.PageCount;
            // Hiding the toolbar in table view also gives its height to the page, since PageArea
            // checks toolbar.Visible.
            toolbar.Visible = !tableRegion.HasValue;
        }

        private void ReportRenderFailed(Exception ex)
        {
            foreach (var handler in renderFailedHandlers.ToList()) handler(ex);
        }

        private void DropPageImage()
        {
            pageImage?.Dispose();
            pageImage = null;
        }

        /// <summary>The part of the page shown: all of it, or the table's region.</summary>
        private RectangleF Shown => tableRegion ?? new RectangleF(0, 0, 1, 1);

        /// <summary>Where the shown part lies in the control, fitted and centred.</summary>
        private Rectangle PageArea()
        {
            if (document == null) return Rectangle.Empty;
            // Page size in PDF units; only its proportions and its scale to the room matter here.
            SizeF size = document.PageSizes[page - 1];
            RectangleF shown = Shown;
            float width = size.Width * shown.Width, height = size.Height * shown.Height;
            int top = toolbar.Visible ? toolbar.Height : 0;
            // Room for the page is the client area under the toolbar with an 8 pixel margin on
            // each side, at least 1 pixel each way.
            var room = new Rectangle(8, top + 8, Math.Max(1, ClientSize.Width - 16), Math.Max(1, ClientSize.Height - top - 16));
            // One scale for both directions, the smaller fit, keeps the aspect: a 600 by 800 part
            // in 400 by 600 room scales by 0.667 to 400 by 533, centred with 33 pixels above.
            float scale = Math.Min(room.Width / width, room.Height / height);
            int w = Math.Max(1, (int)(width * scale)), h = Math.Max(1, (int)(height * scale));
            return new Rectangle(room.X + (room.Width - w) / 2, room.Y + (room.Height - h) / 2, w, h);
        }

        /// <summary>The whole page's rectangle in control pixels (beyond the control in table view).</summary>
        private RectangleF PageRectangle()
        {
            Rectangle area = PageArea();
            RectangleF shown = Shown;
            // Dividing by the shown fraction gives the whole page's size; e.g. a region at X 0.25
            // and 0.5 wide, shown 400 pixels wide from x 100, gives an 800 pixel page starting at
            // x -100.
            float width = area.Width / shown.Width, height = area.Height / shown.Height;
            return new RectangleF(area.X - shown.X * width, area.Y - shown.Y * height, width, height);
        }

        private RectangleF ToControl(RectangleF fraction)
        {
            RectangleF pageRect = PageRectangle();
            // Because the whole page rectangle is used, the same fractions work in the full view
            // and in table view.
            return new RectangleF(pageRect.X + fraction.X * pageRect.Width, pageRect.Y + fraction.Y * pageRect.Height, fraction.Width * pageRect.Width, fraction.Height * pageRect.Height);
        }

        private PointF ToFraction(Point point)
        {
            RectangleF pageRect = PageRectangle();
            // Results are clamped into 0..1, so a drag that leaves the page keeps to its edges.
            return new PointF(Clamp((point.X - pageRect.X) / pageRect.Width), Clamp((point.Y - pageRect.Y) / pageRect.Height));
        }

        private static float Clamp(float value) => Math.Max(0, Math.Min(1, value));

        private DocumentRecord OpenRecord()
        {
            // Looked up again on each call; nothing about the project is cached in the viewer.
            ProjectState project = Session?.State();
            if (project == null || documentPath == null) return null;
            return project.Documents.FirstOrDefault(d =>
            {
                // Full paths resolve relative parts before the case-insensitive compare; a
                // document whose path lookup throws InvalidOperationException is treated as no
                // match.
                try { return string.Equals(Path.GetFullPath(Session.Archive().GetDocumentPath(d)), Path.GetFullPath(documentPath), StringComparison.OrdinalIgnoreCase); }
                catch (InvalidOperationException) { return false; }
            });
        }

        private IEnumerable<SnipRecord> PageSnips(DocumentRecord record)
        {
            ProjectState project = Session?.State();
            if (project == null || record == null) return Enumerable.Empty<SnipRecord>();
            // Deferred query over the project's snips, filtered to the open document and the
            // current page.
            return project.Snips.Where(s => s.DocumentId == record.Id && s.PageNumber == page);
        }

        /// <summary>
        /// Snip and comment positions are stored as doubles in page fractions; drawing and hit
        /// tests need them as floats.
        /// </summary>
        private static RectangleF Box(SnipRecord snip) => new RectangleF((float)snip.X, (float)snip.Y, (float)snip.Width, (float)snip.Height);

        private static RectangleF Box(DocumentComment comment) => new RectangleF((float)comment.X, (float)comment.Y, (float)comment.Width, (float)comment.Height);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Without a document only the background is painted.
            if (document == null) return;
            Rectangle area = PageArea();
            RectangleF pageRect = PageRectangle();
            // The whole page is rendered at its displayed size, rounded up to whole pixels; in
            // table view that is larger than the control and the clip cuts it down.
            Size pageSize = new Size((int)Math.Ceiling(pageRect.Width), (int)Math.Ceiling(pageRect.Height));
            try
            {
                // Repaints for mouse moves and selections reuse the cached bitmap; only a new size
                // or page renders again.
                if (pageImage == null || pageImageSize != pageSize || pageImageNumber != page)
                {
                    DropPageImage();
                    // PdfiumViewer takes a zero-based page index; annotations are included in the
                    // bitmap.
                    pageImage = document.Render(page - 1, pageSize.Width, pageSize.Height, 96f, 96f, PdfRenderFlags.Annotations);
                    pageImageSize = pageSize;
                    pageImageNumber = page;
                }
            }
            catch (Exception ex)
            {
                DropPageImage();
                // Reset closes the document, so later paints stop at the null check instead of
                // failing again before the handlers are told.
                Reset();
                ReportRenderFailed(ex);
                return;
            }

            Graphics g = e.Graphics;
            // In table view the clip keeps everything drawn to the region's area.
            g.SetClip(area);
            g.DrawImage(pageImage, (int)pageRect.X, (int)pageRect.Y, pageSize.Width, pageSize.Height);
            var state = g.Save();
            // Comments are drawn with the page image's top-left as origin and its pixel size;
            // Restore removes that offset before the snips, which are placed in control pixels.
            g.TranslateTransform((int)pageRect.X, (int)pageRect.Y);
            DocumentRecord record = OpenRecord();
            CommentRenderer.DrawComments(g, pageSize, record, page, changedComment);
            g.Restore(state);

            foreach (SnipRecord snip in PageSnips(record))
            {
                Color color = IconFactory.RecordColor(snip);
                using (var pen = new Pen(color, snip.Id == selectedSnipId ? 3 : 1.5f))
                {
                    // The snip being dragged is drawn at its preview position, not its stored one.
                    RectangleF box = ToControl(movedSnip != null && movedSnip.Id == snip.Id ? Box(movedSnip) : Box(snip));
                    g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                }
            }

            if (record != null && selectedCommentId != null)
            {
                // The preview, when there is one, stands in for the stored comment, so the outline
                // and handle follow a drag.
                DocumentComment comment = changedComment ?? record.Comments.FirstOrDefault(c => c.Id == selectedCommentId && c.PageNumber == page);
                if (comment != null)
                {
                    RectangleF box = ToControl(Box(comment));
                    using (var pen = new Pen(Color.DodgerBlue, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    g.FillRectangle(Brushes.DodgerBlue, box.Right - HandleSize, box.Bottom - HandleSize, HandleSize, HandleSize);
                }
            }

            if (table != null && tableRegion.HasValue) DrawTable(g);

            // Drawn last so the translucent selection (alpha 40) lies over snips, comments and the
            // table grid.
            if (selection.HasValue)
            {
                Color color = snipType.HasValue ? IconFactory.SnipTypeColor(snipType.Value) : IconFactory.BrandGreen;
                RectangleF box = ToControl(selection.Value);
                using (var fill = new SolidBrush(Color.FromArgb(40, color)))
                using (var pen = new Pen(color, 2))
                {
                    g.FillRectangle(fill, box);
                    g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                }
            }
        }

        private void DrawTable(Graphics g)
        {
            RectangleF region = tableRegion.Value;
            // Maps a point given in fractions of the table region to control pixels, e.g. x 0.5 in
            // a region at X 0.2 and 0.5 wide is page fraction 0.45.
            Func<double, double, RectangleF> inRegion = (x, y) => ToControl(new RectangleF(region.X + (float)x * region.Width, region.Y + (float)y * region.Height, 0, 0));
            // A null filter passes both this test and the next, so the grid and the words are both
            // drawn; true draws only the grid, false only the words.
            if (wordFilter != false)
            {
                using (var pen = new Pen(IconFactory.BrandGreen, 1.5f))
                {
                    // Column and row edges are used as fractions of the region and drawn across
                    // its full height or width.
                    foreach (double x in table.ColumnEdges()) g.DrawLine(pen, inRegion(x, 0).Location, inRegion(x, 1).Location);
                    foreach (double y in table.RowEdges()) g.DrawLine(pen, inRegion(0, y).Location, inRegion(1, y).Location);
                }
            }

            if (wordFilter != true)
            {
                using (var pen = new Pen(Color.FromArgb(160, Color.DodgerBlue), 1))
                {
                    foreach (CellInfo cell in table.BuildCells(table.Words))
                    {
                        if (string.IsNullOrWhiteSpace(cell.Text)) continue;
                        PointF a = inRegion(cell.Left, cell.Top).Location, b = inRegion(cell.Right, cell.Bottom).Location;
                        // Each non-empty cell is outlined 2 pixels inside its bounds, at least 1
                        // pixel wide and high.
                        g.DrawRectangle(pen, a.X + 2, a.Y + 2, Math.Max(1, b.X - a.X - 4), Math.Max(1, b.Y - a.Y - 4));
                    }
                }
            }
        }

        private DocumentComment CommentAt(DocumentRecord record, PointF point)
        {
            // Where comments overlap, the last matching one in the record's list is taken;
            // comments on other pages never match.
            return record?.Comments.LastOrDefault(c => c.PageNumber == page && Box(c).Contains(point));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken so Delete and the paging keys go to this control.
            Focus();
            // Only the left button edits, and never in table view.
            if (document == null || e.Button != MouseButtons.Left || tableRegion.HasValue) return;
            PointF point = ToFraction(e.Location);
            DocumentRecord record = OpenRecord();
            DocumentComment comment = CommentAt(record, point);
            if (comment != null)
            {
                selectedCommentId = comment.Id;
                RectangleF box = ToControl(Box(comment));
                // The press is already inside the box; it resizes only within HandleSize pixels of
                // the lower right corner.
                resizingComment = e.X >= box.Right - HandleSize && e.Y >= box.Bottom - HandleSize;
                draggingSnip = false;
                changedComment = null;
                dragStart = point;
                Invalidate();
                return;
            }

            selectedCommentId = null;
            // A comment under the pointer wins over a snip; among overlapping snips the last one
            // in the list is taken.
            SnipRecord snip = PageSnips(record).LastOrDefault(s => Box(s).Contains(point));
            if (snip != null)
            {
                selectedSnipId = snip.Id;
                // No preview yet, so releasing without moving counts as a click on the snip.
                movedSnip = null;
                draggingSnip = true;
                dragStart = point;
                Invalidate();
                return;
            }

            // While suspended, comments and snips still respond; only a new selection is blocked.
            if (Suspended) return;
            draggingSnip = false;
            dragStart = point;
            // The old selection disappears at the press, before the new drag shapes one.
            selection = null;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragStart.HasValue) return;
            PointF point = ToFraction(e.Location);
            PointF start = dragStart.Value;
            // The stored snip is read again on each move, so its new place is its stored position
            // plus the whole offset since the press, not a sum of small steps.
            SnipRecord dragged = draggingSnip ? PageSnips(OpenRecord()).FirstOrDefault(s => s.Id == selectedSnipId) : null;
            if (draggingSnip)
            {
                if (dragged == null) return;
                // Position is clamped so the snip stays on the page, e.g. a snip 0.3 wide can
                // start anywhere from 0 to 0.7.
                movedSnip = new SnipRecord
                {
                    Id = dragged.Id, Type = dragged.Type, SourceType = dragged.SourceType, Comment = dragged.Comment, Width = dragged.Width, Height = dragged.Height,
                    X = Clamp((float)dragged.X + point.X - start.X, 0, 1 - (float)dragged.Width),
                    Y = Clamp((float)dragged.Y + point.Y - start.Y, 0, 1 - (float)dragged.Height)
                };
            }
            else if (selectedCommentId != null)
            {
                // The stored comment is the base for every move, so the preview never drifts from
                // accumulated steps.
                DocumentComment stored = OpenRecord()?.Comments.FirstOrDefault(c => c.Id == selectedCommentId);
                if (stored == null) return;
                float dx = point.X - start.X, dy = point.Y - start.Y;
                // A resize keeps the top-left corner and limits size to at least 0.02 by 0.01 and
                // at most the page edge: X 0.6, width 0.2 and a drag of 0.3 gives width 0.4.
                changedComment = new DocumentComment
                {
                    Id = stored.Id, PageNumber = stored.PageNumber, Text = stored.Text, FontSize = stored.FontSize,
                    X = resizingComment ? stored.X : Clamp((float)stored.X + dx, 0, 1 - (float)stored.Width),
                    Y = resizingComment ? stored.Y : Clamp((float)stored.Y + dy, 0, 1 - (float)stored.Height),
                    Width = resizingComment ? Clamp((float)stored.Width + dx, 0.02f, 1 - (float)stored.X) : stored.Width,
                    Height = resizingComment ? Clamp((float)stored.Height + dy, 0.01f, 1 - (float)stored.Y) : stored.Height
                };
            }
            else
            {
                // Built from the smaller and larger of each coordinate, so dragging up or left
                // still yields a positive size.
                selection = RectangleF.FromLTRB(Math.Min(start.X, point.X), Math.Min(start.Y, point.Y), Math.Max(start.X, point.X), Math.Max(start.Y, point.Y));
            }

            Invalidate();
        }

        private static float Clamp(float value, float minimum, float maximum) => Math.Max(minimum, Math.Min(maximum, value));

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A release with no press in this control, or after a press that started nothing, is
            // ignored.
            if (!dragStart.HasValue) return;
            dragStart = null;
            // A comment press with no movement leaves changedComment null, so nothing is reported
            // and the comment simply stays selected.
            if (selectedCommentId != null)
            {
                DocumentComment changed = changedComment;
                if (changed == null) return;
                foreach (var handler in commentResizeHandlers.ToList()) handler(changed.Id, Box(changed));
                // The preview is dropped after the handlers run, so the next paint shows the
                // stored comment as they left it.
                changedComment = null;
                Invalidate();
                return;
            }

            if (draggingSnip)
            {
                draggingSnip = false;
                SnipRecord moved = movedSnip;
                movedSnip = null;
                Invalidate();
                // A click without a drag reports the snip; a drag re-captures its new region.
                if (moved == null) Raise(snipClickedHandlers, selectedSnipId);
                else foreach (var handler in snipMoveHandlers.ToList()) handler(moved.Id, Box(moved));
                return;
            }

            // A click without a drag selects nothing.
            if (selection.HasValue && (selection.Value.Width < 0.002f || selection.Value.Height < 0.002f)) selection = null;
            Invalidate();
            // Handlers hear only about selections that passed the size check above.
            if (selection.HasValue)
            {
                foreach (var handler in selectionCompletedHandlers.ToList()) handler();
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Only comments react to a double click; on a snip or empty page nothing is reported
            // here.
            if (document == null || tableRegion.HasValue) return;
            PointF point = ToFraction(e.Location);
            DocumentRecord record = OpenRecord();
            DocumentComment comment = CommentAt(record, point);
            if (comment != null)
            {
                foreach (var handler in commentEditHandlers.ToList()) handler(comment.Id);
                return;
            }

        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A right click on a snip opens its menu even while Suspended; OnMouseDown ignores the
            // right button, so no selection or drag is touched.
            if (document == null || e.Button != MouseButtons.Right || tableRegion.HasValue) return;
            PointF point = ToFraction(e.Location);
            SnipRecord snip = PageSnips(OpenRecord()).LastOrDefault(s => Box(s).Contains(point));
            if (snip == null) return;
            menuSnipId = snip.Id;
            snipMenu.Show(this, e.Location);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves one page whatever its delta: toward the user (negative) goes
            // forward, away goes back.
            if (!tableRegion.HasValue) GoToPage(page + (e.Delta < 0 ? 1 : -1));
        }

        /// <summary>
        /// Marks Delete as an input key so this control receives it in OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => keyData == Keys.Delete || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Delete && selectedCommentId != null)
            {
                string id = selectedCommentId;
                // Cleared before the handlers run, so a second Delete does nothing even if the
                // comment is still stored.
                selectedCommentId = null;
                foreach (var handler in commentDeleteHandlers.ToList()) handler(id);
            }
            else if (e.KeyCode == Keys.PageDown && !tableRegion.HasValue) GoToPage(page + 1);
            else if (e.KeyCode == Keys.PageUp && !tableRegion.HasValue) GoToPage(page - 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DropPageImage();
                document?.Dispose();
                document = null;
                // The menu was never added to Controls, so it is freed here; the toolbar and its
                // buttons go with the base dispose as child controls.
                snipMenu.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
