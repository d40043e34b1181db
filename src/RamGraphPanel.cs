/*
 * Draws a live WinForms chart of system memory in use, LoveCraft memory and GPU utilisation, with
 * a header that holds a title, free memory and a three-line legend. AddSample stores the latest
 * readings and pushes one value into each of three rolling queues. SetGpu updates only the GPU
 * readings. OnPaint rebuilds the legend strings and their sizes through RefreshLegendCache, but
 * only when the readings or the legend width have changed. It then lays out the header from the
 * top and gives the plot whatever height remains. GetPreferredSize estimates that header with
 * MeasureHeaderHeight and asks for room for the minimum plot. Setting Quiet stops repaint requests
 * and drops the glow and fill effects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class RamGraphPanel : Panel
{
    /// <summary>
    /// Caps each queue and also sets the x scale, so a full queue spans the plot width. A shorter
    /// queue starts at the left edge and stops partway, for example 120 samples reach about half
    /// the width.
    /// </summary>
    private const int MaxSamples = 240;
    /// <summary>
    /// Used only by GetPreferredSize; OnPaint itself lets the plot shrink to as little as 24
    /// pixels.
    /// </summary>
    private const int MinPlotH = 148;
    private const int HeaderTop = 12;
    private const int HeaderToPlot = 16;
    private const int LegendLineGap = 5;
    /// <summary>
    /// The left pad holds the GB labels, the right pad holds the GPU percentage labels, and the
    /// bottom pad holds the live caption.
    /// </summary>
    private const int AxisPadL = 66;
    private const int AxisPadR = 50;
    private const int AxisPadB = 28;

    public float AxisMaxGb { get; private set; }
    public float LastSystemGb { get; private set; }
    public float LastLoveCraftGb { get; private set; }
    public float LastTotalGb { get; private set; }
    public float LastGpuPct { get; private set; }
    public float LastVramGb { get; private set; }
    public bool GpuAvailable { get; private set; }
    public bool GpuHasProcess { get; private set; }
    /// <summary>
    /// When set, AddSample and SetGpu no longer call Invalidate, and OnPaint uses HighSpeed
    /// smoothing, skips the glow lines and skips the area fill.
    /// </summary>
    public bool Quiet;

    /// <summary>
    /// All three queues are filled and trimmed together in AddSample, so they keep equal counts and
    /// index i refers to the same sample in each.
    /// </summary>
    private readonly Queue<float> _system = new Queue<float>();
    private readonly Queue<float> _lovecraft = new Queue<float>();
    private readonly Queue<float> _gpuUtil = new Queue<float>();

    private string _freeText = "";
    private string _sysVal = "";
    private string _lcVal = "";
    private string _gpuVal = "";
    private SizeF _titleSz, _freeSz, _sysNameSz, _sysValSz, _lcNameSz, _lcValSz, _gpuNameSz, _gpuValSz;
    /// <summary>
    /// Snapshot of the inputs the cached strings and sizes were built from. The -1 starts and the
    /// empty _sysVal force a rebuild on the first paint.
    /// </summary>
    private float _cacheSys = -1f, _cacheLc = -1f, _cacheTot = -1f,
                  _cacheGpu = -1f, _cacheVram = -1f;
    private int _cacheLegendMax = -1;
    private bool _cacheGpuAvailable, _cacheGpuHasProcess;
    // MeasureString leaves trailing spaces out unless asked to count them.
    private static readonly StringFormat Trailing = new StringFormat(StringFormat.GenericDefault) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };

    /// <summary>
    /// OnPaint paints the whole surface itself with double buffering. The axis shows 64 GB until
    /// the first sample arrives.
    /// </summary>
    public RamGraphPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.PanelStrong;
        AutoSize = false;
        MinimumSize = new Size(160, 290);
        Height = 290;
        AxisMaxGb = 64f;
    }

    /// <summary>
    /// Width is the proposed width when positive, otherwise the current width but at least 160.
    /// Height is the measured header plus MinPlotH plus the bottom pad.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        int w = proposedSize.Width > 0 ? proposedSize.Width : Math.Max(Width, 160);
        int header = MeasureHeaderHeight(w);
        return new Size(w, header + MinPlotH + AxisPadB);
    }

    /// <summary>
    /// The axis top follows the total with NiceAxisMax, so a total of 31.9 gives 32. The GPU queue
    /// gets the utilisation clamped to 0–100 only when a GPU and a process are both reported, and 0
    /// otherwise. The oldest entries are then dropped so that each queue holds at most 240.
    /// </summary>
    public void AddSample(float systemGb, float loveCraftGb, float totalGb, float gpuPct,
                          float vramGb, bool available, bool hasProcess)
    {
        AxisMaxGb = NiceAxisMax(totalGb);
        LastSystemGb = systemGb;
        LastLoveCraftGb = loveCraftGb;
        LastTotalGb = totalGb;
        LastGpuPct = gpuPct;
        LastVramGb = vramGb;
        GpuAvailable = available;
        GpuHasProcess = hasProcess;

        _system.Enqueue(systemGb);
        _lovecraft.Enqueue(loveCraftGb);
        float util = 0f;
        if (available && hasProcess) util = Math.Max(0f, Math.Min(100f, gpuPct));
        _gpuUtil.Enqueue(util);
        while (_system.Count > MaxSamples) _system.Dequeue();
        while (_lovecraft.Count > MaxSamples) _lovecraft.Dequeue();
        while (_gpuUtil.Count > MaxSamples) _gpuUtil.Dequeue();

        if (!Quiet) Invalidate();
    }

    /// <summary>
    /// Changes only the legend readings and adds no queue entry, so the GPU line reflects the new
    /// value only after the next AddSample.
    /// </summary>
    public void SetGpu(float utilPct, float vramGb, bool available, bool hasProcess)
    {
        LastGpuPct = utilPct;
        LastVramGb = vramGb;
        GpuAvailable = available;
        GpuHasProcess = hasProcess;
        if (!Quiet) Invalidate();
    }

    /// <summary>
    /// Returns early when every input equals the stored snapshot; the float comparisons are exact.
    /// The names are measured with their two trailing spaces through Trailing, so DrawLegendItem
    /// can place each value right after its name and the gap.
    /// </summary>
    private void RefreshLegendCache(Graphics g, Font font, Font titleFont, Font mono, int legendMax)
    {
        if (_cacheSys == LastSystemGb && _cacheLc == LastLoveCraftGb &&
            _cacheTot == LastTotalGb && _cacheGpu == LastGpuPct &&
            _cacheVram == LastVramGb && _cacheLegendMax == legendMax &&
            _cacheGpuAvailable == GpuAvailable && _cacheGpuHasProcess == GpuHasProcess &&
            _sysVal.Length > 0) return;
        _cacheSys = LastSystemGb; _cacheLc = LastLoveCraftGb; _cacheTot = LastTotalGb;
        _cacheGpu = LastGpuPct; _cacheVram = LastVramGb; _cacheLegendMax = legendMax;
        _cacheGpuAvailable = GpuAvailable; _cacheGpuHasProcess = GpuHasProcess;
        // Free memory is the total minus system use, floored at zero. For example, 32 total and
        // 20.5 in use give "11.5 GB free".
        float freeGb = Math.Max(0f, LastTotalGb - LastSystemGb);
        _freeText = string.Format("{0:0.0} GB free", freeGb);
        _sysVal = SystemLegendValue();
        _lcVal = LoveCraftLegendValue();
        _gpuVal = GpuLegendValue();
        _titleSz = g.MeasureString("MEMORY USE", titleFont);
        _freeSz = g.MeasureString(_freeText, font);
        _sysNameSz = g.MeasureString("System in use  ", font, PointF.Empty, Trailing);  _sysValSz = g.MeasureString(_sysVal, mono);
        _lcNameSz = g.MeasureString("LoveCraft  ", font, PointF.Empty, Trailing);        _lcValSz = g.MeasureString(_lcVal, mono);
        _gpuNameSz = g.MeasureString("Curio GPU  ", font, PointF.Empty, Trailing);       _gpuValSz = g.MeasureString(_gpuVal, mono);
    }

    /// <summary>
    /// Paints in this order: background, border, brackets, header, legend, grid, series, pulse dot
    /// and caption. Later items draw over earlier ones.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = Quiet ? SmoothingMode.HighSpeed : SmoothingMode.AntiAlias;

        using (var bgBrush = new SolidBrush(Theme.PanelStrong))
        using (var gridPen = new Pen(Color.FromArgb(48, Theme.BorderMid)))
        using (var gridStrongPen = new Pen(Color.FromArgb(90, Theme.BorderMid)))
        using (var sysLineMain = new Pen(Theme.Accent, 2f))
        using (var sysLineGlow = new Pen(Color.FromArgb(70, Theme.Accent), 5f))
        using (var lcLineMain = new Pen(Theme.Amber, 1.6f))
        using (var lcLineGlow = new Pen(Color.FromArgb(70, Theme.Amber), 4f))
        using (var gpuLineMain = new Pen(Theme.Gpu, 1.8f))
        using (var gpuLineGlow = new Pen(Color.FromArgb(80, Theme.Gpu), 4f))
        using (var mutedBrush = new SolidBrush(Theme.Muted))
        using (var faintBrush = new SolidBrush(Theme.Faint))
        using (var gpuTextBrush = new SolidBrush(Color.FromArgb(180, Theme.Gpu)))
        {
            using (var font = Theme.Ui(8.25f, FontStyle.Regular))
            using (var titleFont = Theme.Display(12f, FontStyle.Bold))
            using (var mono = Theme.Mono(8f))
            using (var rightAlign = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (var leftAlign = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
            {
                g.SetClip(ClientRectangle);
                g.FillRectangle(bgBrush, ClientRectangle);
                using (var border = new Pen(Theme.BorderMid))
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                Theme.PaintBrackets(g, ClientRectangle);

                int left    = 16;
                // The legend may use the width minus the left margin and the right axis pad, but
                // never less than 80.
                int legendMaxW = Math.Max(80, Width - left - AxisPadR);

                // Must run before the title and free text are drawn, because their line heights
                // and _freeText come from this cache.
                RefreshLegendCache(g, font, titleFont, mono, legendMaxW);

                int y = HeaderTop;
                using (var titleBrush = new SolidBrush(Theme.Bright))
                    g.DrawString("MEMORY USE", titleFont, titleBrush, left, y);
                y += (int)Math.Ceiling(_titleSz.Height) + 2;

                g.DrawString(_freeText, font, mutedBrush, left, y);
                y += (int)Math.Ceiling(_freeSz.Height) + 8;
                y += DrawLegend(g, font, mono, left, y, legendMaxW);

                // The plot starts below the legend and takes the height left above the bottom pad,
                // at least 24. On a very short panel it can extend past the bottom, where the clip
                // set above cuts it.
                int plotTop = y + HeaderToPlot;
                int plotH   = Height - plotTop - AxisPadB;
                if (plotH < 24) plotH = 24;
                Rectangle plot = new Rectangle(AxisPadL, plotTop, Math.Max(10, Width - AxisPadL - AxisPadR), plotH);

                // Five gridlines at quarter steps, with stronger lines at the bottom and top. With
                // a 32 GB axis, the left labels read 0, 8, 16, 24 and 32 GB, and the right labels
                // read 0 to 100% for the GPU scale.
                for (int tick = 0; tick <= 4; tick++)
                {
                    float yy = plot.Bottom - plot.Height * tick / 4f;
                    g.DrawLine(tick == 0 || tick == 4 ? gridStrongPen : gridPen, plot.Left, yy, plot.Right, yy);

                    string leftLabel = (AxisMaxGb * tick / 4f).ToString("0") + " GB";
                    // Each label sits 8 pixels above its line. The top label instead sits 3 pixels
                    // below the plot top so that it stays inside the plot.
                    float leftLabelY = tick == 4 ? yy + 3 : yy - 8;
                    if (tick == 4 && leftLabelY < plotTop) leftLabelY = plotTop;

                    g.DrawString(leftLabel, mono, faintBrush,
                        new RectangleF(4f, leftLabelY, AxisPadL - 8f, 16f), rightAlign);
                    g.DrawString((tick * 25).ToString() + "%", mono, gpuTextBrush,
                        new RectangleF(plot.Right + 4f, leftLabelY, AxisPadR - 8f, 16f), leftAlign);
                }

                // The wide translucent glow pens go first so the thin main lines land on top. Only
                // the system series is filled, and only when Quiet is off.
                if (!Quiet)
                {
                    DrawSeries(g, sysLineGlow, _system, plot, false, AxisMaxGb);
                    DrawSeries(g, lcLineGlow, _lovecraft, plot, false, AxisMaxGb);
                    if (GpuAvailable) DrawSeries(g, gpuLineGlow, _gpuUtil, plot, false, 100f);
                }
                DrawSeries(g, sysLineMain, _system, plot, !Quiet, AxisMaxGb);
                DrawSeries(g, lcLineMain, _lovecraft, plot, false, AxisMaxGb);
                if (GpuAvailable) DrawSeries(g, gpuLineMain, _gpuUtil, plot, false, 100f);

                // The alpha swings between 140 and 220 with TickCount, but the dot changes only
                // when something triggers a repaint.
                int pulse = (int)(140 + 80 * Math.Abs(Math.Sin(Environment.TickCount / 400.0)));
                using (var pulseBrush = new SolidBrush(Color.FromArgb(pulse, Theme.Accent)))
                    g.FillEllipse(pulseBrush, plot.Left, plot.Bottom + 8, 7, 7);

                g.DrawString("last 60 seconds  ·  live", font, faintBrush,
                    plot.Left + 14, plot.Bottom + 5);
            }
        }
    }

    /// <summary>
    /// Repeats OnPaint's header sums using TextRenderer and fixed placeholder strings instead of
    /// the cached Graphics sizes, so it can differ slightly from the painted layout. Only the GPU
    /// line is allowed to wrap here. The system and LoveCraft lines are counted as one line each,
    /// at least 18 pixels tall.
    /// </summary>
    private int MeasureHeaderHeight(int width)
    {
        using (var font = Theme.Ui(8.25f, FontStyle.Regular))
        using (var titleFont = Theme.Display(12f, FontStyle.Bold))
        using (var mono = Theme.Mono(8f))
        {
            int titleH = TextRenderer.MeasureText("MEMORY USE", titleFont).Height;
            int freeH = TextRenderer.MeasureText("00.0 GB free", font).Height;
            int lineH = Math.Max(18,
                Math.Max(TextRenderer.MeasureText("System in use", font).Height,
                    TextRenderer.MeasureText("00.0 / 00.0 GB  (00%)", mono).Height));
            int legendMaxW = Math.Max(80, width - 16 - AxisPadR);
            string gpuVal = GpuLegendValue();
            int gpuH = TextRenderer.MeasureText("Curio GPU  " + gpuVal, font,
                new Size(legendMaxW, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            int legendH = lineH * 2 + Math.Max(lineH, gpuH) + LegendLineGap * 2;
            return HeaderTop + titleH + 2 + freeH + 8 + legendH + HeaderToPlot;
        }
    }

    private string SystemLegendValue()
    {
        // A total of 0.01 or less gives 0% instead of dividing by it. For example, 12.3 of 31.9
        // gives "12.3 / 31.9 GB  (39%)".
        double pct = LastTotalGb > 0.01f ? 100.0 * LastSystemGb / LastTotalGb : 0.0;
        return string.Format("{0:0.0} / {1:0.0} GB  ({2:0}%)", LastSystemGb, LastTotalGb, pct);
    }

    private string LoveCraftLegendValue()
    {
        double pct = LastTotalGb > 0.01f ? 100.0 * LastLoveCraftGb / LastTotalGb : 0.0;
        return string.Format("{0:0.0} GB  ({1:0}% of RAM)", LastLoveCraftGb, pct);
    }

    /// <summary>
    /// Stacks the three items, placing each one's top from the heights returned above it plus
    /// LegendLineGap. It returns the total height, which OnPaint adds to y.
    /// </summary>
    private int DrawLegend(Graphics g, Font font, Font mono, int x, int y, int maxWidth)
    {
        using (var nameBrush = new SolidBrush(Theme.Secondary))
        using (var value = new SolidBrush(Theme.Bright))
        {
            int itemHsys = DrawLegendItem(g, font, mono, nameBrush, value, Theme.Accent, "System in use", _sysVal, _sysNameSz, _sysValSz, x, y, maxWidth);
            int itemHlc  = DrawLegendItem(g, font, mono, nameBrush, value, Theme.Amber,  "LoveCraft", _lcVal, _lcNameSz, _lcValSz, x, y + itemHsys + LegendLineGap, maxWidth);
            int itemHgpu = DrawLegendItem(g, font, mono, nameBrush, value, Theme.Gpu, "Curio GPU", _gpuVal, _gpuNameSz, _gpuValSz, x, y + itemHsys + LegendLineGap + itemHlc + LegendLineGap, maxWidth);
            return itemHsys + LegendLineGap + itemHlc + LegendLineGap + itemHgpu;
        }
    }

    /// <summary>
    /// Draws a 9-pixel swatch at x and starts the text at x+14. If swatch, name and value together
    /// exceed maxWidth, the value moves to its own line in a box 40 pixels tall. For example, 16 +
    /// 70 + 130 = 216 against 200 wraps. Because OnPaint never passes less than 80, an exact 80
    /// never wraps. The returned height is at least 16 on a single line.
    /// </summary>
    private static int DrawLegendItem(Graphics g, Font font, Font mono, Brush text, Brush valueBrush,
        Color swatch, string name, string value, SizeF nameSize, SizeF valueSize, int x, int y, int maxWidth)
    {
        float swatchW = 9f + 7f;
        float fullW = swatchW + nameSize.Width + valueSize.Width;
        using (var brush = new SolidBrush(swatch))
        {
            g.FillRectangle(brush, x, y + 4, 9, 9);
        }
        if (fullW > maxWidth && maxWidth > 80)
        {
            g.DrawString(name, font, text, x + 14, y);
            int valueY = y + (int)Math.Ceiling(nameSize.Height);
            g.DrawString(value, mono, valueBrush, new RectangleF(x + 14, valueY, Math.Max(40, maxWidth - 14), 40f));
            return (int)Math.Ceiling(nameSize.Height + valueSize.Height);
        }
        g.DrawString(name + "  ", font, text, x + 14, y);
        g.DrawString(value, mono, valueBrush, x + 14 + nameSize.Width, y);
        return Math.Max(16, (int)Math.Ceiling(Math.Max(nameSize.Height, valueSize.Height)));
    }

    /// <summary>
    /// Shows VRAM only from 0.05 GB upward, so 45% with 3.2 GB gives "45%   VRAM 3.2 GB".
    /// </summary>
    private string GpuLegendValue()
    {
        if (!GpuAvailable)   return "not available";
        if (!GpuHasProcess)  return "—";
        if (LastVramGb >= 0.05f)
            return string.Format("{0:0}%   VRAM {1:0.0} GB", LastGpuPct, LastVramGb);
        return string.Format("{0:0}%", LastGpuPct);
    }

    /// <summary>
    /// Steps through 8, 16, 32, 64 and 128, then rounds up to a multiple of 32. For example, 150
    /// gives ceil(4.69) = 5, which is 160.
    /// </summary>
    private static float NiceAxisMax(float totalGb)
    {
        if (totalGb <= 8f)   return 8f;
        if (totalGb <= 16f)  return 16f;
        if (totalGb <= 32f)  return 32f;
        if (totalGb <= 64f)  return 64f;
        if (totalGb <= 128f) return 128f;
        return (float)(Math.Ceiling(totalGb / 32f) * 32.0);
    }

    /// <summary>
    /// Fewer than two points draws nothing. Each value is clamped to 0..max, and max is at least 1.
    /// For example, a 148-pixel plot with a 32 GB axis puts 8 GB 37 pixels above the bottom.
    /// </summary>
    private void DrawSeries(Graphics g, Pen pen, Queue<float> data, Rectangle plot, bool fillArea, float axisMax)
    {
        if (data.Count < 2) return;
        float[] arr = data.ToArray();
        PointF[] pts = new PointF[arr.Length];
        float max = Math.Max(1f, axisMax);
        for (int i = 0; i < arr.Length; i++)
        {
            float x = plot.Left + (plot.Width - 1) * i / (MaxSamples - 1f);
            float y = plot.Bottom - (Math.Min(max, Math.Max(0f, arr[i])) / max) * plot.Height;
            pts[i] = new PointF(x, y);
        }
        // Closes the line down to the plot bottom at the last and first x, then fills the shape
        // with the pen colour at alpha 70.
        if (fillArea)
        {
            Color fill = Color.FromArgb(70, pen.Color);
            using (var fillBrush = new SolidBrush(fill))
            {
                PointF[] poly = new PointF[pts.Length + 2];
                Array.Copy(pts, poly, pts.Length);
                poly[pts.Length]     = new PointF(pts[pts.Length - 1].X, plot.Bottom);
                poly[pts.Length + 1] = new PointF(pts[0].X, plot.Bottom);
                g.FillPolygon(fillBrush, poly);
            }
        }
        g.DrawLines(pen, pts);
    }
}
