/*
 * Builds each 16×16 icon from scratch with GDI+ on every call. Each public method hands a drawing
 * lambda to Draw, which creates the bitmap and an antialiased Graphics, runs the lambda, and
 * returns the bitmap. The caller then owns that bitmap and must dispose it. The static palette
 * fields are shared across icons, and DrawSmallFolder and DrawPlus are reused by several of them.
 * Methods taking a bool or char pick one variant of the drawing, and unmatched chars fall through
 * to a default glyph.
 */
using System;
using System.Drawing;

namespace App.Buttons;

/// <summary>
/// Small hand-drawn, color-coded icons for the object tree and toolbars.
/// All drawn on a 16×16 canvas with GDI+.
/// </summary>
static class IconFactory
{
    /// <summary>
    /// Shared outline colour; almost every icon strokes its shapes with a pen of this colour so the
    /// set looks consistent.
    /// </summary>
    static readonly Color Line     = Color.FromArgb(0x5A, 0x60, 0x6E);
    /// <summary>
    /// Also reused as the pencil body in EditIcon, not only for folders.
    /// </summary>
    static readonly Color FolderFill = Color.FromArgb(0xE9, 0xC4, 0x6A);
    static readonly Color DiskFill   = Color.FromArgb(0x78, 0x96, 0xC8);
    static readonly Color Green    = Color.FromArgb(0x2E, 0x8C, 0x57);
    static readonly Color Red      = Color.FromArgb(0xC4, 0x3C, 0x3C);
    static readonly Color Navy     = Color.FromArgb(0x46, 0x5A, 0x8C);
    static readonly Color Amber    = Color.FromArgb(0xD6, 0x96, 0x1E);

    /// <summary>Closed yellow folder.</summary>
    public static Bitmap FolderIcon() => Draw(g =>
    {
        // The outline runs along the tab from (1,4) to (6,4), slopes down to (8,6), then encloses
        // the body down to y=14. The fill is painted before the outline so the 1px border stays on
        // top.
        var pts = new[] { new Point(1, 4), new Point(6, 4), new Point(8, 6), new Point(15, 6), new Point(15, 14), new Point(1, 14) };
        using var fill = new SolidBrush(FolderFill);
        using var pen = new Pen(Line, 1);
        g.FillPolygon(fill, pts); g.DrawPolygon(pen, pts);
        // flap in front of the folder body for depth
        var back = new[] { new Point(3, 14), new Point(6, 8), new Point(16, 8), new Point(13, 14) };
        // The front flap reaches x=16, one past the last column (15), so GDI+ clips that corner at
        // the bitmap edge.
        using var shade = new SolidBrush(Color.FromArgb(0xF5, 0xD6, 0x82));
        g.FillPolygon(shade, back); g.DrawPolygon(pen, back);
    });

    /// <summary>Blue floppy disk.</summary>
    public static Bitmap DiskIcon() => Draw(g =>
    {
        using var fill = new SolidBrush(DiskFill);
        using var pen = new Pen(Line, 1);
        var body = new[] { new Point(2, 2), new Point(12, 2), new Point(14, 4), new Point(14, 14), new Point(2, 14) };
        g.FillPolygon(fill, body); g.DrawPolygon(pen, body);
        // In GDI+, DrawRectangle(x,y,w,h) strokes edges at x and x+w, so the 8×5 label outline
        // spans pixels 4..12 by 9..14, one pixel wider and taller than its fill.
        g.FillRectangle(Brushes.White, 4, 9, 8, 5); g.DrawRectangle(pen, 4, 9, 8, 5);
        using var slider = new SolidBrush(Color.FromArgb(0xE6, 0xEC, 0xF5));
        // The shutter is drawn after the body so it covers the body's fill.
        g.FillRectangle(slider, 6, 3, 4, 4); g.DrawRectangle(pen, 6, 3, 4, 4);
    });

