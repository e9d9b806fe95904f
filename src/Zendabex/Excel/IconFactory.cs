/*
 * Builds the add-in's drawn imagery and small styled controls with GDI+ and Windows Forms: combo
 * box wrapper panels, flat buttons with glyphs, accent and tint colours for snip records, and
 * vector icons drawn from code instead of image resources. Icons are chosen by comparing a name
 * string against entries from StringTable. DrawIcon works on a 32-unit grid and RenderGlyph on a
 * 24-unit grid; both scale to the requested pixel size. DrawIcon hands any name it does not
 * recognise to RenderGlyph, and RenderIconAt draws DrawIcon at four times the target size and then
 * downsamples it. Every bitmap returned is newly created, so the caller must dispose it;
 * CreateButton and the combo wrapper do this by hooking Disposed.
 */
using Zendabex.Core.Models;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;

namespace ZendaBex.Excel
{
    /// <summary>
    /// The class holds no state except read-only colour fields, so its methods need no setup and no
    /// particular call order.
    /// </summary>
    internal static class IconFactory
    {
        /// <summary>
        /// BrandGreen colours the combo wrapper's placeholder text and glyph, and RecordColor
        /// returns it when the record is null.
        /// </summary>
        public static readonly Color BrandGreen = Color.FromArgb(0x0f, 0x6b, 0x46);
        public static readonly Color BrandGreenLight = Color.FromArgb(0x27, 0xa6, 0x68);
        /// <summary>
        /// PressedTint and HoverBackground become a CreateButton button's flat mouse-down and
        /// mouse-over backgrounds.
        /// </summary>
        public static readonly Color PressedTint = Color.FromArgb(0xe8, 0xf5, 0xed);
        public static readonly Color TextDark = Color.FromArgb(0x1f, 0x29, 0x37);
        public static readonly Color TextMuted = Color.FromArgb(0x61, 0x6b, 0x74);
        public static readonly Color HoverBackground = Color.FromArgb(0xf7, 0xf9, 0xf7);
        /// <summary>
        /// The wrapper panel's Paint handler uses this colour for its one-pixel outline.
        /// </summary>
        public static readonly Color BorderColor = Color.FromArgb(0xe0, 0xe5, 0xe2);
        /// <summary>
        /// SnipTypeColor returns these two fixed colours for Validation and Exception, so palette
        /// settings never change them.
        /// </summary>
        public static readonly Color SuccessGreen = Color.FromArgb(0x22, 0xc5, 0x5e);
        public static readonly Color DangerRed = Color.FromArgb(0xdc, 0x26, 0x26);

        /// <summary>
        /// The same table string is both the placeholder text and the glyph name; the middle
        /// argument becomes the panel's Name.
        /// </summary>
        public static TableLayoutPanel WrapCategoryComboBox(ComboBox select) => WrapComboBox(select, StringTable.clu(), StringTable.cpl(), StringTable.clu());

        public static TableLayoutPanel WrapDocumentComboBox(ComboBox select) => WrapComboBox(select, StringTable.clv(), StringTable.cpm(), StringTable.clv());

        /// <summary>
        /// Puts a caller-owned ComboBox into a white three-column panel with a glyph and a label in
        /// front of it, and restyles the ComboBox itself. The returned panel owns the glyph bitmap
        /// through the PictureBox. After the call the ComboBox's parent is the panel, so the caller
        /// should add the panel to its form, not the ComboBox.
        /// </summary>
        private static TableLayoutPanel WrapComboBox(
            ComboBox select,
            string placeholder,
            string boxName,
            string iconName)
        {
            var placeholderLabel = new Label
            {
                Text = placeholder,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                ForeColor = BrandGreen,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 6, 0)
            };
            // The glyph is rendered at 18 px and centred in a 20x22 box without scaling, which
            // leaves one pixel of slack on each side horizontally and two vertically.
            var icon = new PictureBox
            {
                Image = RenderGlyph(iconName, 18, BrandGreen),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Width = 20,
                Height = 22,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 4, 0)
            };
            // RenderGlyph made this bitmap for this PictureBox only, so it is released when the
            // PictureBox is disposed and not left to the finalizer.
            icon.Disposed += (_, __) => icon.Image?.Dispose();
            var box = new TableLayoutPanel
            {
                Name = boxName,
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(6, 4, 4, 4),
                BackColor = Color.White
            };
            // The first two columns size to the glyph and the label, and the 100% column gives all
            // remaining width to the ComboBox, which is docked to fill.
            box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // These assignments change the caller's control in place, overwriting any Dock,
            // Margin, FlatStyle or colours it had before.
            select.Dock = DockStyle.Fill;
            select.Margin = Padding.Empty;
            select.FlatStyle = FlatStyle.Flat;
            select.BackColor = Color.White;
            select.ForeColor = TextDark;
            select.Cursor = Cursors.Hand;

            // The glyph and the label are not part of the ComboBox, so clicks on them are routed
            // here to open the list. The Enabled check keeps a disabled list closed, and focusing
            // first gives the dropped-down list keyboard focus.
            void Open()
            {
                if (!select.Enabled) return;
                select.Focus();
                select.DroppedDown = true;
            }

