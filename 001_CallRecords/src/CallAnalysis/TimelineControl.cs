/*
 * Paints call records as small markers on a horizontal time axis inside an auto-scrolling panel,
 * with activity windows shaded behind each lane. SetData stores the lists, works out the shared
 * time range and sizes the scroll area. Each paint then rebuilds the list of hit rectangles that
 * the mouse handlers search. The hovered field links the two sides: mouse movement sets it and
 * asks for a repaint, and painting reads it to highlight the marker, so hit-testing reflects
 * whatever was painted last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CallRecords;
using CdrAnalyzer.Infrastructure.Settings;

namespace CallAnalysis
{
    public class TimelineControl : Panel
    {
        // event that fires when the user clicks on a call in the timeline
        public event EventHandler<CallRecord>? EntrySelected;
        private readonly ToolTip toolTip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 200 };
        private List<CallRecord> calls = new();
        private List<ActivityWindow> recs = new();
        /// <summary>
        /// Marker rectangles in scrolled content coordinates, refilled on every paint; empty until
        /// the first paint after data arrives.
        /// </summary>
        private readonly List<(RectangleF rect, CallRecord call)> hits = new();
        private DateTime start = DateTime.MinValue;
        private DateTime end = DateTime.MaxValue;
        private CallRecord? hovered;

        public TimelineControl()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            AutoScroll = true;
        }

        public void SetData(List<CallRecord> c, List<ActivityWindow> r)
        {
            calls = c ?? new();
            recs = r ?? new();
            hovered = null;

            if (calls.Count > 0)
            {
                start = calls.Min(x => x.DateTime);
                end = calls.Max(x => x.DateTime);
                // When every call has the same timestamp the span would be zero, so it is widened
                // to one hour; for example, a single call at 10:00 gives 10:00–11:00 and is drawn
                // at the left edge.
                if (end <= start) end = start.AddHours(1);
            }
            else
            {
                start = DateTime.MinValue;
                end = DateTime.MaxValue;
            }

            UpdateMinSize();
            Invalidate();
        }

        private void UpdateMinSize()
        {
            // Uses the same party grouping and 25-lane cap as OnPaint; for example, 3 parties give
            // a height of 36 + 108 + 40 = 184 and a width of at least 900.
            int rows = Math.Min(calls.GroupBy(x => Party(x)).Count(), 25);
            AutoScrollMinSize = new Size(Math.Max(900, Width), 36 + rows * 36 + 40);
        }

        // Group calls by party
        private static string Party(CallRecord c) => 
            string.IsNullOrWhiteSpace(c.OtherParty) ? AppText.Get("@Unknown") : c.OtherParty;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            // Drawing happens in content coordinates; the mouse handlers subtract
            // AutoScrollPosition so their points match these rectangles.
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            // Cleared first so markers from an earlier layout or data set cannot catch hovers or
            // clicks.
            hits.Clear();

            // Layout constants
            const int LabelX = 150;
            const int HeaderY = 8;
            // Bar width is at least 700; for example, a client width of 1000 gives 1000 - 150 - 20
            // = 830.
            int bw = Math.Max(700, ClientSize.Width - LabelX - 20);
            const int RowH = 28;

            // Draw axis and panel title
            DrawAxis(g, LabelX, HeaderY, bw, RowH);
            DrawTitle(g, LabelX, HeaderY + RowH + 4);

            // Draw party rows
            int y = HeaderY + RowH + 22;
            // Busiest parties come first; calls from parties beyond the 25th are never drawn or
            // hit-testable.
            var rowsData = calls.GroupBy(Party).OrderByDescending(x => x.Count()).Take(25).ToList();

            foreach (var row in rowsData)
            {
                // Every lane receives all activity windows, not only those of its party, so the
                // shading lines up across lanes.
                Swimlane(g, recs, LabelX, y, bw, 30);
                LabelText(g, row.Key, row.Count(), 8, y + 8);

                foreach (var call in row.OrderBy(x => x.DateTime))
                {
                    DrawCallRect(g, call, LabelX, y, bw, 30);
                }

                // Lanes are 30 pixels high, so a 36-pixel step leaves a 6-pixel gap.
                y += 36;
            }

            if (calls.Count == 0)
            {
                using var f = new Font(AppText.MainFont(), 10);
                using var gray = new SolidBrush(Color.Gray);
                g.DrawString(AppText.Get("#no_calls_in_timeline"), f, gray, LabelX, y + 20);
            }
        }

        private void DrawTitle(Graphics g, int LabelX, int y)
        {
            using var titleFont = new Font(AppText.MainFont(), 7.5f);
            using var grayBrush = new SolidBrush(Color.DimGray);
            g.DrawString(AppText.Get("@Timeline_(Calls_Only)"), titleFont, grayBrush, LabelX, y);
        }

        private void DrawAxis(Graphics g, int LabelX, int y, int width, int height)
        {
            using (var p = new Pen(Color.LightGray))
            {
                g.DrawLine(p, LabelX, y + height, LabelX + width, y + height);
            }

            using var f = new Font(AppText.MainFont(), 7.5f);
            using var b = new SolidBrush(Color.DimGray);
            g.DrawString(DateFormatter.FormatDateTime(start), f, b, LabelX, y);

            var te = DateFormatter.FormatDateTime(end);
            var sz = g.MeasureString(te, f);
            g.DrawString(te, f, b, LabelX + width - sz.Width, y);

            g.DrawString(AppText.Get("#swimLaneHeader"), f, b, LabelX + width / 2f - 20, y);

            var totalH = (end - start).TotalHours;
            // Ticks are drawn only for spans of up to 72 hours, one per whole hour up to 12; for
            // example, 5.5 hours gives 5 divisions and 4 interior tick lines, and spans under one
            // hour give none.
            if (totalH > 0 && totalH <= 72)
            {
                int ticks = Math.Min(12, (int)totalH);
                for (int i = 1; i < ticks; i++)
                {
                    float x = LabelX + (float)(i / (double)ticks * width);
                    g.DrawLine(Pens.LightGray, x, y + height - 4, x, y + height);
                }
            }
        }

        private void Swimlane(Graphics g, List<ActivityWindow> all, int LabelX, int y, int width, int height)
        {
            double totalSeconds = (end - start).TotalSeconds;
            if (totalSeconds <= 0) return;

            // Draw activity windows in amber
            foreach (var rec in all)
            {
                // Only windows lying entirely outside the call range are skipped, so partially
                // overlapping ones can extend past the bar ends.
                if (rec.End < start || rec.Start > end) continue;

                float left = LabelX + (float)((rec.Start - start).TotalSeconds / totalSeconds * width);
                float right = LabelX + (float)((rec.End - start).TotalSeconds / totalSeconds * width);

                using var bg = new SolidBrush(Color.FromArgb(50, 255, 193, 7)); // Amber background
                // A minimum width of 4 pixels keeps very short windows visible.
                g.FillRectangle(bg, left, y, Math.Max(4, right - left), height);
            }
        }

        private void LabelText(Graphics g, string label, int count, int LabelX, int y)
        {
            // Labels longer than 12 characters are cut to 12 and an ellipsis is added, so they fit
            // in the 150-pixel label column.
            string txt = label.Length > 12 ? 
                label.Substring(0, 12) + "..." : label;

            using var f = new Font(AppText.MainFont(), 8, FontStyle.Bold);
            using var b = new SolidBrush(Color.FromArgb(50, 50, 50));
            g.DrawString($"{txt}\r\n({count})", f, b, LabelX, y);
        }

        private void DrawCallRect(Graphics g, CallRecord call, int LabelX, int y, int width, int height)
        {
            double totalSeconds = (end - start).TotalSeconds;
            if (totalSeconds <= 0) return;

            // Time maps linearly onto the bar; for example, with a 10-hour span and an 800-pixel
            // bar, a call 2.5 hours in lands at LabelX + 200.
            float x = LabelX + (float)((call.DateTime - start).TotalSeconds / totalSeconds * width);
            bool incoming = IsIncoming(call);

            // Matched by RecordId rather than by reference, so the highlight follows the record
            // id.
            bool hover = hovered != null && hovered.RecordId == call.RecordId;
            var color = incoming ? Color.MediumPurple : Color.SteelBlue;
            if (hover) color = Color.OrangeRed;

            // Incoming calls are tall and narrow (7×12) and outgoing calls are wide and flat
            // (12×7), both centered vertically in the lane.
            int w = incoming ? 7 : 12;
            int h = incoming ? 12 : 7;
            var rect = new RectangleF(x - w / 2f, y + (height - h) / 2f, w, h);

            using var brush = new SolidBrush(color);
            g.FillRectangle(brush, rect);
            if (hover) g.DrawRectangle(Pens.DarkRed, rect.X, rect.Y, rect.Width, rect.Height);
            hits.Add((rect, call));
        }

        /// <summary>
        /// A call counts as incoming if either field contains "incoming" in any letter case; null
        /// fields are treated as empty.
        /// </summary>
        private static bool IsIncoming(CallRecord c) =>
            (c.Direction ?? "").IndexOf("incoming", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (c.CallType ?? "").IndexOf("incoming", StringComparison.OrdinalIgnoreCase) >= 0;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
            // On a miss, FirstOrDefault returns a default tuple whose call is null; where markers
            // overlap, the first one drawn wins.
            var hit = hits.FirstOrDefault(h => h.rect.Contains(p)).call;

            // Repaints only when the hovered call changes, which avoids a redraw on every mouse
            // move.
            if (hit != hovered)
            {
                hovered = hit;
                Invalidate();
            }

            if (hit != null)
            {
                toolTip.SetToolTip(this,
                    $"{DateFormatter.FormatDateTime(hit.DateTime)}\r\n" +
                    $"{hit.Direction}, Type: {hit.CallType}\r\n" +
                    $"Other: {hit.OtherParty ?? AppText.Get("@Unknown")}\r\n" +
                    $"Cell: {hit.CellId ?? AppText.Get("@Unknown")}\r\n" +
                    $"Site: {hit.SiteId ?? AppText.Get("@Unknown")}\r\n" +
                    $"Duration: {hit.Duration}s");
            }
            else
            {
                toolTip.SetToolTip(this, null);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            var p = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
            var hit = hits.FirstOrDefault(h => h.rect.Contains(p)).call;
            // Uses the rectangles from the most recent paint, the same ones that drive the hover
            // highlight.
            if (hit != null) EntrySelected?.Invoke(this, hit);
        }
    }
}
