/*
 * Holds the fixed colours of a single dark theme and the helpers built on them. Each font helper
 * returns a new Font on every call, so the caller owns and disposes it. PaintBrackets draws accent
 * corners onto a panel's Graphics, and Style turns a WinForms Button flat and colours it by its
 * ButtonStyle.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>The one dark theme: colours, fonts (new objects the caller disposes) and button styles.</summary>
internal static class Theme
{
    public static readonly Color Window = Color.FromArgb(17, 19, 24);
    public static readonly Color PanelStrong = Color.FromArgb(26, 29, 36);
    public static readonly Color BorderMid = Color.FromArgb(72, 80, 96);
    public static readonly Color Accent = Color.FromArgb(56, 189, 248);
    public static readonly Color Amber = Color.FromArgb(251, 176, 59);
    public static readonly Color Gpu = Color.FromArgb(167, 139, 250);
    public static readonly Color Bright = Color.FromArgb(236, 239, 244);
    public static readonly Color Secondary = Color.FromArgb(180, 187, 199);
    public static readonly Color Muted = Color.FromArgb(138, 146, 161);
    public static readonly Color Faint = Color.FromArgb(98, 106, 121);

    public static Font Ui(float size, FontStyle style)
    {
        return new Font("Segoe UI", size, style);
    }

    public static Font Display(float size, FontStyle style)
    {
        return new Font("Segoe UI Semibold", size, style);
    }

    public static Font Mono(float size)
    {
        return new Font(FontFamily.GenericMonospace, size);
    }

    // Short accent corners just inside the panel's edge.
    public static void PaintBrackets(Graphics g, Rectangle r)
    {
        // For a rectangle at (0,0) sized 100x50, the corners sit at x 2 and 97 and at y 2 and 47,
        // since Right and Bottom lie one past the last pixel; each arm reaches 10 pixels inward.
        const int len = 10;
        int l = r.Left + 2, t = r.Top + 2, rt = r.Right - 3, b = r.Bottom - 3;
        using (var pen = new Pen(Accent, 2f))
        {
            // Each point list runs arm, corner, arm, so one DrawLines call draws both arms of a
            // corner with a joined vertex.
            g.DrawLines(pen, new[] { new Point(l, t + len), new Point(l, t), new Point(l + len, t) });
            g.DrawLines(pen, new[] { new Point(rt - len, t), new Point(rt, t), new Point(rt, t + len) });
            g.DrawLines(pen, new[] { new Point(l, b - len), new Point(l, b), new Point(l + len, b) });
            g.DrawLines(pen, new[] { new Point(rt - len, b), new Point(rt, b), new Point(rt, b - len) });
        }
    }

    public static void Style(Button b, ButtonStyle style)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.AutoSize = true;
        // Clearing this lets the BackColor set below show instead of the system button look.
        b.UseVisualStyleBackColor = false;
        // Primary gets an accent fill, window-coloured text and an accent border. Secondary gets a
        // strong panel fill, bright text and a mid border. Any other style gets the window fill
        // and bright text, with the border matching the window only for Plain, so Plain reads as
        // borderless.
        b.BackColor = style == ButtonStyle.Primary ? Accent : style == ButtonStyle.Secondary ? PanelStrong : Window;
        b.ForeColor = style == ButtonStyle.Primary ? Window : Bright;
        b.FlatAppearance.BorderColor = style == ButtonStyle.Plain ? Window : style == ButtonStyle.Primary ? Accent : BorderMid;
    }
}
