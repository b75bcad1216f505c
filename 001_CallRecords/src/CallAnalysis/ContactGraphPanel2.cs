/*
 * Draws a call graph: main numbers in a left column, up to 24 busiest other contacts on a ring to
 * the right, and up to six handsets along the bottom, with links and edges painted before the
 * nodes so that nodes sit on top. Every paint clears and rebuilds the shared position map, and the
 * click and hover handlers read that map. Hit tests therefore always match the last painted frame.
 * SetData swaps in new lists, drops selection and hover, and asks for a repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using UiText = App.UiText;

namespace CallAnalysis
{
    public class ContactGraphPanel2 : Panel
    {
        /// <summary>
        /// Set by a click on a ring contact and cleared by any other click or by SetData; OnPaint
        /// highlights the node that compares equal to it with ==.
        /// </summary>
        private ContactNode selectedContact;
        /// <summary>
        /// Prefixed position key of the node under the cursor, or null; OnPaint compares it with
        /// each node's key to choose the highlight.
        /// </summary>
        private string hoverKey;

        /// <summary>
        /// Raised only for contacts on the secondary ring, because FindContactAt searches only
        /// those keys.
        /// </summary>
        public event EventHandler<ContactNode> ContactSelected;
        /// <summary>
        /// Carries the device identifier with its key prefix removed.
        /// </summary>
        public event EventHandler<string> ImeiSelected;

        private List<ContactNode> contacts = new List<ContactNode>();
        private List<ImeiProfile> devices = new List<ImeiProfile>();
        /// <summary>
        /// Maps a prefixed key to a node's centre; the prefix keeps main numbers, ring contacts and
        /// devices apart even when they share the same number text.
        /// </summary>
        private readonly Dictionary<string, PointF> nodePositions = new Dictionary<string, PointF>(StringComparer.OrdinalIgnoreCase);

        public ContactGraphPanel2()
        {
            // Hover changes call Invalidate often, so buffering stops the panel flickering on each
            // repaint.
            DoubleBuffered = true;
            BackColor = Color.White;
            Padding = new Padding(8);
        }

        /// <summary>
        /// Null lists become empty lists, so later code never checks for null. Selection and hover
        /// are cleared because they may point at nodes that are no longer in the data.
        /// </summary>
        public void SetData(List<ContactNode> contactList, List<ImeiProfile> deviceList = null)
        {
            contacts = contactList ?? new List<ContactNode>();
            devices = deviceList ?? new List<ImeiProfile>();
            selectedContact = null;
            hoverKey = null;
            nodePositions.Clear();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Positions are rebuilt from scratch on every paint, so keys from earlier data cannot
            // linger in hit tests.
            this.nodePositions.Clear();
            this.DrawLegend(graphics);

            if (contacts == null || contacts.Count == 0)
            {
                DrawMessage(graphics, UiText.hio());
                return;
            }

            var primary = contacts.Where(n => n.IsPrimary).ToList();
            // Only the 24 contacts with the most calls are placed on the ring; contacts that are
            // neither main nor in that set are not drawn and cannot be clicked.
            var secondary = contacts.Where(n => !n.IsPrimary).OrderByDescending(n => n.TotalCalls).Take(24).ToList();

            if (primary.Count == 0)
            {
                DrawMessage(graphics, UiText.hip());
                return;
            }

            int headerHeight = 48;
            // The area starts below the 48 px legend band. For a 600×500 panel it is 576 wide and
            // 432 tall, with its top at 56.
            var area = new Rectangle(12, headerHeight + 8, Width - 24, Height - headerHeight - 20);

            var primaryPositions = new Dictionary<string, PointF>(StringComparer.OrdinalIgnoreCase);
            float primaryX = area.Left + area.Width * 0.22f;
            float primaryTop = area.Top + 40;
            // Rows share the height left after 80 px of margin and are never closer than 36 px. A
            // 432 px area with 4 main numbers gives (432−80)/4 = 88 px per row.
            float primarySpacing = Math.Max(36, (area.Height - 80f) / Math.Max(1, primary.Count));

            for (int i = 0; i < primary.Count; i++)
            {
                var point = new PointF(primaryX, primaryTop + i * primarySpacing);
                primaryPositions[primary[i].Number] = point;
                nodePositions[UiText.hiq() + primary[i].Number] = point;
            }

            var secondaryPositions = this.LayoutSecondary(area, secondary);
            foreach (var entry in secondaryPositions)
            {
                nodePositions[UiText.fwp() + entry.Key] = entry.Value;
            }

            var devicePositions = this.LayoutDevices(area, devices, primaryPositions);
            // The maximum is taken over all contacts, not just the drawn ones, and is at least 1
            // so that node scaling never divides by zero. The list is non-empty here, so Max
            // cannot throw.
            int maxCalls = Math.Max(1, contacts.Max(n => n.TotalCalls));
            foreach (var device in devicePositions)
            {
                // Finds the profile that produced this device key so its numbers can be linked.
                var profile = devices.FirstOrDefault(d => UiText.hic() + d.Imei == device.Key);
                if (profile != null)
                {
                    foreach (string number in profile.MobileNumbers)
                    {
                        string numberKey = UiText.hiq() + number;
                        // Only numbers placed as main nodes have a matching key, so handsets link
                        // only to drawn main numbers.
                        if (nodePositions.TryGetValue(numberKey, out PointF numberPoint))
                        {
                            DrawDeviceLink(graphics, device.Value, numberPoint);
                        }
                    }
                }
            }

            // Edges go only from main numbers to contacts shown on the ring; an edge whose target
            // is not in the top 24 is skipped.
            foreach (var source in primary)
            {
                if (primaryPositions.TryGetValue(source.Number, out var sourcePoint))
                {
                    foreach (var edge in source.Edges)
                    {
                        if (secondaryPositions.TryGetValue(edge.TargetNumber, out var targetPoint))
                        {
                            this.DrawEdge(graphics, sourcePoint, targetPoint, edge);
                        }
                    }
                }
            }

            foreach (var node in primary)
            {
                if (primaryPositions.TryGetValue(node.Number, out var nodePoint))
                {
                    // A main node is highlighted when it is the selected contact or when the
                    // cursor is over its key.
                    this.DrawNode(graphics, nodePoint, node.Number, node.TotalCalls, maxCalls, NodeKind.Primary, node == selectedContact || hoverKey == UiText.hiq() + node.Number);
                }
            }

            foreach (var node in secondary)
            {
                if (secondaryPositions.TryGetValue(node.Number, out var nodePoint))
                {
                    this.DrawNode(graphics, nodePoint, node.Number, node.TotalCalls, maxCalls, NodeKind.Secondary, node == selectedContact || hoverKey == UiText.fwp() + node.Number);
                }
            }

            foreach (var device in devicePositions)
            {
                // Drops the first two characters of the key to show the bare identifier.
                string label = device.Key.StartsWith(UiText.hic()) ? device.Key.Substring(2) : device.Key;
                this.DrawNode(graphics, device.Value, label, 0, 1, NodeKind.Device, hoverKey == device.Key);
            }
        }

        private enum NodeKind
        {
            Primary,
            Secondary,
            Device
        }

        /// <summary>
        /// Places at most six devices in a row near the bottom of the area, spread between 35% and
        /// 65% of its width. With 3 devices and a width of 1000 and left edge 12, the step is 150
        /// and x is 362, 512 and 662. A single device sits at the 35% point. Each position is also
        /// written into the shared map so that hit tests can find it.
        /// </summary>
        private Dictionary<string, PointF> LayoutDevices(Rectangle area, List<ImeiProfile> profiles, Dictionary<string, PointF> primaryPositions)
        {
            var result = new Dictionary<string, PointF>(StringComparer.OrdinalIgnoreCase);
            var shown = (profiles ?? new List<ImeiProfile>()).Take(6).ToList();
            if (shown.Count == 0)
            {
                return result;
            }

            float y = area.Bottom - 28;
            float startX = area.Left + area.Width * 0.35f;
            float step = shown.Count > 1 ? (area.Width * 0.30f) / (shown.Count - 1) : 0f;

            for (int i = 0; i < shown.Count; i++)
            {
                string key = UiText.hic() + shown[i].Imei;
                var point = new PointF(startX + i * step, y);
                result[key] = point;
                this.nodePositions[key] = point;
            }

            return result;
        }

        /// <summary>
        /// Spaces nodes evenly around a circle centred at 68% across and 45% down the area, with a
        /// radius of 30% of the shorter side. The angle starts at −π/2, so the first and busiest
        /// node sits at the top and the rest follow clockwise on screen. Four nodes land at the
        /// top, right, bottom and left.
        /// </summary>
        private Dictionary<string, PointF> LayoutSecondary(Rectangle area, List<ContactNode> nodes)
        {
            var result = new Dictionary<string, PointF>(StringComparer.OrdinalIgnoreCase);
            if (nodes.Count == 0)
            {
                return result;
            }

            float centerX = area.Left + area.Width * 0.68f;
            float centerY = area.Top + area.Height * 0.45f;
            float radius = Math.Min(area.Width, area.Height) * 0.30f;
            for (int i = 0; i < nodes.Count; i++)
            {
                double angle = (Math.PI * 2 * i / nodes.Count) - (Math.PI / 2);
                result[nodes[i].Number] = new PointF(centerX + (float)(Math.Cos(angle) * radius), centerY + (float)(Math.Sin(angle) * radius));
            }

            return result;
        }

        private static void DrawDeviceLink(Graphics graphics, PointF from, PointF to)
        {
            using (var pen = new Pen(Color.FromArgb(140, 156, 39, 176), 1.5f) { DashStyle = DashStyle.Dot })
            {
                graphics.DrawLine(pen, from, to);
            }
        }

        /// <summary>
        /// Green when the main number placed at least as many calls as it received, so ties count
        /// as outgoing; blue otherwise. The line is always drawn from the main number toward the
        /// contact.
        /// </summary>
        private void DrawEdge(Graphics graphics, PointF from, PointF to, CallPairSummary summary)
        {
            using (var outgoingPen = new Pen(Color.FromArgb(180, 46, 125, 50), 2f))
            using (var incomingPen = new Pen(Color.FromArgb(180, 25, 118, 210), 2f))
            {
                var pen = summary.OutgoingFromSource >= summary.IncomingToSource ? outgoingPen : incomingPen;
                graphics.DrawLine(pen, from, to);
                DrawArrowHead(graphics, pen, from, to);
            }
        }

        /// <summary>
        /// Lines shorter than 20 px get no mark. Otherwise it finds the point 16 px back from the
        /// target along the line, just outside a typical node, and draws two 5 px strokes from
        /// there at right angles to the line, one on each side.
        /// </summary>
        private static void DrawArrowHead(Graphics graphics, Pen pen, PointF from, PointF to)
        {
            float dx = to.X - from.X;
            float dy = to.Y - from.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 20f)
            {
                return;
            }

            float ux = dx / length;
            float uy = dy / length;
            var tip = new PointF(to.X - ux * 16f, to.Y - uy * 16f);
            var left = new PointF(tip.X - uy * 5f, tip.Y + ux * 5f);
            var right = new PointF(tip.X + uy * 5f, tip.Y - ux * 5f);
            graphics.DrawLine(pen, tip, left);
            graphics.DrawLine(pen, tip, right);
        }

        private void DrawNode(Graphics graphics, PointF center, string label, int calls, int maxCalls, NodeKind kind, bool highlighted)
        {
            // Devices are fixed 20×20 squares whatever their call count; the calls and maxCalls
            // arguments are not used here.
            if (kind == NodeKind.Device)
            {
                float half = 10f;
                var box = new RectangleF(center.X - half, center.Y - half, half * 2f, half * 2f);
                using (var fill = new SolidBrush(highlighted ? Color.FromArgb(240, 186, 104, 200) : Color.FromArgb(200, 186, 104, 200)))
                {
                    graphics.FillRectangle(fill, box);
                }

                using (var border = new Pen(Color.Purple, highlighted ? 2f : 1f))
                {
                    graphics.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
                }

                // Identifiers longer than 8 characters are cut to 8 and given a suffix.
                label = label.Length > 8 ? label.Substring(0, 8) + UiText.fod() : label;
                using (var font = new Font(UiText.dso(), 6.5f))
                using (var textBrush = new SolidBrush(Color.DimGray))
                {
                    var size = graphics.MeasureString(label, font);
                    graphics.DrawString(label, font, textBrush, center.X - size.Width / 2, center.Y + half + 2);
                }
                return;
            }

            float minRadius = kind == NodeKind.Primary ? 14f : 8f;
            float maxRadius = kind == NodeKind.Primary ? 22f : 18f;
            // Radius grows linearly with the share of the maximum call count. Main nodes range
            // from 14 to 22 px and ring nodes from 8 to 18 px; a ring contact with 50 of 200 calls
            // gets 8 + 10 × 0.25 = 10.5.
            float radius = minRadius + (maxRadius - minRadius) * ((float)calls / Math.Max(1, maxCalls));
            var color = kind == NodeKind.Primary ? Color.FromArgb(230, 0, 120, 215) : Color.FromArgb(220, 100, 100, 100);
            if (highlighted)
            {
                color = Color.FromArgb(240, 255, 140, 0);
            }

            using (var fill = new SolidBrush(color))
            {
                graphics.FillEllipse(fill, center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
            }

            using (var border = new Pen(highlighted ? Color.OrangeRed : (kind == NodeKind.Primary ? Color.DarkBlue : Color.DimGray), highlighted ? 2.5f : 1.5f))
            {
                graphics.DrawEllipse(border, center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
            }

            // Labels longer than 11 characters are cut to 11 and given a suffix, then centred 2 px
            // below the circle.
            string text = label.Length > 11 ? label.Substring(0, 11) + UiText.fod() : label;
            using (var font = new Font(UiText.dso(), 7.5f))
            using (var textBrush = new SolidBrush(Color.Black))
            {
                var size = graphics.MeasureString(text, font);
                graphics.DrawString(text, font, textBrush, center.X - size.Width / 2, center.Y + radius + 2);
            }
        }

        private void DrawLegend(Graphics graphics)
        {
            using (var font = new Font(UiText.dso(), 8))
            using (var brush = new SolidBrush(Color.DimGray))
            {
                // The two legend lines at y 8 and 24 fit inside the 48 px band kept clear above
                // the drawing area.
                graphics.DrawString(UiText.hir(), font, brush, 12, 8);
                graphics.DrawString(UiText.his(), font, brush, 12, 24);
            }
        }

        private static void DrawMessage(Graphics graphics, string message)
        {
            using (var font = new Font(UiText.dso(), 10f))
            using (var brush = new SolidBrush(Color.Gray))
            {
                var size = graphics.MeasureString(message, font);
                // Centres the text in the visible clip bounds, used when there is nothing to draw.
                graphics.DrawString(message, font, brush, (graphics.VisibleClipBounds.Width - size.Width) / 2, (graphics.VisibleClipBounds.Height - size.Height) / 2);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A ring contact is checked before devices, so a click where both are in range selects
            // the contact.
            var contact = this.FindContactAt(e.Location);
            if (contact != null)
            {
                selectedContact = contact;
                Invalidate();
                ContactSelected?.Invoke(this, contact);
                return;
            }

            var imei = this.FindImeiAt(e.Location);
            // A click anywhere else clears the selection, even when it hits no device.
            selectedContact = null;
            Invalidate();
            if (!string.IsNullOrEmpty(imei))
            {
                ImeiSelected?.Invoke(this, imei);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var key = FindKeyAt(e.Location);
            // Repaints only when the hovered key changes, not on every mouse movement.
            if (key != hoverKey)
            {
                hoverKey = key;
                Invalidate();
            }
        }

        private ContactNode FindContactAt(Point location)
        {
            // DefaultIfEmpty keeps Max from throwing on an empty list, and the floor of 1 keeps
            // the division below finite.
            int maxCalls = Math.Max(1, (contacts.DefaultIfEmpty(new ContactNode()).Max(n => n.TotalCalls)));
            ContactNode best = null;
            float bestDistance = float.MaxValue;
            foreach (var entry in nodePositions.Where(kv => kv.Key.StartsWith(UiText.fwp(), StringComparison.Ordinal)))
            {
                var contact = contacts.FirstOrDefault(n => string.Equals(n.Number, entry.Key.Substring(2), StringComparison.OrdinalIgnoreCase));
                if (contact == null)
                {
                    continue;
                }

                // Repeats the ring-node radius formula, 8 to 18 px, and allows 6 px of slack
                // around it. A node with radius 10 accepts clicks up to 16 px away, which is 256
                // when squared.
                float radius = 8f + 10f * ((float)contact.TotalCalls / maxCalls);
                // Squared distances are compared against squared limits, so no square root is
                // needed.
                float distance = DistanceSquared(location, entry.Value);
                if (distance <= (radius + 6f) * (radius + 6f) && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = contact;
                }
            }

            return best;
        }

        private string FindImeiAt(Point location)
        {
            string bestKey = null;
            float bestDistance = float.MaxValue;
            foreach (var entry in nodePositions.Where(kv => kv.Key.StartsWith(UiText.hic(), StringComparison.Ordinal)))
            {
                float distance = DistanceSquared(location, entry.Value);
                // 625 is 25 squared, so a device responds within 25 px of its centre, a little
                // beyond its 20 px square.
                if (distance < 625f && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestKey = entry.Key;
                }
            }

            // Drops the first two characters of the key to return the bare identifier; a key of
            // two characters or fewer gives null.
            return bestKey == null || bestKey.Length <= 2 ? null : bestKey.Substring(2);
        }

        /// <summary>
        /// Searches every node of every kind and returns the nearest key within 20 px (400
        /// squared), or null. This value drives the hover highlight.
        /// </summary>
        private string FindKeyAt(Point location)
        {
            string bestKey = null;
            float bestDistance = float.MaxValue;
            foreach (var entry in nodePositions)
            {
                float distance = DistanceSquared(location, entry.Value);
                if (distance < 400f && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestKey = entry.Key;
                }
            }

            return bestKey;
        }

        private static float DistanceSquared(Point location, PointF point)
        {
            return (point.X - location.X) * (point.X - location.X) + (point.Y - location.Y) * (point.Y - location.Y);
        }
    }
}
