/*
 * Draws a round radar scope of air traffic around an airport or scope centre, and lets the user
 * pick targets with the mouse. SetData or SetSelected store the traffic list and selection and ask
 * for a repaint. OnPaint projects each target's latitude and longitude to pixels, draws it, and
 * rebuilds the hit list. The mouse handlers search that hit list, so clicks always match the last
 * painted frame. The range comes from the scope radius times a wheel zoom factor. A blink timer
 * redraws the panel only while an emergency target is present.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Rentatra.Client.Shared;

namespace JalreLor;

public sealed class RadarPanel : Control
{
    /// <summary>
    /// Screen positions of the targets drawn in the last paint. OnPaint clears and refills it, and
    /// FindHit reads it.
    /// </summary>
    readonly List<HitTarget> _hits = new();
    List<TrafficItem> _items = new();
    RadarAirport? _airport;
    RadarScope? _scope;
    /// <summary>
    /// Empty string means nothing is selected. Targets are matched by callsign, so items with the
    /// same callsign are all highlighted.
    /// </summary>
    string _selected = "";
    /// <summary>
    /// Radius of the outer ring in km. It is kept between 3 and 600 wherever it is recomputed.
    /// </summary>
    double _rangeKm = 100;
    double _zoomFactor = 1.0;
    /// <summary>
    /// The tick flips _blinkOn every 550 ms, so an emergency target swaps between its bright and
    /// dark colours about once a second.
    /// </summary>
    readonly System.Windows.Forms.Timer _blinkTimer = new() { Interval = 550 };
    bool _blinkOn = true;

    public event Action<TrafficItem>? TargetClicked;
    public event Action<TrafficItem>? TargetActivated;

    public RadarPanel()
    {
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        TabStop = false;
        ResizeRedraw = true;
        // Repaints only when an emergency target exists, so a quiet scope is not redrawn twice a
        // second.
        _blinkTimer.Tick += (_, _) => { _blinkOn = !_blinkOn; if (_items.Any(i => i.Emg)) Invalidate(); };
        _blinkTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _blinkTimer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Copies the items into a list, so later changes to the caller's sequence do not show until
    /// the next call. A null sequence gives an empty scope.
    /// </summary>
    public void SetData(IEnumerable<TrafficItem>? items, RadarAirport? airport, RadarScope? scope, string? selected)
    {
        _items = items?.ToList() ?? new List<TrafficItem>();
        _airport = airport;
        _scope = scope;
        _selected = selected ?? "";
        // Keeps the user's wheel zoom across data updates. For example, a base of 57.5 km times a
        // zoom factor of 0.8 gives 46 km.
        _rangeKm = Math.Clamp(ComputeRangeKm() * _zoomFactor, 3, 600);
        Invalidate();
    }

    public void SetSelected(string? callsign)
    {
        _selected = callsign ?? "";
        Invalidate();
    }

    /// <summary>
    /// A radius above 1000 is treated as metres and anything else as km. So 50000 becomes 50 km,
    /// then 57.5 km after the 15% margin, clamped to 10–600. With no positive radius the base range
    /// is 100 km.
    /// </summary>
    double ComputeRangeKm()
    {
        double r = 0;
        if (_scope?.Radius is { } m && m > 0) r = m > 1000 ? m / 1000.0 : m;
        if (r > 0)
            return Math.Max(10, Math.Min(600, r * 1.15));
        return 100;
    }

    (double Lat, double Lon)? Center()
    {
        if (_airport?.Lat is { } al && _airport?.Lon is { } ao)
            return (al, ao);
        if (_scope?.Lat is { } sl && _scope?.Lon is { } so)
            return (sl, so);
        return null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        var rect = ClientRectangle;
        using (var bg = new LinearGradientBrush(rect, Color.FromArgb(9, 18, 27), Color.FromArgb(5, 10, 16), 90f))
            g.FillRectangle(bg, rect);

        var center = Center();
        if (center is null)
        {
            DrawCentered(g, "雷达中心不可用", Theme.Muted, rect);
            return;
        }

        var centerLat = center.Value.Lat;
        var centerLon = center.Value.Lon;
        float margin = 30, bottom = 26;
        var areaW = Width - 24f;
        var areaH = Height - margin - bottom;
        // Too small to draw a useful scope. The background is already painted, but _hits is left
        // as it was.
        if (areaW < 80 || areaH < 80) return;

        float centerX = 12 + areaW / 2f, centerY = margin + areaH / 2f;
        // Example: a 400×300 panel gives areaW 376 and areaH 244, so the radius is 114 px. At 100
        // km that is 1.14 px per km.
        var radius = Math.Min(areaW, areaH) / 2f - 8;
        var pxPerKm = radius / (float)_rangeKm;

        using (var outer = new Pen(Color.FromArgb(45, 70, 105), 1))
        using (var inner = new Pen(Color.FromArgb(24, 48, 70), 1))
        using (var crossPen = new Pen(Color.FromArgb(20, 42, 60), 1))
        {
            for (int i = 1; i <= 4; i++)
            {
                var rr = radius * i / 4f;
                g.DrawEllipse(i == 4 ? outer : inner, centerX - rr, centerY - rr, rr * 2, rr * 2);
                var label = Math.Round(_rangeKm * i / 4.0).ToString("0") + "km";
                g.DrawString(label, Theme.UiFontSmall, Brushes.DimGray, centerX + 4, centerY - rr - 13);
            }
            g.DrawLine(crossPen, centerX, centerY - radius, centerX, centerY + radius);
            g.DrawLine(crossPen, centerX - radius, centerY, centerX + radius, centerY);
            // Steps in 10° increments, but only every third step is drawn. The result is 12 short
            // ticks at 30° spacing, just inside the outer ring.
            for (int deg = 0; deg < 36; deg++)
            {
                var a = deg * Math.PI / 18;
                var x1 = centerX + (float)(Math.Sin(a) * (radius - 8));
                var y1 = centerY - (float)(Math.Cos(a) * (radius - 8));
                var x2 = centerX + (float)(Math.Sin(a) * (radius - 14));
                var y2 = centerY - (float)(Math.Cos(a) * (radius - 14));
                if (deg % 3 == 0)
                    g.DrawLine(crossPen, x1, y1, x2, y2);
            }
        }

        using (var marker = new Pen(Theme.Accent, 2))
        {
            g.DrawLine(marker, centerX - 7, centerY, centerX + 7, centerY);
            g.DrawLine(marker, centerX, centerY - 7, centerX, centerY + 7);
        }

        var icaoText = (_airport?.Icao ?? _scope?.Code ?? "").Trim();
        var nameText = _airport?.Name ?? _scope?.Label ?? "";
        if (icaoText.Length > 0)
            g.DrawString(icaoText, Theme.UiFontBold, Brushes.LightCyan, centerX + 9, centerY + 8);
        if (nameText.Length > 0)
            g.DrawString(nameText, Theme.UiFontSmall, Brushes.DimGray, centerX + 9, centerY + 25);

        // Rebuilt on every paint, so targets that are skipped below cannot be hovered or clicked.
        _hits.Clear();
        int inScopeCount = 0, emgCount = 0;
        foreach (var item in _items)
        {
            if (item.Lat is not { } lat || item.Lon is not { } lon) continue;
            // Flat-earth approximation around the centre. A degree of longitude is 111.32 km times
            // the cosine of the latitude, and a degree of latitude is 110.574 km. Screen y is
            // flipped, so north points up.
            var dxKm = (lon - centerLon) * 111.32 * Math.Cos(centerLat * Math.PI / 180);
            var dyKm = (lat - centerLat) * 110.574;
            // First drops targets far beyond the range on either axis. The next check then clips
            // the rest to the drawing area between the title and footer bands.
            if (Math.Abs(dxKm) > _rangeKm * 1.15 || Math.Abs(dyKm) > _rangeKm * 1.15) continue;
            var x = centerX + (float)(dxKm * pxPerKm);
            var y = centerY - (float)(dyKm * pxPerKm);
            if (x < 8 || x > Width - 8 || y < margin || y > Height - bottom) continue;
            if (item.InScope) inScopeCount++;
            if (item.Emg) emgCount++;
            var color = item.Emg ? (_blinkOn ? Color.Red : Color.FromArgb(125, 0, 0))
                : item.InScope ? Theme.Green : Color.FromArgb(120, 135, 150);
            DrawTarget(g, item, x, y, color, item.Callsign == _selected);
            if (item.Emg)
            {
                using var ring = new Pen(_blinkOn ? Color.Red : Color.Maroon, 2);
                g.DrawEllipse(ring, x - 15, y - 15, 30, 30);
            }
            _hits.Add(new HitTarget(item, new PointF(x, y)));
        }

        var title = "RADAR  " + (string.IsNullOrWhiteSpace(icaoText) ? "—" : icaoText);
        if (!string.IsNullOrWhiteSpace(_scope?.Label) && _scope.Label != nameText)
            title += "  ·  " + _scope.Label;
        g.DrawString(title, Theme.UiFontBold, Brushes.LightCyan, 12, 7);

        var range = "RANGE " + _rangeKm.ToString("0") + " km";
        var rangeSize = g.MeasureString(range, Theme.UiFontSmall);
        g.DrawString(range, Theme.UiFontSmall, Brushes.DimGray, Width - rangeSize.Width - 12, 9);

        // The first number counts only drawn in-scope targets. The second counts every item with
        // coordinates, whether drawn or not.
        var footer = $"本区 {inScopeCount} / 目标 {_items.Count(i => i.Lat is not null && i.Lon is not null)}";
        if (emgCount > 0) footer += "  ·  紧急 " + emgCount;
        if (_scope?.GroundOnly == true) footer += "  ·  地面范围";
        g.DrawString(footer, Theme.UiFontSmall, emgCount > 0 ? Brushes.OrangeRed : Brushes.DimGray, 12, Height - 20);

        var time = "UTC " + DateTime.UtcNow.ToString("HH:mm:ss");
        var timeSize = g.MeasureString(time, Theme.UiFontSmall);
        g.DrawString(time, Theme.UiFontSmall, Brushes.DimGray, Width - timeSize.Width - 12, Height - 20);
    }

    void DrawTarget(Graphics g, TrafficItem item, float x, float y, Color color, bool selected)
    {
        // A missing heading draws the arrow pointing north. The rotation is clockwise on screen
        // because y grows downward. For example, at 90° the tip (0,-7) moves to (7,0), which
        // points east.
        var angle = (item.Hdg ?? 0) * Math.PI / 180;
        var pts = new PointF[]
        {
            new(0, -7), new(4.5f, 5), new(0, 2.5f), new(-4.5f, 5)
        };
        for (int i = 0; i < pts.Length; i++)
        {
            var px = pts[i].X;
            var py = pts[i].Y;
            pts[i] = new PointF(
                x + (float)(px * Math.Cos(angle) - py * Math.Sin(angle)),
                y + (float)(px * Math.Sin(angle) + py * Math.Cos(angle)));
        }
        using (var pen = new Pen(color, selected ? 2.2f : 1.2f))
        using (var brush = new SolidBrush(Color.FromArgb(selected ? 210 : 160, color)))
        {
            if (selected)
                g.DrawEllipse(pen, x - 10, y - 10, 20, 20);
            g.FillPolygon(brush, pts);
            g.DrawPolygon(pen, pts);
        }
        var altText = item.Alt is { } ap ? Math.Round(ap).ToString("0") + "ft" : "";
        var speedText = item.Gs is { } gp ? Math.Round(gp).ToString("0") + "kt" : "";
        var label = item.Callsign + (altText.Length > 0 ? " " + altText : "");
        var labelSize = g.MeasureString(label, Theme.UiFontSmall);
        var labelX = x + 8.0f;
        // If the label would pass Width−8, it is moved to the left of the symbol.
        if (labelX + labelSize.Width > 12 + (Width - 20))
            labelX = x - labelSize.Width - 8;
        using (var brush = new SolidBrush(color))
        {
            g.DrawString(label, Theme.UiFontSmall, brush, labelX, y - 15);
            if (speedText.Length > 0)
                g.DrawString(speedText, Theme.UiFontSmall, Brushes.DimGray, labelX, y - 1);
        }
    }

    static void DrawCentered(Graphics g, string text, Color color, Rectangle rect)
    {
        using var brush = new SolidBrush(color);
        var size = g.MeasureString(text, Theme.UiFontBold);
        g.DrawString(text, Theme.UiFontBold, brush,
            rect.Left + (rect.Width - size.Width) / 2f,
            rect.Top + (rect.Height - size.Height) / 2f);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Center() is null) return;
        // Wheel up shrinks the range by 0.8 (zoom in), and wheel down grows it by 1.25. The factor
        // stays within 0.25–6, and the final range is still clamped to 3–600 km.
        _zoomFactor = Math.Clamp(_zoomFactor * (e.Delta > 0 ? 0.8 : 1.25), 0.25, 6);
        _rangeKm = Math.Clamp(ComputeRangeKm() * _zoomFactor, 3, 600);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = FindHit(e.Location) is not null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Takes focus, which a control needs in order to receive mouse wheel events.
        Focus();
        var hit = FindHit(e.Location);
        if (hit is null) return;
        // Updates the selection locally before raising the event, so the highlight shows even if
        // the handler does not call SetSelected.
        _selected = hit.Item.Callsign;
        Invalidate();
        TargetClicked?.Invoke(hit.Item);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        var hit = FindHit(e.Location);
        if (hit is not null) TargetActivated?.Invoke(hit.Item);
    }

    /// <summary>
    /// Returns the nearest painted target within 14 px, comparing squared distances. Because it
    /// uses &lt;=, a tie goes to the later target, which was drawn on top.
    /// </summary>
    HitTarget? FindHit(Point location)
    {
        HitTarget? best = null;
        float bestDist = 14 * 14;
        foreach (var h in _hits)
        {
            var dx = h.Point.X - location.X;
            var dy = h.Point.Y - location.Y;
            var d = dx * dx + dy * dy;
            if (d <= bestDist) { bestDist = d; best = h; }
        }
        return best;
    }

    private sealed record HitTarget(TrafficItem Item, PointF Point);
}
