/*
 * Supplies the Windows Forms startup calls and the TextBox and Graphics members that the rest of
 * the code calls but net48 lacks. PlaceholderText is an extension property, declared in an
 * extension block. It keeps one overlay Label per TextBox in a ConditionalWeakTable, so the table
 * itself never keeps a box alive. The label is built on the first set only. Every
 * rounded-rectangle helper builds one GraphicsPath from four quarter arcs and disposes it after
 * the single fill or draw. The int overloads turn a radius into a corner ellipse twice its size.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace AtlasDecompiler;

/// <summary>
/// Yang dibuat templat Windows Forms untuk Program.Main, sejauh yang ada di net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Visual styles only take effect for controls created afterwards, so Initialize has to run
        // before the first form is built.
        Application.EnableVisualStyles();
        // Windows Forms throws InvalidOperationException if this is called after the first window
        // has been created.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// Anggota Windows Forms/GDI+ yang lebih baru dari net48: teks petunjuk di TextBox dan
/// persegi bersudut bulat.
/// </summary>
internal static class WinFormsCompat
{
    /// <summary>
    /// Keyed weakly on the TextBox. Each box maps to the one hint Label made on its first
    /// PlaceholderText set.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        /// <summary>
        /// Teks abu-abu di dalam kotak selama kotak kosong dan tidak sedang difokus; Text tidak
        /// pernah diubah.
        /// </summary>
        public string PlaceholderText
        {
            // A box whose placeholder was never set reads as an empty string.
            get => Hints.TryGetValue(box, out var l) ? l.Text : "";
            set
            {
                // Only the first set builds the label and wires the events. Later sets just change
                // its text, so handlers are never added twice.
                if (!Hints.TryGetValue(box, out var hint))
                {
                    // The label is a child of the box at (1,1). The I-beam cursor and the Click
                    // handler make clicking the hint behave like clicking the box.
                    hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = Color.Gray, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    // Sync copies colour and font so the overlay matches the box, and shows it
                    // only when the box is empty and unfocused. For example, typing one character
                    // hides it, and clearing the text while focused keeps it hidden until focus
                    // leaves.
                    void Sync() { hint.BackColor = box.BackColor; hint.Font = box.Font; hint.Visible = box.TextLength == 0 && !box.Focused; }
                    box.TextChanged += (_, _) => Sync();
                    box.GotFocus += (_, _) => Sync();
                    box.LostFocus += (_, _) => Sync();
                    box.BackColorChanged += (_, _) => Sync();
                    box.FontChanged += (_, _) => Sync();
                    box.Controls.Add(hint);
                    Hints.Add(box, hint);
                    // Runs once now so the hint's first visibility matches the box's current text
                    // and focus.
                    Sync();
                }
                hint.Text = value;
            }
        }
    }

    public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle r, Size corner)
    {
        using var path = RoundedPath(r, corner);
        g.FillPath(brush, path);
    }

    public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle r, Size corner)
    {
        using var path = RoundedPath(r, corner);
        g.DrawPath(pen, path);
    }

    /// <summary>
    /// A radius is half the corner ellipse: radius 4 gives an 8×8 ellipse.
    /// </summary>
    public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle r, int radius)
        => g.FillRoundedRectangle(brush, r, new Size(radius * 2, radius * 2));

    public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle r, int radius)
        => g.DrawRoundedRectangle(pen, r, new Size(radius * 2, radius * 2));

    /// <summary>corner = ukuran elips sudut, dibatasi ukuran persegi.</summary>
    private static GraphicsPath RoundedPath(Rectangle r, Size corner)
    {
        // The ellipse is clamped to the rectangle, so a 10×6 box with corner 8×8 gets an 8×6
        // ellipse and no arc box reaches past the rectangle.
        int w = Math.Min(corner.Width, r.Width), h = Math.Min(corner.Height, r.Height);
        var p = new GraphicsPath();
        // A zero or negative corner, or an empty rectangle, gives a plain rectangle instead of
        // degenerate arcs.
        if (w <= 0 || h <= 0) { p.AddRectangle(r); return p; }
        // Arcs run clockwise from top-left (180°) through top-right, bottom-right and bottom-left.
        // GraphicsPath joins each arc to the previous one with a straight edge, and CloseFigure
        // adds the left edge.
        p.AddArc(r.X, r.Y, w, h, 180, 90);
        p.AddArc(r.Right - w, r.Y, w, h, 270, 90);
        p.AddArc(r.Right - w, r.Bottom - h, w, h, 0, 90);
        p.AddArc(r.X, r.Bottom - h, w, h, 90, 90);
        p.CloseFigure();
        return p;
    }
}