            // The column indices match the order of ColumnStyles above: glyph in column 0, label
            // in column 1, ComboBox in column 2.
            box.Controls.Add(icon, 0, 0);
            box.Controls.Add(placeholderLabel, 1, 0);
            box.Controls.Add(select, 2, 0);
            placeholderLabel.Click += (_, __) => Open();
            icon.Click += (_, __) => Open();
            // The border is drawn on every paint because the panel has no border style of its own.
            // One is subtracted from width and height so the right and bottom edges fall inside
            // the client area. Math.Max keeps the rectangle from going negative while the panel is
            // zero-sized during layout.
            box.Paint += (_, e) =>
            {
                using (var p = new Pen(BorderColor))
                    e.Graphics.DrawRectangle(p, 0, 0, Math.Max(0, box.Width - 1), Math.Max(0, box.Height - 1));
            };
            return box;
        }

        /// <summary>
        /// Returns the accent colour for a snip type. Most colours come from the settings palette,
        /// so they can change at run time. Validation and Exception always use the fixed brand
        /// colours. Unlisted types, Text included, get the palette's default colour.
        /// </summary>
        public static Color SnipTypeColor(SnipType type)
        {
            // The palette is read again on every call, so a changed setting shows up the next time
            // a colour is asked for, with no cached value to refresh.
            var palette = AppSettings.Palette();
            switch (type)
            {
                case SnipType.Number:
                    return palette.NumberColor();
                case SnipType.Date:
                    return palette.DateColor();
                case SnipType.Sum:
                    return palette.SumColor();
                case SnipType.Table:
                    return palette.TableColor();
                case SnipType.Validation:
                    return SuccessGreen;
                case SnipType.Exception:
                    return DangerRed;
                default:
                    return palette.TextColor();
            }
        }

        /// <summary>
        /// Picks the accent colour for one record in priority order: a null record gets BrandGreen;
        /// a comment starting with either marker prefix (ignoring case) gets the palette's
        /// marked-comment colour; otherwise the colour comes from the record's snip type.
        /// </summary>
        public static Color RecordColor(SnipRecord snip)
        {
            if (snip == null) return BrandGreen;
            // IsNullOrWhiteSpace runs first, so a null Comment never reaches StartsWith, and a
            // blank comment falls through to the type colour.
            if (!string.IsNullOrWhiteSpace(snip.Comment) &&
                (snip.Comment.StartsWith(StringTable.cpn(), StringComparison.OrdinalIgnoreCase) ||
                 snip.Comment.StartsWith(StringTable.cpo(), StringComparison.OrdinalIgnoreCase)))
                return AppSettings.Palette().MarkedCommentColor();
            // SourceType is nullable and wins whenever it is set; Type is used only when
            // SourceType is null.
            return SnipTypeColor(snip.SourceType ?? snip.Type);
        }

        /// <summary>
        /// Text and any unlisted type share the same label.
        /// </summary>
        public static string SnipTypeLabel(SnipType type)
        {
            switch (type)
            {
                case SnipType.Text:
                    return StringTable.cpp();
                case SnipType.Number:
                    return StringTable.cpq();
                case SnipType.Date:
                    return StringTable.cpr();
                case SnipType.Sum:
                    return StringTable.cps();
                case SnipType.Table:
                    return StringTable.cpt();
                case SnipType.Validation:
                    return StringTable.cpu();
                case SnipType.Exception:
                    return StringTable.cpv();
                default:
                    return StringTable.cpp();
            }
        }

        /// <summary>
        /// Tints are derived from the accent colour on each call, so palette changes carry over to
        /// the tint with nothing to keep in step.
        /// </summary>
        public static Color SnipTypeTintColor(SnipType type)
        {
            return Wash(SnipTypeColor(type));
        }

        /// <summary>
        /// A null record gives the wash of BrandGreen, and a marked comment gives the wash of the
        /// marked-comment colour.
        /// </summary>
        public static Color RecordTintColor(SnipRecord snip)
        {
            return Wash(RecordColor(snip));
        }

        /// <summary>
        /// Moves each channel 86% of the way toward white, keeping 14% of its distance from 255.
        /// For BrandGreen (15,107,70): R = 255 - 240*0.14 = 221.4, rounded to 221; G = 255 -
        /// 148*0.14 = 234.28, rounded to 234; B = 255 - 185*0.14 = 229.1, rounded to 229. Alpha is
        /// dropped and the result is opaque.
        /// </summary>
        private static Color Wash(Color c)
        {
            return Color.FromArgb(
                (int)Math.Round(255 - (255 - c.R) * 0.14),
                (int)Math.Round(255 - (255 - c.G) * 0.14),
                (int)Math.Round(255 - (255 - c.B) * 0.14));
        }

        /// <summary>
        /// Makes a smooth icon of size x size pixels by drawing DrawIcon at four times the size and
        /// downsampling with bicubic filtering. For size 32 the intermediate bitmap is 128x128. The
        /// intermediate is disposed here, and the returned bitmap belongs to the caller.
        /// </summary>
        public static Bitmap RenderIconAt(string name, int size = 32)
        {
            // The upper limit of 512 caps the intermediate bitmap at 2048x2048; zero or negative
            // sizes throw before any bitmap is created.
            if (size <= 0 || size > 512) throw new ArgumentOutOfRangeException(StringTable.cpw());
            using (var b = DrawIcon(name, size * 4))
            {
                var dst = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(dst))
                using (var attr = new System.Drawing.Imaging.ImageAttributes())
                {
                    // SourceCopy writes the filtered pixels, alpha included, straight into the
                    // transparent target instead of blending them over it, so partly transparent
                    // edges keep their own alpha.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Mirrored tiling makes the bicubic filter sample mirrored pixels rather than
                    // empty ones past the source edges, which would otherwise leave a faint dark
                    // or transparent fringe along the border.
                    attr.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(b, new Rectangle(0, 0, size, size), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, attr);
                }
                return dst;
            }
        }

        /// <summary>
        /// Draws the rounded-square application badge with centred white text. It works in units of
        /// scale/32, so the result is correct only if the caller has already scaled the Graphics:
        /// DrawIcon passes 32 after scaling by size/32, giving one unit per grid step, and
        /// RenderGlyph passes 24 after scaling by size/24, giving 0.75 of a grid step per unit.
        /// </summary>
        private static void AppIcon(Graphics graphics, float scale)
        {
            var unit = scale / 32f;
            var x = 1f * unit;
            var y = 1f * unit;
            var width = 30f * unit;
            var height = 30f * unit;
            // The square spans 1 to 31 units, leaving a one-unit margin on every side, and its
            // corners have a radius of five units.
            var radius = 5f * unit;

            using (var path = new GraphicsPath())
            using (var fill = new SolidBrush(Color.FromArgb(0x21, 0x73, 0x46)))
            {
                // The four quarter arcs run clockwise from the top-left corner, starting at 180
                // degrees, and CloseFigure adds the straight sides between them. The diameter d is
                // twice the radius because AddArc takes a bounding box.
                var d = radius * 2f;
                path.AddArc(x, y, d, d, 180, 90);
                path.AddArc(x + width - d, y, d, d, 270, 90);
                path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
                path.AddArc(x, y + height - d, d, d, 90, 90);
                path.CloseFigure();
                graphics.FillPath(fill, path);
            }

            // A pixel-unit font scaled by unit keeps the text size proportional to the badge at
            // both callers' scales. Moving the layout box down 0.7 units changes where the text
            // sits vertically inside the square.
            using (var font = new Font(StringTable.cpx(), 13f * unit, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var text = new SolidBrush(Color.White))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(StringTable.cpy(), font, text,
                    new RectangleF(0, 0.7f * unit, scale, scale), sf);
        }

        /// <summary>
        /// Draws the detailed 32-grid icon for a name into a new transparent size x size bitmap,
        /// which the caller owns. Each branch uses its own pens or brushes; only the antialiasing
        /// and scale transform set first are shared. A name with no branch here returns
        /// RenderGlyph's 24-grid drawing at the same pixel size.
        /// </summary>
        private static Bitmap DrawIcon(string name, int size)
        {
            var green = Color.FromArgb(0x00, 0x69, 0x4e);
            var paper = Color.White;
            var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var surface = Graphics.FromImage(bmp))
            {
                surface.SmoothingMode = SmoothingMode.AntiAlias;
                surface.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // After this transform every coordinate below is in 32-grid units. For example, at
                // size 128 one unit is four pixels, and pen widths scale the same way.
                surface.ScaleTransform(size / 32f, size / 32f);

                // Fills a toothed ring centred at (at, at) with a white hole in the middle. Each
                // group of four points is two points at radius 12 followed by two at radius 9, so
                // the 32 points form 32/4 = 8 teeth. The half-step offset in the angle starts the
                // first tooth just above the positive x axis. The white disc of radius 4 is filled
                // over the polygon.
                Action<Color, float> sparkle = (c, at) =>
                {
                    var pts = new PointF[32];
                    for (var i = 0; i < pts.Length; i++)
                    {
                        var a = (i - 0.5) * Math.PI / 16;
                        var r = i % 4 < 2 ? 12f : 9f;
                        pts[i] = new PointF(at + (float)Math.Cos(a) * r, at + (float)Math.Sin(a) * r);
                    }

                    using (var f = new SolidBrush(c))
                        surface.FillPolygon(f, pts);
                    using (var p = new SolidBrush(paper))
                        surface.FillEllipse(p, at - 4, at - 4, 8, 8);
                };

                // Each branch compares the name with a StringTable entry and the first match wins,
                // so moving branches changes which drawing a name gets only if two entries hold
                // the same string.
                if (name == StringTable.cjq())
                {
                    sparkle(green, 16f);
                }
                else if (name == StringTable.cjm() || name == StringTable.cjk())
                {
                    using (var pen = new Pen(green, 2.4f))
                    {
                        pen.LineJoin = LineJoin.Round;
                        // The closed outline has a raised tab along the top-left edge, and a
                        // second line across the full width sits below the tab's step.
                        surface.DrawLines(pen, new[] { new PointF(4, 25), new PointF(4, 7), new PointF(13, 7), new PointF(16, 11), new PointF(28, 11), new PointF(28, 25), new PointF(4, 25) });
                        surface.DrawLine(pen, 4, 14, 28, 14);
                    }
                }
                else if (name == StringTable.cjr())
                {
                    using (var pen = new Pen(green, 2.6f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        // The open U-shaped body gets round caps and round joins so the strokes
                        // meet smoothly. The two horizontal lines above it and the two short
                        // verticals inside it are drawn separately.
                        surface.DrawLines(pen, new[] { new PointF(8, 11), new PointF(10, 27), new PointF(23, 27), new PointF(25, 11) });
                        surface.DrawLine(pen, 6, 8, 27, 8);
                        surface.DrawLine(pen, 12, 4, 21, 4);
                        surface.DrawLine(pen, 14, 13, 14, 22);
                        surface.DrawLine(pen, 20, 13, 20, 22);
                    }
                }
                else if (name == StringTable.cpz())
                {
                    using (var pen = new Pen(green, 2.8f))
                    {
                        pen.LineJoin = LineJoin.Round;
                        // The page outline cuts its top-right corner from (20,4) to (25,9). The
                        // two lines that follow draw the folded flap, and the last three lines are
                        // content rules, the last one shorter.
                        surface.DrawLines(pen, new[] { new PointF(8, 4), new PointF(20, 4), new PointF(25, 9), new PointF(25, 27), new PointF(8, 27), new PointF(8, 4) });
                        surface.DrawLine(pen, 20, 4, 20, 10);
                        surface.DrawLine(pen, 20, 10, 25, 10);
                        surface.DrawLine(pen, 12, 14, 21, 14);
                        surface.DrawLine(pen, 12, 18, 21, 18);
                        surface.DrawLine(pen, 12, 22, 18, 22);
                    }
                }
                else if (name == StringTable.cqc())
                {
                    using (var pen = new Pen(green, 2.6f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        surface.DrawLines(pen, new[] { new PointF(3, 12), new PointF(6, 9), new PointF(6, 23) });
                        surface.DrawLine(pen, 3, 23, 9, 23);
                        // These Bézier pairs and lines make three stroked figures from left to
                        // right. Each pair is joined end to end at a shared point so the curve
                        // looks continuous.
                        surface.DrawBezier(pen, 12, 12, 12, 7, 20, 7, 19, 13);
                        surface.DrawBezier(pen, 19, 13, 18, 16, 13, 18, 12, 23);
                        surface.DrawLine(pen, 12, 23, 19, 23);
                        surface.DrawBezier(pen, 23, 10, 30, 6, 32, 16, 25, 16);
                        surface.DrawBezier(pen, 25, 16, 32, 16, 30, 26, 23, 22);
                    }
                }
                else if (name == StringTable.cqd())
                {
                    using (var pen = new Pen(green, 3.4f))
                    {
                        pen.LineJoin = LineJoin.Round;
                        // The widest pen among the stroke branches is used here for a five-point
                        // zigzag that opens to the right.
                        surface.DrawLines(pen, new[] { new PointF(25, 6), new PointF(9, 6), new PointF(18, 16), new PointF(9, 26), new PointF(25, 26) });
                    }
                }
                else if (name == StringTable.cqf())
                {
                    // The white lines at 12 and 19 across and at 12 and 20 down cut the filled
                    // square into a three-by-three grid of cells.
                    using (var brush = new SolidBrush(green))
                        surface.FillRectangle(brush, 5, 5, 22, 22);
                    using (var pen = new Pen(paper, 1.6f))
                    {
                        surface.DrawLine(pen, 6, 12, 26, 12);
                        surface.DrawLine(pen, 6, 19, 26, 19);
                        surface.DrawLine(pen, 12, 6, 12, 26);
                        surface.DrawLine(pen, 20, 6, 20, 26);
                    }
                }
                else if (name == StringTable.cqg())
                {
                    using (var brush = new SolidBrush(green))
                        surface.FillEllipse(brush, 4, 4, 24, 24);
                    using (var pen = new Pen(paper, 2.5f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        // A round-capped white polyline drawn over the filled disc.
                        surface.DrawLines(pen, new[] {
                            new PointF(10, 16), new PointF(14.5f, 20.5f), new PointF(23, 11) });
                    }
                }
                else if (name == StringTable.cqj())
                {
                    using (var path = new GraphicsPath())
                    using (var brush = new SolidBrush(green))
                    {
                        // Three straight edges joined by three Bézier corners make a triangle with
                        // rounded corners. The white bar and dot are drawn on top of it
                        // afterwards.
                        path.AddLine(14.3f, 4.5f, 2.6f, 25);
                        path.AddBezier(2.6f, 25, 1.8f, 26.4f, 2.6f, 28, 4.3f, 28);
                        path.AddLine(4.3f, 28, 27.7f, 28);
                        path.AddBezier(27.7f, 28, 29.4f, 28, 30.2f, 26.4f, 29.4f, 25);
                        path.AddLine(29.4f, 25f, 17.7f, 4.5f);
                        path.AddBezier(17.7f, 4.5f, 16.9f, 3f, 15.1f, 3f, 14.3f, 4.5f);
                        path.CloseFigure();
                        surface.FillPath(brush, path);
                    }
                    using (var pen = new Pen(paper, 2.7f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        surface.DrawLine(pen, 16, 12, 16, 19);
                    }
                    using (var dot = new SolidBrush(paper))
                        surface.FillEllipse(dot, 14.5f, 22, 3, 3);
                }
                else if (name == StringTable.cqa())
                {
                    using (var path = new GraphicsPath())
                    using (var brush = new SolidBrush(green))
                    using (var pen = new Pen(green, 2.2f) { LineJoin = LineJoin.Round })
                    {
                        // Six-unit arcs give the rectangle a corner radius of three units, and
                        // CloseFigure joins the sides.
                        path.AddArc(4, 6, 6, 6, 180, 90);
                        path.AddArc(22, 6, 6, 6, 270, 90);
                        path.AddArc(22, 23, 6, 6, 0, 90);
                        path.AddArc(4, 23, 6, 6, 90, 90);
                        path.CloseFigure();
                        // Clipping to the rounded path makes the filled top band follow the
                        // rounded corners rather than sticking out as a square. The Graphics state
                        // is restored before the outline is drawn, otherwise the clip would stay
                        // on for every later drawing call in this branch.
                        var state = surface.Save();
                        surface.SetClip(path);
                        surface.FillRectangle(brush, 4, 6, 24, 6);
                        surface.Restore(state);
                        surface.DrawPath(pen, path);
                        // Five columns of small dots in two rows, with single dots on the left and
                        // right, fill the body below the band.
                        foreach (var x in new[] { 8f, 12, 16, 20, 24 })
                        {
                            surface.FillEllipse(brush, x - 0.8f, 13.4f, 1.6f, 1.6f);
                            surface.FillEllipse(brush, x - 0.8f, 26, 1.6f, 1.6f);
                        }
                        surface.FillEllipse(brush, 6.5f, 18, 1.6f, 1.6f);
                        surface.FillEllipse(brush, 6.5f, 22, 1.6f, 1.6f);
                        surface.FillEllipse(brush, 24, 18, 1.6f, 1.6f);
                        surface.FillEllipse(brush, 24, 22, 1.6f, 1.6f);
                    }
                    // For each of the five columns, a white hole is punched into the band and a
                    // short stub is drawn up from it past the top edge.
                    using (var dot = new SolidBrush(paper))
                    using (var pen = new Pen(green, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        foreach (var x in new[] { 8f, 12, 16, 20, 24 })
                        {
                            surface.FillEllipse(dot, x - 1.5f, 6.5f, 3, 3);
                            surface.DrawLine(pen, x, 3.5f, x, 7.5f);
                        }
                    using (var pen = new Pen(green, 1.7f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                        LineJoin = LineJoin.Round
                    })
                    {
                        // The last pen draws two stroked figures built from Bézier curves and
                        // straight lines in the body's centre.
                        surface.DrawBezier(pen, 10, 18, 10, 14.7f, 16, 14.7f, 15.5f, 18);
                        surface.DrawBezier(pen, 15.5f, 18, 15, 20, 11.5f, 21, 10, 24);
                        surface.DrawLine(pen, 10, 24, 16, 24);
                        surface.DrawLines(pen, new[] { new PointF(21.5f, 16), new PointF(17.5f, 21.5f), new PointF(23, 21.5f) });
                        surface.DrawLine(pen, 21.5f, 16, 21.5f, 24);
                    }
                }
                else if (name == StringTable.cqh())
                {
                    using (var pen = new Pen(green, 2.8f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        surface.DrawEllipse(pen, 4, 7, 17, 17);
                        // The handle starts at the lower right of the ring, and the filled
                        // eight-point star polygon sits in the top-right corner.
                        surface.DrawLine(pen, 18.5f, 21.5f, 26, 29);
                    }
                    using (var brush = new SolidBrush(green))
                        surface.FillPolygon(brush, new[] {
                            new PointF(25, 2), new PointF(26.5f, 6.5f), new PointF(31, 8), new PointF(26.5f, 9.5f), new PointF(25, 14), new PointF(23.5f, 9.5f), new PointF(19, 8), new PointF(23.5f, 6.5f) });
                }
                else if (name == StringTable.cqi())
                {
                    using (var pen = new Pen(green, 2.4f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        surface.DrawRectangle(pen, 3, 6, 10, 9);
                        surface.DrawRectangle(pen, 19, 17, 10, 9);
                        // The two crossing lines join the two outlined boxes placed at opposite
                        // corners.
                        surface.DrawLine(pen, 12, 10.5f, 20, 20.5f);
                        surface.DrawLine(pen, 20, 10.5f, 12, 20.5f);
                    }
                }
                else if (name == StringTable.cqk())
                {
                    using (var pen = new Pen(green, 2.6f)
                    {
                        LineJoin = LineJoin.Round
                    })
                    {
                        // The page outline has a folded corner. The white plus sits inside the
                        // filled disc that overlaps the page's lower right, and the disc is filled
                        // after the page so it covers the page lines under it.
                        surface.DrawLines(pen, new[] { new PointF(6, 4), new PointF(18, 4), new PointF(24, 10), new PointF(24, 27), new PointF(6, 27), new PointF(6, 4) });
                        surface.DrawLine(pen, 18, 4, 18, 10);
                        surface.DrawLine(pen, 18, 10, 24, 10);
                        surface.DrawLine(pen, 10, 15, 18, 15);
                        surface.DrawLine(pen, 10, 19, 16, 19);
                    }
                    using (var brush = new SolidBrush(green))
                        surface.FillEllipse(brush, 18, 18, 12, 12);
                    using (var pen = new Pen(paper, 2.0f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        surface.DrawLine(pen, 24, 21, 24, 27);
                        surface.DrawLine(pen, 21, 24, 27, 24);
                    }
                }
                else if (name == StringTable.cql())
                {
                    using (var pen = new Pen(green, 3.2f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        surface.DrawEllipse(pen, 5, 4, 16, 16);
                        // The thick ring and diagonal handle here are the 32-grid counterpart of
                        // the ring-and-handle glyph that RenderGlyph draws for this name.
                        surface.DrawLine(pen, 18.5f, 18.5f, 27, 27);
                    }
                }
                else if (name == StringTable.cjl())
                {
                    using (var pen = new Pen(green, 2.6f))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        // Four L-shaped corner brackets go first. The inner page with its folded
                        // corner, a peaked stroke with a crossbar, and a baseline are drawn with a
                        // thinner pen.
                        surface.DrawLines(pen, new[] { new PointF(3, 9), new PointF(3, 3), new PointF(9, 3) });
                        surface.DrawLines(pen, new[] { new PointF(23, 3), new PointF(29, 3), new PointF(29, 9) });
                        surface.DrawLines(pen, new[] { new PointF(3, 23), new PointF(3, 29), new PointF(9, 29) });
                        surface.DrawLines(pen, new[] { new PointF(23, 29), new PointF(29, 29), new PointF(29, 23) });
                        using (var card = new Pen(green, 1.8f)
                        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        {
                            surface.DrawPolygon(card, new[] { new PointF(9, 7), new PointF(19, 7), new PointF(23, 11), new PointF(23, 25), new PointF(9, 25) });
                            surface.DrawLines(card, new[] { new PointF(19, 7), new PointF(19, 11), new PointF(23, 11) });
                            surface.DrawLines(card, new[] { new PointF(12, 18), new PointF(15, 11), new PointF(18, 18) });
                            surface.DrawLine(card, 13, 15.5f, 17, 15.5f);
                            surface.DrawLine(card, 12, 22, 20, 22);
                        }
                    }
                }
                else if (name == StringTable.cjs())
                {
                    // At this point the transform already maps 32 units onto the bitmap, so
                    // passing 32 makes AppIcon's unit equal one grid step.
                    AppIcon(surface, 32f);
                }
                else if (name == StringTable.cqe())
                {
                    using (var pen = new Pen(green, 2.8f))
                    {
                        // The top ellipse, the two side walls, and the lower half-arcs at the two
                        // lower heights draw a stacked outline with curved edges.
                        surface.DrawEllipse(pen, 6, 4, 20, 7);
                        surface.DrawLine(pen, 6f, 7.5f, 6, 24);
                        surface.DrawLine(pen, 26f, 7.5f, 26, 24);
                        surface.DrawArc(pen, 6, 17, 20, 7, 0, 180);
                        surface.DrawArc(pen, 6, 21, 20, 7, 0, 180);
                        surface.DrawArc(pen, 6, 4, 20, 7, 0, 180);
                    }
                }
                else if (name == StringTable.cqb())
                {
                    using (var pen = new Pen(green, 2f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    })
                    using (var brush = new SolidBrush(green))
                    {
                        // The triangle's sides are drawn first so the three filled discs at its
                        // corners cover where the sides meet.
                        surface.DrawLine(pen, 16, 8, 9, 22);
                        surface.DrawLine(pen, 16, 8, 24, 22);
                        surface.DrawLine(pen, 9, 22, 24, 22);
                        surface.FillEllipse(brush, 12, 4, 8, 8);
                        surface.FillEllipse(brush, 5, 18, 8, 8);
                        surface.FillEllipse(brush, 20, 18, 8, 8);
                    }
                }
                else
                {
                    // The blank bitmap is released, and a fallback drawing in the same green and
                    // at the same pixel size is returned in its place.
                    bmp.Dispose();
                    return RenderGlyph(name, size, green);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Draws a 24-grid line glyph into a new transparent size x size bitmap with a single
        /// round-capped, round-joined pen, which the caller owns. With no colour given, strokes use
        /// TextDark. Several names share one drawing, and any unrecognised name gets the page
        /// outline in the final branch, so the method always returns an image.
        /// </summary>
        public static Bitmap RenderGlyph(string name, int size = 24, Color? color = null)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color ?? TextDark, 1.7f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The pen's 1.7 width is in grid units as well, so strokes scale with the icon: at
                // size 48 they are 3.4 pixels wide.
                g.ScaleTransform(size / 24f, size / 24f);
                if (name == StringTable.cjs())
                {
                    // Passing 24 under a size/24 transform scales AppIcon's 32-unit design to fit
                    // the 24-unit grid.
                    AppIcon(g, 24f);
                }
                else if (name == StringTable.cju() || name == StringTable.cjv() || name == StringTable.cjw() ||
                         name == StringTable.cjx() || name == StringTable.cjy())
                {
                    g.DrawRectangle(pen, 4, 3, 11, 18);
                    g.DrawLine(pen, 10, 12, 22, 12);
                    g.DrawLines(pen, new[] { new PointF(18, 8), new PointF(22, 12), new PointF(18, 16) });
                }
                else if (name == StringTable.cjb())
                {
                    g.DrawRectangle(pen, 3, 4, 18, 13);
                    g.DrawLines(pen, new[] { new PointF(7, 17), new PointF(7, 21), new PointF(12, 17) });
                    g.DrawLine(pen, 7, 8, 17, 8);
                    g.DrawLine(pen, 7, 12, 14, 12);
                }
                else if (name == StringTable.cqo())
                {
                    g.DrawLine(pen, 4, 6, 20, 6);
                    g.DrawRectangle(pen, 6, 6, 12, 15);
                    g.DrawLine(pen, 9, 3, 15, 3);
                    g.DrawLine(pen, 10, 10, 10, 17);
                    g.DrawLine(pen, 14, 10, 14, 17);
                }
                else if (name == StringTable.cqq() || name == StringTable.cqr())
                {
                    g.DrawLines(pen, new[] { new PointF(4, 12), new PointF(9, 17), new PointF(20, 6) });
                }
                else if (name == StringTable.cqn())
                {
                    g.DrawPolygon(pen, new[] { new PointF(12, 3), new PointF(22, 21), new PointF(2, 21) });
                    g.DrawLine(pen, 12, 8, 12, 15);
                    // The dot uses the pen's colour, so it follows the colour passed in along with
                    // the strokes.
                    using (var brush = new SolidBrush(pen.Color))
                        g.FillEllipse(brush, 10.7f, 17f, 2.6f, 2.6f);
                }
                else if (name == StringTable.cqs())
                {
                    g.DrawLine(pen, 5, 5, 19, 5);
                    g.DrawLine(pen, 12, 5, 12, 19);
                    g.DrawLine(pen, 8, 19, 16, 19);
                }
                else if (name == StringTable.cqp())
                {
                    g.DrawLine(pen, 10, 4, 7, 20);
                    g.DrawLine(pen, 17, 4, 14, 20);
                    g.DrawLine(pen, 5, 9, 20, 9);
                    g.DrawLine(pen, 4, 15, 19, 15);
                }
                else if (name == StringTable.cqx())
                {
                    g.DrawLines(pen, new[] { new PointF(19, 5), new PointF(6, 5), new PointF(13, 12), new PointF(6, 19), new PointF(19, 19) });
                }
                else if (name == StringTable.cqt() || name == StringTable.cqz())
                {
                    g.DrawRectangle(pen, 4, 5, 16, 15);
                    g.DrawLine(pen, 4, 10, 20, 10);
                    // Both names share the outer frame and the header line. The first adds two top
                    // tabs and a small square; the second adds grid lines that split the frame
                    // into cells.
                    if (name == StringTable.cqt())
                    {
                        g.DrawLine(pen, 8, 3, 8, 7);
                        g.DrawLine(pen, 16, 3, 16, 7);
                        g.DrawRectangle(pen, 8, 13, 3, 3);
                    }
                    else
                    {
                        g.DrawLine(pen, 4, 15, 20, 15);
                        g.DrawLine(pen, 10, 5, 10, 20);
                        g.DrawLine(pen, 15, 5, 15, 20);
                    }
                }
                else if (name == StringTable.cql() || name == StringTable.cjl())
                {
                    // This glyph (a ring with a diagonal handle) is drawn for two names, and
                    // DrawIcon draws different shapes for those names.
                    g.DrawEllipse(pen, 4, 3, 12, 12);
                    g.DrawLine(pen, 15, 15, 21, 21);
                }
                else if (name == StringTable.clu())
                {
                    g.DrawLines(pen, new[] { new PointF(3, 7), new PointF(3, 20), new PointF(21, 20), new PointF(21, 7), new PointF(12, 7), new PointF(10, 4), new PointF(3, 4), new PointF(3, 7) });
                }
                else if (name == StringTable.cqu() || name == StringTable.cqk())
                {
                    // This name gets a plain plus sign here; DrawIcon draws a page with a plus
                    // badge for the same name.
                    g.DrawLine(pen, 12, 5, 12, 19);
                    g.DrawLine(pen, 5, 12, 19, 12);
                }
                else if (name == StringTable.cra())
                {
                    g.DrawLine(pen, 5, 12, 19, 12);
                }
                else if (name == StringTable.crc())
                {
                    g.DrawLines(pen, new[] { new PointF(15, 5), new PointF(8, 12), new PointF(15, 19) });
                }
                else if (name == StringTable.cqv())
                {
                    g.DrawLines(pen, new[] { new PointF(9, 5), new PointF(16, 12), new PointF(9, 19) });
                }
                else if (name == StringTable.cqw())
                {
                    // Three dots two units wide, centred at x = 5, 12 and 19 on the middle row.
                    using (var brush = new SolidBrush(pen.Color))
                        foreach (var x in new[] { 5f, 12, 19 })
                            g.FillEllipse(brush, x - 1, 11, 2, 2);
                }
                else if (name == StringTable.cqy())
                {
                    g.DrawRectangle(pen, 6, 3, 12, 18);
                    g.DrawLine(pen, 2, 9, 2, 15);
                    g.DrawLine(pen, 22, 9, 22, 15);
                }
                else if (name == StringTable.cqm() || name == StringTable.cqh() || name == StringTable.cqi() ||
                         name == StringTable.crb() || name == StringTable.crd())
                {
                    g.DrawRectangle(pen, 3, 4, 6, 6);
                    g.DrawRectangle(pen, 15, 14, 6, 6);
                    g.DrawLines(pen, new[] { new PointF(12, 7), new PointF(18, 7), new PointF(18, 11) });
                    g.DrawLines(pen, new[] { new PointF(12, 17), new PointF(6, 17), new PointF(6, 13) });
                }
                else if (name == StringTable.cjq())
                {
                    g.DrawEllipse(pen, 7, 7, 10, 10);
                    g.DrawEllipse(pen, 10, 10, 4, 4);
                    // Eight ray segments, 45 degrees apart, run from radius 7 to radius 10 around
                    // the centre (12,12). The i=0 ray goes from (19,12) to (22,12), starting just
                    // outside the outer ring of radius 5.
                    for (var i = 0; i < 8; i++)
                    {
                        var a = i * Math.PI / 4.0;
                        var p1x = 12f + (float)Math.Cos(a) * 7f;
                        var p1y = 12f + (float)Math.Sin(a) * 7f;
                        var p2x = 12f + (float)Math.Cos(a) * 10f;
                        var p2y = 12f + (float)Math.Sin(a) * 10f;
                        g.DrawLine(pen, p1x, p1y, p2x, p2y);
                    }
                }
                else if (name == StringTable.cji())
                {
                    g.DrawEllipse(pen, 8, 3, 8, 8);
                    // The arc sweeps 160 degrees starting at 190 degrees, so it covers the upper
                    // half of its box under the circle and leaves its ends open.
                    g.DrawArc(pen, 4, 11, 16, 12, 190, 160);
                }
                else if (name == StringTable.cjc())
                {
                    g.DrawEllipse(pen, 4, 7, 8, 8);
                    g.DrawLine(pen, 12, 11, 21, 11);
                    g.DrawLine(pen, 18, 11, 18, 15);
                    g.DrawLine(pen, 15, 11, 15, 14);
                }
                else
                {
                    // The fallback page outline has a folded top-right corner and two content
                    // lines, so unknown names still render something visible.
                    g.DrawLines(pen, new[] { new PointF(14, 3), new PointF(5, 3), new PointF(5, 21), new PointF(19, 21), new PointF(19, 8), new PointF(14, 3), new PointF(14, 8), new PointF(19, 8) });
                    g.DrawLine(pen, 9, 12, 15, 12);
                    g.DrawLine(pen, 9, 16, 15, 16);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Creates a flat, borderless, auto-sizing white button. The optional glyph goes before the
        /// text and uses the same colour as the text, which is TextDark when iconColor is null. The
        /// button owns its glyph bitmap and swaps it whenever its font changes.
        /// </summary>
        public static Button CreateButton(string text, string iconName = null, Color? iconColor = null)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = iconColor ?? TextDark,
                Padding = new Padding(6, 4, 6, 4),
                Margin = new Padding(2),
                Cursor = Cursors.Hand,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                AccessibleName = text,
                UseVisualStyleBackColor = false
            };
            // With no border, the only visual states are the hover and pressed backgrounds set in
            // the next two lines.
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = HoverBackground;
            b.FlatAppearance.MouseDownBackColor = PressedTint;
            if (iconName != null)
            {
                // Renders a new glyph, assigns it, and only then disposes the old one, so the
                // button never shows a disposed image. On the first call old is null.
                Action syncImage = () =>
                {
                    var old = b.Image;
                    // The glyph is 1.25 times the font height, rounded up, with a minimum of 20. A
                    // 15 px font gives 18.75, rounded up to 19 and raised to 20; a 20 px font
                    // gives 25.
                    b.Image = RenderGlyph(iconName, Math.Max(20, (int)Math.Ceiling(b.Font.Height * 1.25)), iconColor);
                    old?.Dispose();
                };
                syncImage();
                // FontChanged fires when the button's own font changes, including through
                // inheritance from its parent, so the glyph keeps its size relative to the text.
                b.FontChanged += (_, __) => syncImage();
                // Only the glyph that is current when the button is disposed is released here;
                // earlier glyphs were already disposed by syncImage.
                b.Disposed += (_, __) => b.Image.Dispose();
            }
            return b;
        }
    }
}
