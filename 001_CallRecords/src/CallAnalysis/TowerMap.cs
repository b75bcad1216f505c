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
    public void SetTowers(List<CellSummary> cells)
    {
        towers = (from t in cells ?? new List<CellSummary>()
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

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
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
        int maxObservations = Math.Max(1, towers.Max((CellSummary t) => t.ObservationCount));
        if (zoom < 1.2f && towers.Count > 12)
        {
            foreach (Cluster cluster in BuildClusters(rectangle, minLat, maxLat, minLon, maxLon))
            {
                DrawCluster(graphics, cluster, maxObservations);
            }
        }
        else
        {
            foreach (CellSummary tower in towers)
            {
                DrawTower(graphics, tower, rectangle, minLat, maxLat, minLon, maxLon, maxObservations);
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
    private void GetBounds(out double minLat, out double maxLat, out double minLon, out double maxLon)
    {
        minLat = towers.Min((CellSummary t) => t.Latitude.Value);
        maxLat = towers.Max((CellSummary t) => t.Latitude.Value);
        minLon = towers.Min((CellSummary t) => t.Longitude.Value);
        maxLon = towers.Max((CellSummary t) => t.Longitude.Value);
        double latMargin = Math.Max(0.001, (maxLat - minLat) * 0.1);
        double lonMargin = Math.Max(0.001, (maxLon - minLon) * 0.1);
        minLat -= latMargin;
        maxLat += latMargin;
        minLon -= lonMargin;
        maxLon += lonMargin;
    }

    /// <summary>
    /// Groups projected points into square grid cells keyed by integer cell index, one cluster per
    /// occupied cell. Cell size is max(36, 48 / zoom): at zoom 1 a cell is 48 px, so a point at
    /// (100, 130) falls in cell (2, 2).
    /// </summary>
    private List<Cluster> BuildClusters(Rectangle rectangle, double minLat, double maxLat, double minLon, double maxLon)
    {
        float cellSize = Math.Max(36f, 48f / zoom);
        Dictionary<(int, int), Cluster> dictionary = new Dictionary<(int, int), Cluster>();
        foreach (CellSummary tower in towers)
        {
            PointF point = Project(tower.Latitude.Value, tower.Longitude.Value, minLat, maxLat, minLon, maxLon, rectangle);
            int cellX = (int)(point.X / cellSize);
            int cellY = (int)(point.Y / cellSize);
            (int, int) key = (cellX, cellY);
            if (!dictionary.TryGetValue(key, out var cluster))
            {
                cluster = new Cluster
                {
                    Center = point
                };
                dictionary[key] = cluster;
            }
            cluster.Towers.Add(tower);
            // Running mean of the member points: after (10, 20) and then (30, 40), the centre
            // becomes ((10×1+30)/2, (20×1+40)/2) = (20, 30).
            cluster.Center = new PointF((cluster.Center.X * (float)(cluster.Towers.Count - 1) + point.X) / (float)cluster.Towers.Count, (cluster.Center.Y * (float)(cluster.Towers.Count - 1) + point.Y) / (float)cluster.Towers.Count);
        }
        return dictionary.Values.ToList();
    }

    private void DrawCluster(Graphics graphics, Cluster cluster, int maxObservations)
    {
        // Radius grows with the cluster's summed activity relative to the single busiest tower, so
        // it can pass 30 px: a total of 300 against a maximum of 100 gives 14 + 48 = 62.
        float radius = 14f + 16f * ((float)cluster.TotalActivity / (float)Math.Max(1, maxObservations));
        bool isSelected = SameCluster(selectedCluster, cluster);
        using (SolidBrush brush = new SolidBrush(isSelected ? Color.FromArgb(200, 0, 120, 215) : Color.FromArgb(140, 100, 149, 237)))
        {
            graphics.FillEllipse(brush, cluster.Center.X - radius, cluster.Center.Y - radius, radius * 2f, radius * 2f);
        }
        using Pen pen = new Pen(isSelected ? Color.DarkBlue : Color.SteelBlue, isSelected ? 2f : 1.2f);
        graphics.DrawEllipse(pen, cluster.Center.X - radius, cluster.Center.Y - radius, radius * 2f, radius * 2f);
        using Font font = new Font(App.UiText.dso(), 8f, FontStyle.Bold);
        using SolidBrush textBrush = new SolidBrush(Color.White);
        string label = cluster.Towers.Count.ToString();
        SizeF sizeF = graphics.MeasureString(label, font);
        graphics.DrawString(label, font, textBrush, cluster.Center.X - sizeF.Width / 2f, cluster.Center.Y - sizeF.Height / 2f);
    }

    private void DrawTower(Graphics graphics, CellSummary tower, Rectangle rectangle, double minLat, double maxLat, double minLon, double maxLon, int maxObservations)
    {
        PointF point = Project(tower.Latitude.Value, tower.Longitude.Value, minLat, maxLat, minLon, maxLon, rectangle);
        // Radius runs from 5 px for an idle tower to 15 px for the busiest one.
        float radius = 5f + 10f * ((float)tower.ObservationCount / (float)maxObservations);
        // Selection is matched by CellId and SiteId, not by reference, so a tower replaced by an
        // equal record still shows as selected.
        bool isSelected = selectedTower != null && selectedTower.CellId == tower.CellId && selectedTower.SiteId == tower.SiteId;
        using (SolidBrush brush = new SolidBrush(isSelected ? Color.FromArgb(220, 0, 120, 215) : Color.FromArgb(150, 70, 130, 180)))
        {
            graphics.FillEllipse(brush, point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
        }
        using (Pen pen = new Pen(isSelected ? Color.DarkBlue : Color.SteelBlue, isSelected ? 2f : 1f))
        {
            graphics.DrawEllipse(pen, point.X - radius, point.Y - radius, radius * 2f, radius * 2f);
        }
        if (zoom < 1.8f)
        {
            return;
        }
        // Labels prefer SiteId and fall back to CellId; text longer than 10 characters is cut and
        // given a suffix.
        string label = (string.IsNullOrEmpty(tower.SiteId) ? tower.CellId : tower.SiteId);
        if (!string.IsNullOrEmpty(label))
        {
            label = ((label.Length > 10) ? (label.Substring(0, 10) + App.UiText.fod()) : label);
            using Font font = new Font(App.UiText.dso(), 6.5f);
            using SolidBrush textBrush = new SolidBrush(Color.FromArgb(180, 40, 40, 40));
            SizeF sizeF = graphics.MeasureString(label, font);
            graphics.DrawString(label, font, textBrush, point.X - sizeF.Width / 2f, point.Y + radius + 2f);
        }
    }

    /// <summary>
    /// Maps longitude to x and latitude to y within the rectangle, flipping y so that larger
    /// latitudes sit higher. Zoom scales outward from the rectangle's top-left corner before the
    /// pan is added. For example, a longitude halfway across the bounds, in a 400 px wide area at
    /// zoom 1, lands at Left + 200 + panOffset.X. The 1e-5 floor guards against a zero span.
    /// </summary>
    private PointF Project(double latitude, double longitude, double minLat, double maxLat, double minLon, double maxLon, Rectangle area)
    {
        double xFraction = (longitude - minLon) / Math.Max(1E-05, maxLon - minLon);
        double yFraction = 1.0 - (latitude - minLat) / Math.Max(1E-05, maxLat - minLat);
        return new PointF(area.Left + (float)(xFraction * area.Width * zoom) + panOffset.X, area.Top + (float)(yFraction * area.Height * zoom) + panOffset.Y);
    }

    private void DrawTowerInfo(Graphics graphics, CellSummary tower)
    {
        string azimuth = tower.AzimuthDegrees.HasValue
            ? App.UiText.fwe() + tower.AzimuthDegrees.Value.ToString(App.UiText.fwf()) + App.UiText.fwg()
            : App.UiText.hmv();
        string[] lines = new string[5]
        {
            App.UiText.hms() + (tower.SiteId ?? App.UiText.eiv()),
            App.UiText.fvl() + (tower.CellId ?? App.UiText.eiv()),
            App.UiText.hmt() + tower.ObservationCount.ToString(App.UiText.eij()),
            App.UiText.hmu() + tower.Latitude?.ToString(App.UiText.fsz()) + App.UiText.eqz() + tower.Longitude?.ToString(App.UiText.fsz()),
            azimuth
        };
        DrawInfoBox(graphics, lines);
    }

    private void DrawClusterInfo(Graphics graphics, Cluster cluster)
    {
        List<string> lines = new List<string>
        {
            App.UiText.hmw() + cluster.Towers.Count + App.UiText.hmx(),
            App.UiText.hmy() + cluster.TotalActivity.ToString(App.UiText.eij()),
            App.UiText.hmz()
        };
        // Lists at most the five busiest towers; with 8 towers, five are listed and a final line
        // reports the remaining 3.
        foreach (CellSummary tower in cluster.Towers.OrderByDescending((CellSummary t) => t.ObservationCount).Take(5))
        {
            lines.Add(App.UiText.gnt() + (tower.SiteId ?? App.UiText.eiv()) + App.UiText.fzs() + (tower.CellId ?? App.UiText.eiv()) + App.UiText.ftp() + tower.ObservationCount.ToString(App.UiText.eij()) + App.UiText.efo());
        }
        if (cluster.Towers.Count > 5)
        {
            lines.Add(App.UiText.hna() + (cluster.Towers.Count - 5) + App.UiText.hnb());
        }
        DrawInfoBox(graphics, lines.ToArray());
    }

    private void DrawInfoBox(Graphics graphics, string[] lines)
    {
        // Box sits 220 px from the right edge and grows 15 px per line plus 16 px of padding,
        // matching the 15 px line step below.
        RectangleF rectangleF = new RectangleF(base.Width - 220, 44f, 208f, 16 + lines.Length * 15);
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(240, 255, 255, 255)))
        {
            using Pen pen = new Pen(Color.LightGray);
            graphics.FillRectangle(brush, rectangleF);
            graphics.DrawRectangle(pen, rectangleF.X, rectangleF.Y, rectangleF.Width, rectangleF.Height);
        }
        using Font font = new Font(App.UiText.dso(), 8f);
        using SolidBrush textBrush = new SolidBrush(Color.Black);
        float lineY = rectangleF.Top + 6f;
        string[] lineArray = lines;
        foreach (string line in lineArray)
        {
            graphics.DrawString(line, font, textBrush, rectangleF.Left + 6f, lineY);
            lineY += 15f;
        }
    }

    private static void DrawMessage(Graphics graphics, string message)
    {
        using Font font = new Font(App.UiText.dso(), 10f);
        using SolidBrush brush = new SolidBrush(Color.Gray);
        SizeF sizeF = graphics.MeasureString(message, font);
        // Centred in the visible clip area rather than in the plot rectangle.
        graphics.DrawString(message, font, brush, (graphics.VisibleClipBounds.Width - sizeF.Width) / 2f, (graphics.VisibleClipBounds.Height - sizeF.Height) / 2f);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            lastMousePosition = e.Location;
            mouseDownPosition = e.Location;
            isDragging = true;
            hasDragged = false;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (isDragging)
        {
            // The 4 px test compares against the press point, while lastMousePosition is updated on
            // every move; small moves still pan.
            if (Math.Abs(e.X - mouseDownPosition.X) > 4 || Math.Abs(e.Y - mouseDownPosition.Y) > 4)
            {
                hasDragged = true;
            }
            panOffset.X += e.X - lastMousePosition.X;
            panOffset.Y += e.Y - lastMousePosition.Y;
            lastMousePosition = e.Location;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (isDragging && !hasDragged && e.Button == MouseButtons.Left)
        {
            HandleClick(e.Location);
        }
        isDragging = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A standard 120-unit wheel notch changes zoom by 0.12, clamped to 0.4–5.
        zoom = Math.Max(0.4f, Math.Min(5f, zoom + (float)e.Delta * 0.001f));
        Invalidate();
    }

    private void HandleClick(Point clickPoint)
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
            float nearestDistance = float.MaxValue;
            foreach (Cluster cluster in BuildClusters(rectangle, minLat, maxLat, minLon, maxLon))
            {
                float distance = DistanceSquared(clickPoint, cluster.Center);
                if (distance < 900f && distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = cluster;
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
        float nearestTowerDistance = float.MaxValue;
        foreach (CellSummary tower in towers)
        {
            PointF point = Project(tower.Latitude.Value, tower.Longitude.Value, minLat, maxLat, minLon, maxLon, rectangle);
            float distance = DistanceSquared(clickPoint, point);
            if (distance < 400f && distance < nearestTowerDistance)
            {
                nearestTowerDistance = distance;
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

    private void ZoomIntoCluster(Cluster cluster, Rectangle rectangle)
    {
        // Adds 0.8 and clamps the result to 2–3.5, so zoom 1 becomes 2; either way the view leaves
        // cluster mode.
        float previousZoom = zoom;
        zoom = Math.Max(2f, Math.Min(3.5f, zoom + 0.8f));
        CenterOn(RescaleToZoom(cluster.Center, rectangle, previousZoom), rectangle);
        selectedCluster = cluster;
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
    private void CenterOn(PointF point, Rectangle rectangle)
    {
        float centerX = rectangle.Left + rectangle.Width / 2f;
        float centerY = rectangle.Top + rectangle.Height / 2f;
        panOffset.X += centerX - point.X;
        panOffset.Y += centerY - point.Y;
    }

    private static float DistanceSquared(Point origin, PointF target)
    {
        return (target.X - origin.X) * (target.X - origin.X) + (target.Y - origin.Y) * (target.Y - origin.Y);
    }

    private static bool SameCluster(Cluster first, Cluster second)
    {
        return first != null && second != null && first.Towers.Count == second.Towers.Count && !first.Towers.Except(second.Towers).Any();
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