    /// <summary>Two stacked pages with text lines.</summary>
    public static Bitmap DocumentIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        using var paper = new SolidBrush(Color.FromArgb(0xE6, 0xEC, 0xF5));
        // The back page is drawn first. The front page, offset by (4,3), is painted over it so its
        // white fill hides the overlapping corner.
        g.FillRectangle(paper, 2, 2, 8, 10); g.DrawRectangle(pen, 2, 2, 8, 10);
        g.FillRectangle(Brushes.White, 6, 5, 8, 10); g.DrawRectangle(pen, 6, 5, 8, 10);
        using var lines = new Pen(Color.FromArgb(0x96, 0x9C, 0xAA));
        // These are three grey text lines on the front page; the shorter last one ends at x=11.
        g.DrawLine(lines, 8, 8, 12, 8); g.DrawLine(lines, 8, 10, 12, 10); g.DrawLine(lines, 8, 12, 11, 12);
    });

    /// <summary>Computer: screen, case and stand with a green power light.</summary>
    public static Bitmap ComputerIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        // The shapes are painted top to bottom. The case overlaps the lower edge of the screen and
        // the top of the stand, so its outline covers theirs.
        g.FillRectangle(Brushes.White, 4, 1, 8, 5); g.DrawRectangle(pen, 4, 1, 8, 5);
        using var header = new SolidBrush(Color.FromArgb(0x96, 0xA0, 0xB4));
        g.FillRectangle(header, 1, 6, 14, 6); g.DrawRectangle(pen, 1, 6, 14, 6);
        g.FillRectangle(Brushes.White, 4, 10, 8, 5); g.DrawRectangle(pen, 4, 10, 8, 5);
        using var tick = new SolidBrush(Green);
        // A 2×1 fill at (12,8) on the right side of the case serves as the green power light.
        g.FillRectangle(tick, 12, 8, 2, 1);
    });

    /// <summary>Page with a red SQL label.</summary>
    public static Bitmap LabelTagIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        var page = new[] { new Point(3, 1), new Point(10, 1), new Point(13, 4), new Point(13, 15), new Point(3, 15) };
        g.FillPolygon(Brushes.White, page); g.DrawPolygon(pen, page);
        using var band = new SolidBrush(Red);
        // The red band is drawn after the page, so it covers the page's left edge from x=1 to 13.
        g.FillRectangle(band, 1, 8, 12, 5);
        // The font size is in pixels (GraphicsUnit.Pixel), so the 5px label keeps its size
        // regardless of screen DPI.
        using var tag = new Font("Segoe UI", 5f, FontStyle.Bold, GraphicsUnit.Pixel);
        g.DrawString("SQL", tag, Brushes.White, 1.5f, 8f);
    });

    /// <summary>Pink pin on a base line.</summary>
    public static Bitmap PinIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        var head = new[] { new Point(7, 2), new Point(14, 9), new Point(10, 13), new Point(3, 6) };
        using var fill = new SolidBrush(Color.FromArgb(0xEC, 0x96, 0xA0));
        g.FillPolygon(fill, head);
        // The white diamond covers the left part of the pink head. The outline and the divider
        // line at 90 are drawn afterwards so they stay visible over both fills.
        g.FillPolygon(Brushes.White, new[] { new Point(3, 6), new Point(6, 3), new Point(9, 6), new Point(6, 9) });
        g.DrawPolygon(pen, head);
        g.DrawLine(pen, 6, 9, 9, 6);
        g.DrawLine(pen, 2, 14, 14, 14);
    });

    /// <summary>White page with a green plus.</summary>
    public static Bitmap NewFileIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        g.FillRectangle(Brushes.White, 2, 1, 9, 13); g.DrawRectangle(pen, 2, 1, 9, 13);
        using var plus = new Pen(Green, 2);
        // The 2px plus is centred on (12,12). Its horizontal arm ends at x=16, so the right end is
        // clipped at the canvas edge.
        g.DrawLine(plus, 12, 8, 12, 15);
        g.DrawLine(plus, 8, 12, 16, 12);
    });

    /// <summary>Yellow pencil.</summary>
    public static Bitmap EditIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        var body = new[] { new Point(11, 1), new Point(14, 4), new Point(6, 12), new Point(3, 9) };
        using var fill = new SolidBrush(FolderFill);
        // The body quadrilateral and the white tip triangle share the edge from (3,9) to (6,12),
        // so the tip continues the body's slant.
        g.FillPolygon(fill, body); g.DrawPolygon(pen, body);
        var tip = new[] { new Point(3, 9), new Point(6, 12), new Point(1, 14) };
        g.FillPolygon(Brushes.White, tip); g.DrawPolygon(pen, tip);
    });

    /// <summary>Yellow lightning bolt.</summary>
    public static Bitmap FlashIcon() => Draw(g =>
    {
        using var fill = new SolidBrush(Color.FromArgb(0xFA, 0xCC, 0x3C));
        using var pen = new Pen(Line, 1);
        var bolt = new[] { new Point(9, 1), new Point(3, 9), new Point(7, 9), new Point(6, 15), new Point(13, 6), new Point(9, 6) };
        g.FillPolygon(fill, bolt); g.DrawPolygon(pen, bolt);
    });

    /// <summary>Red cross with round ends.</summary>
    public static Bitmap CrossIcon() => Draw(g =>
    {
        // The 2.2px width with round caps gives a heavier cross than the 2px square-ended one in
        // StatusIcon.
        using var pen = new Pen(Red, 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        g.DrawLine(pen, 4, 4, 12, 12); g.DrawLine(pen, 12, 4, 4, 12);
    });

    /// <summary>+ / − node expander; two stacked boxes when <paramref name="all"/>.</summary>
    public static Bitmap TreeNodeIcon(bool expand, bool all) => Draw(g =>
    {
        // Antialiasing is turned off (overriding Draw) so the 1px box edges and the +/− strokes
        // land on whole pixels.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        using var pen = new Pen(Line, 1);
        // The box covers pixels x..x+8. The minus runs from x+2 to x+6 at row y+4. For example,
        // DrawBox(4,4) puts the minus from (6,8) to (10,8), and the vertical bar is added only
        // when expand is true.
        void DrawBox(int x, int y)
        {
            g.FillRectangle(Brushes.White, x, y, 8, 8);
            g.DrawRectangle(pen, x, y, 8, 8);
            g.DrawLine(pen, x + 2, y + 4, x + 6, y + 4);
            if (expand) g.DrawLine(pen, x + 4, y + 2, x + 4, y + 6);
        }
        // The second box is painted over the first, and its white fill hides the overlap, so the
        // pair reads as stacked.
        if (all) { DrawBox(2, 1); DrawBox(6, 6); }
        else DrawBox(4, 4);
    });

    /// <summary>
    /// Draws an 11×8 mini folder (x..x+10, y+2..y+9) with a tab. A new brush and pen are created
    /// and disposed on each call.
    /// </summary>
    private static void DrawSmallFolder(Graphics g, int x, int y)
    {
        using var fill = new SolidBrush(FolderFill);
        using var pen = new Pen(Line, 1);
        var pts = new[] { new Point(x, y + 2), new Point(x + 4, y + 2), new Point(x + 5, y + 3), new Point(x + 10, y + 3), new Point(x + 10, y + 9), new Point(x, y + 9) };
        g.FillPolygon(fill, pts); g.DrawPolygon(pen, pts);
    }

    /// <summary>
    /// Green 2px plus with arms reaching 3px each side of the centre. For example, (12,12) spans
    /// 9..15 on both axes.
    /// </summary>
    private static void DrawPlus(Graphics g, int cx, int cy)
    {
        using var pen = new Pen(Green, 2);
        g.DrawLine(pen, cx, cy - 3, cx, cy + 3);
        g.DrawLine(pen, cx - 3, cy, cx + 3, cy);
    }

    /// <summary>Small folder with a green plus.</summary>
    public static Bitmap FolderPlusIcon() => Draw(g =>
    {
        DrawSmallFolder(g, 0, 2);
        // The plus is drawn after the folder, which spans x 0..10 and y 4..11, so it overlaps the
        // folder's lower-right corner.
        DrawPlus(g, 12, 12);
    });

    /// <summary>Dotted tree branch leading to a small folder with a plus.</summary>
    public static Bitmap DashedTreeIcon() => Draw(g =>
    {
        // Dotted lines are drawn without smoothing so the dots stay sharp. Antialiasing is
        // restored at 176 before the folder and the plus.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        using var pen = new Pen(Line, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
        g.DrawLine(pen, 2, 0, 2, 9);       // parent trunk
        g.DrawLine(pen, 2, 9, 5, 9);       // elbow to node
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        DrawSmallFolder(g, 5, 4);
        DrawPlus(g, 12, 3);
    });

    /// <summary>Three colored lamps: red, green, blue.</summary>
    public static Bitmap TrafficLightsIcon() => Draw(g =>
    {
        using var p = new Pen(Line, 1);
        // A local helper that fills and outlines a 7×7 circle. It captures pen p and creates and
        // disposes its own brush for each lamp.
        void Sheet(Color c, int x, int y)
        {
            using var b = new SolidBrush(c);
            g.FillEllipse(b, x, y, 7, 7); g.DrawEllipse(p, x, y, 7, 7);
        }
        Sheet(Color.FromArgb(0xC6, 0x28, 0x28), 1, 2);                 // red
        Sheet(Color.FromArgb(0x2E, 0x7D, 0x32), 8, 2);                 // green
        Sheet(Color.FromArgb(0x15, 0x65, 0xC0), 4, 8);                 // blue
    });

    /// <summary>Grey ball with an upward arrow beside it.</summary>
    public static Bitmap PinDownIcon() => Draw(g =>
    {
        using var p = new Pen(Line, 1);
        using var b = new SolidBrush(Color.FromArgb(0xBE, 0xBE, 0xC4));
        g.FillEllipse(b, 1, 7, 8, 8); g.DrawEllipse(p, 1, 7, 8, 8);
        // The ArrowAnchor end cap places the arrowhead at the end point (12,2), so the arrow
        // points up.
        using var arrow = new Pen(Line, 1.6f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };
        g.DrawLine(arrow, 12, 14, 12, 2);
    });

    /// <summary>Navy block arrow pointing up or down.</summary>
    public static Bitmap UpDownArrowIcon(bool up) => Draw(g =>
    {
        using var b = new SolidBrush(Navy);
        // The down polygon is the up polygon mirrored vertically (y becomes 16−y). For example,
        // (8,2) becomes (8,14) and (10,9) becomes (10,7). No outline is drawn.
        var pts = up
            ? new[] { new Point(8, 2), new Point(14, 9), new Point(10, 9), new Point(10, 14), new Point(6, 14), new Point(6, 9), new Point(2, 9) }
            : new[] { new Point(8, 14), new Point(14, 7), new Point(10, 7), new Point(10, 2), new Point(6, 2), new Point(6, 7), new Point(2, 7) };
        g.FillPolygon(b, pts);
    });

    /// <summary>Navy circular refresh arrow.</summary>
    public static Bitmap RefreshIcon() => Draw(g =>
    {
        using var pen = new Pen(Navy, 1.8f);
        // GDI+ measures arc angles clockwise from the x-axis. Starting at −50° and sweeping 290°
        // leaves a 70° gap, which the triangle at 221 marks as the arrowhead.
        g.DrawArc(pen, 3, 3, 10, 10, -50, 290);
        using var b = new SolidBrush(Navy);
        g.FillPolygon(b, new[] { new Point(9, 1), new Point(14, 3), new Point(10, 7) });
    });

    /// <summary>Navy block arrow pointing left or right.</summary>
    public static Bitmap LeftRightArrowIcon(bool left) => Draw(g =>
    {
        using var b = new SolidBrush(Navy);
        // The right-pointing polygon mirrors the left one horizontally (x becomes 16−x). For
        // example, (2,8) becomes (14,8) and (9,2) becomes (7,2).
        g.FillPolygon(b, left
            ? new[] { new Point(2, 8), new Point(9, 2), new Point(9, 6), new Point(14, 6), new Point(14, 10), new Point(9, 10), new Point(9, 14) }
            : new[] { new Point(14, 8), new Point(7, 2), new Point(7, 6), new Point(2, 6), new Point(2, 10), new Point(7, 10), new Point(7, 14) });
    });

    /// <summary>List with navy bullets.</summary>
    public static Bitmap ListIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        g.FillRectangle(Brushes.White, 2, 2, 12, 12); g.DrawRectangle(pen, 2, 2, 12, 12);
        using var navy = new SolidBrush(Navy);
        using var lines = new Pen(Color.FromArgb(0x96, 0x9C, 0xAA));
        // Rows fall at y=5, 8 and 11. Each gets a 3×2 bullet starting one pixel above the row and
        // a text line from x=8 to 12.
        for (int y = 5; y <= 11; y += 3)
        {
            g.FillRectangle(navy, 4, y - 1, 3, 2);
            g.DrawLine(lines, 8, y, 12, y);
        }
    });

    /// <summary>Table with a navy header row.</summary>
    public static Bitmap TableIcon() => Draw(g =>
    {
        using var pen = new Pen(Line, 1);
        using var navy = new SolidBrush(Navy);
        g.FillRectangle(Brushes.White, 2, 2, 12, 12);
        // The header is filled before the border and column lines so they are drawn over it.
        g.FillRectangle(navy, 2, 2, 12, 3);
        g.DrawRectangle(pen, 2, 2, 12, 12);
        g.DrawLine(pen, 6, 2, 6, 14);
        g.DrawLine(pen, 10, 2, 10, 14);
    });

    /// <summary>Green spreadsheet grid.</summary>
    public static Bitmap GridIcon() => Draw(g =>
    {
        using var pen = new Pen(Green, 1);
        g.FillRectangle(Brushes.White, 2, 2, 12, 12); g.DrawRectangle(pen, 2, 2, 12, 12);
        // Two horizontal lines and one vertical line split the box into three rows and two
        // columns.
        g.DrawLine(pen, 2, 6, 14, 6); g.DrawLine(pen, 2, 10, 14, 10); g.DrawLine(pen, 7, 2, 7, 14);
    });

    /// <summary>Padlock, open (amber) or closed (grey).</summary>
    public static Bitmap LockIcon(bool open) => Draw(g =>
    {
        using var pen = new Pen(Line, 1.6f);
        // The arc is the top half of a 7×9 ellipse. When closed it sits at x=4, and both legs (x=4
        // and x=11) are drawn. When open it shifts to x=8 and only the left leg at x=8 is drawn,
        // so the shackle looks lifted.
        g.DrawArc(pen, open ? 8 : 4, 1, 7, 9, 180, 180);
        if (!open) g.DrawLine(pen, 11, 5, 11, 8);
        g.DrawLine(pen, open ? 8 : 4, 5, open ? 8 : 4, 8);
        using var body = new SolidBrush(open ? Amber : Color.FromArgb(0x96, 0x9C, 0xAA));
        using var outline = new Pen(Line, 1);
        // The body starts at y=7 and is painted after the legs, so it covers their lower ends.
        g.FillRectangle(body, 2, 7, 10, 7); g.DrawRectangle(outline, 2, 7, 10, 7);
    });

    /// <summary>Checked (✔).</summary>
    public static Bitmap CheckIcon() => Draw(g =>
    {
        using var pen = new Pen(Green, 2.4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        // A single polyline with round joins and caps keeps the check's corner at (6,13) smooth.
        g.DrawLines(pen, new[] { new Point(2, 9), new Point(6, 13), new Point(14, 3) });
    });

    /// <summary>Navy undo arrow.</summary>
    public static Bitmap UndoIcon() => Draw(g =>
    {
        using var pen = new Pen(Navy, 1.8f);
        // The −90° start and 180° sweep draw the right half of the ellipse. It curves from its
        // top, near (8,5), down and back. The line at 291 joins that top to the triangular head
        // pointing left at (1,5).
        g.DrawArc(pen, 4, 5, 9, 8, -90, 180);
        g.DrawLine(pen, 5, 5, 9, 5);
        using var b = new SolidBrush(Navy);
        g.FillPolygon(b, new[] { new Point(1, 5), new Point(6, 1), new Point(6, 9) });
    });

    /// <summary>Amber key-shaped link.</summary>
    public static Bitmap LinkIcon() => Draw(g =>
    {
        using var pen = new Pen(Amber, 2);
        // A 2px amber ring, a shaft from x=7 to 14, and two teeth hanging down at x=11 and x=14.
        g.DrawEllipse(pen, 2, 5, 5, 5);
        g.DrawLine(pen, 7, 8, 14, 8);
        g.DrawLine(pen, 11, 8, 11, 11);
        g.DrawLine(pen, 14, 8, 14, 11);
    });

    /// <summary>Grey glyph for an object kind: a check box, a table or a letter.</summary>
    public static Bitmap KindIcon(char kind) => Draw(g =>
    {
        var color = Color.FromArgb(0x78, 0x80, 0x91);
        using var pen = new Pen(color, 1);
        // 'B' and 'D' each draw a fixed glyph and return early. Every other char falls through to
        // the text glyph.
        if (kind == 'B')
        {
            g.DrawRectangle(pen, 3, 3, 10, 10);
            using var tick = new Pen(color, 1.6f);
            g.DrawLines(tick, new[] { new Point(5, 8), new Point(7, 10), new Point(11, 5) });
            return;
        }
        if (kind == 'D')
        {
            g.DrawRectangle(pen, 2, 3, 11, 10);
            // This block-scoped using disposes the header brush right after the fill, before the
            // lines are drawn.
            using (var header = new SolidBrush(color))
                g.FillRectangle(header, 2, 3, 11, 3);
            g.DrawLine(pen, 5, 9, 6, 9);
            g.DrawLine(pen, 9, 9, 10, 9);
            return;
        }
        // The text hint is set only on the letter path, since the other glyphs are plain lines.
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var font = new Font("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Point);
        using var brush = new SolidBrush(color);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // 'N' and 'T' each pick their own resource string, and any other char gets a third one.
        // The text is centred in the full 16×16 cell by the StringFormat.
        var text = kind == 'N' ? Resources.UiStrings.dK() : kind == 'T' ? Resources.UiStrings.aFP() : Resources.UiStrings.aFo();
        g.DrawString(text, font, brush, new RectangleF(0f, 0f, 16f, 16f), format);
    });

    /// <summary>Status badge: '+' green plus, '~' amber dot, otherwise red cross.</summary>
    public static Bitmap StatusIcon(char state) => Draw(g =>
    {
        // '+' draws the shared green plus centred at (8,8). '~' draws an 8×8 amber dot. Any other
        // char, including unexpected ones, gives the red cross.
        if (state == '+')
        {
            DrawPlus(g, 8, 8);
            return;
        }
        if (state == '~')
        {
            using var b = new SolidBrush(Amber);
            g.FillEllipse(b, 4, 4, 8, 8);
        }
        else
        {
            using var pen = new Pen(Red, 2);
            g.DrawLine(pen, 4, 4, 12, 12); g.DrawLine(pen, 12, 4, 4, 12);
        }
    });

    private static Bitmap Draw(Action<Graphics> paint)
    {
        // A new Bitmap(16,16) is 32bpp ARGB and starts fully transparent, so only painted pixels
        // show.
        var bmp = new System.Drawing.Bitmap(16, 16);
        // The Graphics is disposed when Draw returns, after paint has run. The bitmap itself is
        // returned undisposed for the caller to own.
        using var g = Graphics.FromImage(bmp);
        // Antialiasing is the default for all icons. Lambdas that need pixel-exact 1px lines
        // switch it off themselves.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        paint(g);
        return bmp;
    }
}
