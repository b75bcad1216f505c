/*
 * Plots cell towers on a panel by projecting latitude and longitude into a padded pixel rectangle,
 * sizing each dot against the busiest tower's observation count. Zoom and pan are shared state
 * that Project reads, so painting, clustering and hit-testing all agree on where each tower sits.
 * When zoom is below 1.2 and there are more than 12 towers, towers are grouped into grid-cell
 * clusters, which are rebuilt on every paint and every click. Mouse down, move and up share drag
 * state, so a press either pans or, if it barely moved, selects the nearest tower or cluster, and
 * the selection is then described in a box at the top right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using CallRecords;

namespace CallAnalysis;

public class TowerMap : Panel
{
    /// <summary>
    /// Every entry is read later through Latitude.Value and Longitude.Value, so only SetTowers and
    /// ShowTower add to it, and both first check HasCoordinates.
    /// </summary>
    private List<CellSummary> towers = new List<CellSummary>();

    private CellSummary selectedTower;

    private Cluster selectedCluster;

    /// <summary>
    /// Scale factor applied inside Project, kept between 0.4 and 5 by the wheel handler; values
    /// below 1.2 switch to cluster mode when there are more than 12 towers.
    /// </summary>
    private float zoom = 1f;

    /// <summary>
    /// Pixel shift added after scaling, changed by dragging and by CenterOn.
    /// </summary>
    private PointF panOffset = PointF.Empty;

    private Point lastMousePosition;

    private Point mouseDownPosition;

    private bool isDragging;

    /// <summary>
    /// Separates a pan from a click, so that OnMouseUp only selects when the press never moved far.
    /// </summary>
    private bool hasDragged;

    public event EventHandler<CellSummary> TowerSelected;

    public TowerMap()
    {
        // Painting is redrawn on every drag step, so double buffering avoids flicker.
        base.DoubleBuffered = true;
        BackColor = Color.FromArgb(245, 248, 250);
    }

    /// <summary>
    /// Replacing the data clears the selection and resets the view, because the old pan and zoom
    /// were computed against the previous bounds.
    /// </summary>
    public void SetTowers(List<CellSummary> g)
    {
        towers = (from t in g ?? new List<CellSummary>()
                  where t.HasCoordinates
                  select t).ToList();
        selectedTower = null;
        selectedCluster = null;
        zoom = 1f;
        panOffset = PointF.Empty;
        Invalidate();
    }

    public void ShowTower(CellSummary tower)
    {
        if (tower == null || !tower.HasCoordinates)
        {
            return;
        }
        // Towers count as the same when both coordinates differ by less than 1e-6 degrees, so a
        // tower already plotted at that spot is not added twice.
        if (!towers.Any((CellSummary t) => t.HasCoordinates && Math.Abs(t.Latitude.Value - tower.Latitude.Value) < 1E-06 && Math.Abs(t.Longitude.Value - tower.Longitude.Value) < 1E-06))
        {
            towers.Add(tower);
        }
        selectedCluster = null;
        // Selects the listed tower at that position, which may be a different object than the one
        // passed in, and only falls back to the argument if no match exists.
        selectedTower = towers.FirstOrDefault((CellSummary t) => t.HasCoordinates && Math.Abs(t.Latitude.Value - tower.Latitude.Value) < 1E-06 && Math.Abs(t.Longitude.Value - tower.Longitude.Value) < 1E-06) ?? tower;
        // At least 2.2 puts the view out of cluster mode (below 1.2) and past the 1.8 threshold
        // where labels are drawn.
        zoom = Math.Max(2.2f, zoom);
        // Projecting needs a positive size and non-empty bounds; the tower is moved to the centre
        // of the plot area by adjusting panOffset.
        if (towers.Count > 0 && base.Width > 0 && base.Height > 0)
        {
            GetBounds(out var minLat, out var maxLat, out var minLon, out var maxLon);
            // Plot area leaves 12 px at the sides and bottom and 40 px at the top for the two hint
            // lines drawn at y 6 and 22.
            Rectangle rectangle = new Rectangle(12, 40, base.Width - 24, base.Height - 52);
            PointF point = Project(selectedTower.Latitude.Value, selectedTower.Longitude.Value, minLat, maxLat, minLon, maxLon, rectangle);
            CenterOn(point, rectangle);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs g)
    {
        base.OnPaint(g);
        Graphics graphics = g.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (Font font = new Font(App.UiText.dso(), 8f))
        {
            using SolidBrush brush = new SolidBrush(Color.DimGray);
            graphics.DrawString(App.UiText.hmo(), font, brush, 8f, 6f);
            // The hint line uses the same cluster-mode test as the drawing and click code below,
            // so the text matches what is shown.
            graphics.DrawString((zoom < 1.2f && towers.Count > 12) ? App.UiText.hmq() : App.UiText.hmp(), font, brush, 8f, 22f);
        }
        if (towers.Count == 0)
        {
            DrawMessage(graphics, App.UiText.hmr());
            return;
        }
        GetBounds(out var minLat, out var maxLat, out var minLon, out var maxLon);
        Rectangle rectangle = new Rectangle(12, 40, base.Width - 24, base.Height - 52);
        // Largest observation count, floored at 1, is the denominator for dot sizes, so the
        // busiest tower gets the biggest dot.
        int num = Math.Max(1, towers.Max((CellSummary t) => t.ObservationCount));
        if (zoom < 1.2f && towers.Count > 12)
        {
            foreach (Cluster cluster in BuildClusters(rectangle, minLat, maxLat, minLon, maxLon))
            {
                DrawCluster(graphics, cluster, num);
            }
        }
        else
        {
            foreach (CellSummary item in towers)
            {
                DrawTower(graphics, item, rectangle, minLat, maxLat, minLon, maxLon, num);
            }
        }
        if (selectedTower != null && selectedTower.HasCoordinates)
        {
            DrawTowerInfo(graphics, selectedTower);
        }
        else if (selectedCluster != null)
        {
            DrawClusterInfo(graphics, selectedCluster);
        }
    }

    /// <summary>
    /// Returns minimum latitude, maximum latitude, minimum longitude and maximum longitude of the
    /// towers, each widened by 10% of its span and by at least 0.001 degrees. A single tower
    /// therefore still gets a 0.002-degree window instead of a zero span.
    /// </summary>
    private void GetBounds(out double g, out double h, out double p, out double r)
    {
        g = towers.Min((CellSummary t) => t.Latitude.Value);
        h = towers.Max((CellSummary t) => t.Latitude.Value);
        p = towers.Min((CellSummary t) => t.Longitude.Value);
        r = towers.Max((CellSummary t) => t.Longitude.Value);
        double num = Math.Max(0.001, (h - g) * 0.1);
        double num2 = Math.Max(0.001, (r - p) * 0.1);
        g -= num;
        h += num;
        p -= num2;
        r += num2;
    }

    /// <summary>
    /// Groups projected points into square grid cells keyed by integer cell index, one cluster per
    /// occupied cell. Cell size is max(36, 48 / zoom): at zoom 1 a cell is 48 px, so a point at
    /// (100, 130) falls in cell (2, 2).
    /// </summary>
    private List<Cluster> BuildClusters(Rectangle g, double h, double p, double r, double s)
    {
        float num = Math.Max(36f, 48f / zoom);
        Dictionary<(int, int), Cluster> dictionary = new Dictionary<(int, int), Cluster>();
        foreach (CellSummary tower in towers)
        {
            PointF point = Project(tower.Latitude.Value, tower.Longitude.Value, h, p, r, s, g);
            int num2 = (int)(point.X / num);
            int num3 = (int)(point.Y / num);
            (int, int) key = (num2, num3);
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = new Cluster
                {
                    Center = point
                };
                dictionary[key] = value;
            }
            value.Towers.Add(tower);
            // Running mean of the member points: after (10, 20) and then (30, 40), the centre
            // becomes ((10×1+30)/2, (20×1+40)/2) = (20, 30).
            value.Center = new PointF((value.Center.X * (float)(value.Towers.Count - 1) + point.X) / (float)value.Towers.Count, (value.Center.Y * (float)(value.Towers.Count - 1) + point.Y) / (float)value.Towers.Count);
        }
        return dictionary.Values.ToList();
    }

    private void DrawCluster(Graphics g, Cluster h, int p)
    {
        // Radius grows with the cluster's summed activity relative to the single busiest tower, so
        // it can pass 30 px: a total of 300 against a maximum of 100 gives 14 + 48 = 62.
        float num = 14f + 16f * ((float)h.TotalActivity / (float)Math.Max(1, p));
        bool flag = SameCluster(selectedCluster, h);
        using (SolidBrush brush = new SolidBrush(flag ? Color.FromArgb(200, 0, 120, 215) : Color.FromArgb(140, 100, 149, 237)))
        {
            g.FillEllipse(brush, h.Center.X - num, h.Center.Y - num, num * 2f, num * 2f);
        }
        using Pen pen = new Pen(flag ? Color.DarkBlue : Color.SteelBlue, flag ? 2f : 1.2f);
        g.DrawEllipse(pen, h.Center.X - num, h.Center.Y - num, num * 2f, num * 2f);
        using Font font = new Font(App.UiText.dso(), 8f, FontStyle.Bold);
        using SolidBrush brush2 = new SolidBrush(Color.White);
        string s = h.Towers.Count.ToString();
        SizeF sizeF = g.MeasureString(s, font);
        g.DrawString(s, font, brush2, h.Center.X - sizeF.Width / 2f, h.Center.Y - sizeF.Height / 2f);
    }

    private void DrawTower(Graphics g, CellSummary h, Rectangle p, double r, double s, double x, double @as, int by)
    {
        PointF point = Project(h.Latitude.Value, h.Longitude.Value, r, s, x, @as, p);
        // Radius runs from 5 px for an idle tower to 15 px for the busiest one.
        float num = 5f + 10f * ((float)h.ObservationCount / (float)by);
        // Selection is matched by CellId and SiteId, not by reference, so a tower replaced by an
        // equal record still shows as selected.
        bool flag = selectedTower != null && selectedTower.CellId == h.CellId && selectedTower.SiteId == h.SiteId;
        using (SolidBrush brush = new SolidBrush(flag ? Color.FromArgb(220, 0, 120, 215) : Color.FromArgb(150, 70, 130, 180)))
        {
            g.FillEllipse(brush, point.X - num, point.Y - num, num * 2f, num * 2f);
        }
        using (Pen pen = new Pen(flag ? Color.DarkBlue : Color.SteelBlue, flag ? 2f : 1f))
        {
            g.DrawEllipse(pen, point.X - num, point.Y - num, num * 2f, num * 2f);
        }
        if (zoom < 1.8f)
        {
            return;
        }
        // Labels prefer SiteId and fall back to CellId; text longer than 10 characters is cut and
        // given a suffix.
        string text = (string.IsNullOrEmpty(h.SiteId) ? h.CellId : h.SiteId);
        if (!string.IsNullOrEmpty(text))
        {
            text = ((text.Length > 10) ? (text.Substring(0, 10) + App.UiText.fod()) : text);
            using Font font = new Font(App.UiText.dso(), 6.5f);
            using SolidBrush brush2 = new SolidBrush(Color.FromArgb(180, 40, 40, 40));
            SizeF sizeF = g.MeasureString(text, font);
            g.DrawString(text, font, brush2, point.X - sizeF.Width / 2f, point.Y + num + 2f);
        }
    }

    /// <summary>
    /// Maps longitude to x and latitude to y within the rectangle, flipping y so that larger
    /// latitudes sit higher. Zoom scales outward from the rectangle's top-left corner before the
    /// pan is added. For example, a longitude halfway across the bounds, in a 400 px wide area at
    /// zoom 1, lands at Left + 200 + panOffset.X. The 1e-5 floor guards against a zero span.
    /// </summary>
    private PointF Project(double g, double h, double p, double r, double s, double x, Rectangle @as)
    {
        double num = (h - s) / Math.Max(1E-05, x - s);
        double num2 = 1.0 - (g - p) / Math.Max(1E-05, r - p);
        return new PointF(@as.Left + (float)(num * @as.Width * zoom) + panOffset.X, @as.Top + (float)(num2 * @as.Height * zoom) + panOffset.Y);
    }

    private void DrawTowerInfo(Graphics g, CellSummary h)
    {
        string azimuth = h.AzimuthDegrees.HasValue
            ? App.UiText.fwe() + h.AzimuthDegrees.Value.ToString(App.UiText.fwf()) + App.UiText.fwg()
            : App.UiText.hmv();
        string[] lines = new string[5]
        {
            App.UiText.hms() + (h.SiteId ?? App.UiText.eiv()),
            App.UiText.fvl() + (h.CellId ?? App.UiText.eiv()),
            App.UiText.hmt() + h.ObservationCount.ToString(App.UiText.eij()),
            App.UiText.hmu() + h.Latitude?.ToString(App.UiText.fsz()) + App.UiText.eqz() + h.Longitude?.ToString(App.UiText.fsz()),
            azimuth
        };
        DrawInfoBox(g, lines);
    }

    private void DrawClusterInfo(Graphics g, Cluster h)
    {
        List<string> lines = new List<string>
        {
            App.UiText.hmw() + h.Towers.Count + App.UiText.hmx(),
            App.UiText.hmy() + h.TotalActivity.ToString(App.UiText.eij()),
            App.UiText.hmz()
        };
        // Lists at most the five busiest towers; with 8 towers, five are listed and a final line
        // reports the remaining 3.
        foreach (CellSummary item in h.Towers.OrderByDescending((CellSummary t) => t.ObservationCount).Take(5))
        {
            lines.Add(App.UiText.gnt() + (item.SiteId ?? App.UiText.eiv()) + App.UiText.fzs() + (item.CellId ?? App.UiText.eiv()) + App.UiText.ftp() + item.ObservationCount.ToString(App.UiText.eij()) + App.UiText.efo());
        }
        if (h.Towers.Count > 5)
        {
            lines.Add(App.UiText.hna() + (h.Towers.Count - 5) + App.UiText.hnb());
        }
        DrawInfoBox(g, lines.ToArray());
    }

    private void DrawInfoBox(Graphics g, string[] h)
    {
        // Box sits 220 px from the right edge and grows 15 px per line plus 16 px of padding,
        // matching the 15 px line step below.
        RectangleF rectangleF = new RectangleF(base.Width - 220, 44f, 208f, 16 + h.Length * 15);
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(240, 255, 255, 255)))
        {
            using Pen pen = new Pen(Color.LightGray);
            g.FillRectangle(brush, rectangleF);
            g.DrawRectangle(pen, rectangleF.X, rectangleF.Y, rectangleF.Width, rectangleF.Height);
        }
        using Font font = new Font(App.UiText.dso(), 8f);
        using SolidBrush brush2 = new SolidBrush(Color.Black);
        float num = rectangleF.Top + 6f;
        string[] array = h;
        foreach (string s in array)
        {
            g.DrawString(s, font, brush2, rectangleF.Left + 6f, num);
            num += 15f;
        }
    }

    private static void DrawMessage(Graphics g, string h)
    {
        using Font font = new Font(App.UiText.dso(), 10f);
        using SolidBrush brush = new SolidBrush(Color.Gray);
        SizeF sizeF = g.MeasureString(h, font);
        // Centred in the visible clip area rather than in the plot rectangle.
        g.DrawString(h, font, brush, (g.VisibleClipBounds.Width - sizeF.Width) / 2f, (g.VisibleClipBounds.Height - sizeF.Height) / 2f);
    }

    protected override void OnMouseDown(MouseEventArgs g)
    {
        base.OnMouseDown(g);
        if (g.Button == MouseButtons.Left)
        {
            lastMousePosition = g.Location;
            mouseDownPosition = g.Location;
            isDragging = true;
            hasDragged = false;
        }
    }

    protected override void OnMouseMove(MouseEventArgs g)
    {
        base.OnMouseMove(g);
        if (isDragging)
        {
            // The 4 px test compares against the press point, while lastMousePosition is updated on
            // every move; small moves still pan.
            if (Math.Abs(g.X - mouseDownPosition.X) > 4 || Math.Abs(g.Y - mouseDownPosition.Y) > 4)
            {
                hasDragged = true;
            }
            panOffset.X += g.X - lastMousePosition.X;
            panOffset.Y += g.Y - lastMousePosition.Y;
            lastMousePosition = g.Location;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs g)
    {
        base.OnMouseUp(g);
        if (isDragging && !hasDragged && g.Button == MouseButtons.Left)
        {
            HandleClick(g.Location);
        }
        isDragging = false;
    }

    protected override void OnMouseWheel(MouseEventArgs g)
    {
        base.OnMouseWheel(g);
        // A standard 120-unit wheel notch changes zoom by 0.12, clamped to 0.4–5.
        zoom = Math.Max(0.4f, Math.Min(5f, zoom + (float)g.Delta * 0.001f));
        Invalidate();
    }

    private void HandleClick(Point g)
    {
        if (towers.Count == 0)
        {
            return;
        }
        GetBounds(out var minLat, out var maxLat, out var minLon, out var maxLon);
        Rectangle rectangle = new Rectangle(12, 40, base.Width - 24, base.Height - 52);
        // Cluster clicks accept centres within 30 px (900 squared), and a hit raises zoom by 0.5
        // up to 2.5 and centres the cluster. Below 1.7 the zoom can remain in cluster mode.
        if (zoom < 1.2f && towers.Count > 12)
        {
            selectedTower = null;
            Cluster nearest = null;
            float num = float.MaxValue;
            foreach (Cluster item in BuildClusters(rectangle, minLat, maxLat, minLon, maxLon))
            {
                float num2 = DistanceSquared(g, item.Center);
                if (num2 < 900f && num2 < num)
                {
                    num = num2;
                    nearest = item;
                }
            }
            if (nearest != null)
            {
                if (SameCluster(selectedCluster, nearest))
                {
                    ZoomIntoCluster(nearest, rectangle);
                }
                else
                {
                    selectedCluster = nearest;
                    float previousZoom = zoom;
                    zoom = Math.Min(2.5f, zoom + 0.5f);
                    CenterOn(RescaleToZoom(nearest.Center, rectangle, previousZoom), rectangle);
                }
                Invalidate();
            }
            return;
        }
        // Tower clicks accept the nearest dot within 20 px (400 squared); a miss clears the
        // selection and raises no event.
        selectedCluster = null;
        CellSummary nearestTower = null;
        float num3 = float.MaxValue;
        foreach (CellSummary tower in towers)
        {
            PointF point = Project(tower.Latitude.Value, tower.Longitude.Value, minLat, maxLat, minLon, maxLon, rectangle);
            float num4 = DistanceSquared(g, point);
            if (num4 < 400f && num4 < num3)
            {
                num3 = num4;
                nearestTower = tower;
            }
        }
        selectedTower = nearestTower;
        Invalidate();
        if (nearestTower != null)
        {
            // The event is raised only by tower clicks, not by cluster clicks or ShowTower.
            this.TowerSelected?.Invoke(this, nearestTower);
        }
    }

    private void ZoomIntoCluster(Cluster g, Rectangle h)
    {
        // Adds 0.8 and clamps the result to 2–3.5, so zoom 1 becomes 2; either way the view leaves
        // cluster mode.
        float previousZoom = zoom;
        zoom = Math.Max(2f, Math.Min(3.5f, zoom + 0.8f));
        CenterOn(RescaleToZoom(g.Center, h, previousZoom), h);
        selectedCluster = g;
        selectedTower = null;
    }

    /// <summary>
    /// Moves a point that Project gave at previousZoom to where it lies at the current zoom, with
    /// the pan unchanged.
    /// </summary>
    private PointF RescaleToZoom(PointF point, Rectangle area, float previousZoom)
    {
        return new PointF(area.Left + (point.X - area.Left - panOffset.X) * zoom / previousZoom + panOffset.X, area.Top + (point.Y - area.Top - panOffset.Y) * zoom / previousZoom + panOffset.Y);
    }

    /// <summary>
    /// Adds the gap between the point and the rectangle's centre to panOffset. The point must come
    /// from Project under the current pan and zoom, or the shift misses.
    /// </summary>
    private void CenterOn(PointF g, Rectangle h)
    {
        float num = h.Left + h.Width / 2f;
        float num2 = h.Top + h.Height / 2f;
        panOffset.X += num - g.X;
        panOffset.Y += num2 - g.Y;
    }

    private static float DistanceSquared(Point g, PointF h)
    {
        return (h.X - g.X) * (h.X - g.X) + (h.Y - g.Y) * (h.Y - g.Y);
    }

    private static bool SameCluster(Cluster g, Cluster h)
    {
        return g != null && h != null && g.Towers.Count == h.Towers.Count && !g.Towers.Except(h.Towers).Any();
    }

    private sealed class Cluster
    {
        public PointF Center { get; set; }

        public List<CellSummary> Towers { get; set; } = new List<CellSummary>();

        /// <summary>
        /// Recomputed on each read by summing member observation counts.
        /// </summary>
        public int TotalActivity => Towers.Sum((CellSummary t) => t.ObservationCount);
    }
}
