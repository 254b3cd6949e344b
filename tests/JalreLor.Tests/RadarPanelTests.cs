/*
 * Checks RadarPanel's hit-testing of drawn targets and its mouse-wheel zoom limits by calling its
 * protected event handlers and reading its private _rangeKm and _selected fields.
 */
using JalreLor;

namespace JalreLor.Tests;

public class RadarPanelTests
{
    static readonly RadarAirport Airport = new() { Icao = "ZSPD", Name = "Pudong", Lat = 31.14, Lon = 121.80 };

    static double RangeKm(RadarPanel radar) => radar.Get<double>("_rangeKm");

    static void Wheel(RadarPanel radar, int delta, int times)
    {
        // Each call is one wheel event at (10, 10) with the given delta; positive deltas zoom in.
        for (var i = 0; i < times; i++) radar.Call("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, delta));
    }

    [Fact]
    public void AClickOnADrawnTargetSelectsItAndRaisesTargetClicked() => Ui.Run(() =>
    {
        using var radar = new RadarPanel { Size = new Size(424, 456) };
        var target = new TrafficItem { Callsign = "CES501", Lat = Airport.Lat, Lon = Airport.Lon, InScope = true };
        radar.SetData([target], Airport, new RadarScope { Radius = 30000 }, null);
        // The panel is painted once into an off-screen bitmap before clicking, so the target has a
        // drawn position to be hit.
        using (var bmp = new Bitmap(radar.Width, radar.Height))
        using (var g = Graphics.FromImage(bmp))
            radar.Call("OnPaint", new PaintEventArgs(g, radar.ClientRectangle));
        TrafficItem? clicked = null;
        radar.TargetClicked += item => clicked = item;

        // The centre of the drawing area: 12 + 400 / 2 across, 30 + 400 / 2 down.
        radar.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 60, 60, 0));
        Assert.Null(clicked);
        // The target sits at the airport, which is drawn at the centre (212, 230). A click 2 px
        // off it selects the target, while (60, 60) hits nothing.
        radar.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 214, 232, 0));
        Assert.Same(target, clicked);
        Assert.Equal("CES501", radar.Get<string>("_selected"));
    });

    [Fact]
    public void TheWheelZoomsWithinTheRangeBounds() => Ui.Run(() =>
    {
        using var radar = new RadarPanel();
        radar.SetData([], Airport, new RadarScope { Radius = 80000 }, null);
        // An 80 km scope radius opens at 92 km, and one notch in multiplies that by 0.8 to give
        // 73.6. Zooming in stops at 23 and zooming out at 552, a quarter of and six times the
        // opening range.
        Assert.Equal(92, RangeKm(radar), 6);
        Wheel(radar, 120, 1);
        Assert.Equal(73.6, RangeKm(radar), 6);
        Wheel(radar, 120, 20);
        Assert.Equal(23, RangeKm(radar), 6);
        Wheel(radar, -120, 40);
        Assert.Equal(552, RangeKm(radar), 6);
        radar.SetData([], Airport, new RadarScope { Radius = 500000 }, null);
        // A new scope resets the range: 500 km opens at 600, and with a 5 km scope zooming in
        // stops at 3.
        Assert.Equal(600, RangeKm(radar), 6);
        radar.SetData([], Airport, new RadarScope { Radius = 5000 }, null);
        Wheel(radar, 120, 20);
        Assert.Equal(3, RangeKm(radar), 6);
    });

    [Fact]
    public void WithoutACentreTheWheelDoesNothing() => Ui.Run(() =>
    {
        using var radar = new RadarPanel();
        radar.SetData([], null, new RadarScope { Radius = 80000 }, null);
        Wheel(radar, 120, 3);
        Assert.Equal(92, RangeKm(radar), 6);
    });
}
