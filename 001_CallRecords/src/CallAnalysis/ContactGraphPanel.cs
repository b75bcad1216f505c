/*
 * Draws one call-record analysis result as a node graph and turns mouse movement and clicks into
 * hover highlights, tooltips and a selection event. SetReport stores the findings and clears all
 * view state. OnPaint then rebuilds the node positions and tooltip texts from scratch on every
 * repaint. Dataset nodes are laid out first, because each IMEI, site, direct-contact and
 * shared-contact edge looks up its dataset endpoint in that same position map. The mouse handlers
 * only hit-test against the positions from the last paint, so hover and click results always match
 * what was last drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CallAnalysis
{
    /// <summary>
    /// Node keys are a one-letter kind plus a colon plus a value, for example "d:7" or "i:"
    /// followed by the IMEI. Both the position map and the tooltip map are keyed this way, and
    /// OnMouseClick splits the key back into its kind and value.
    /// </summary>
    public class ContactGraphPanel : Panel
    {
        /// <summary>
        /// Limits how many dataset nodes SelectVisibleDatasets returns. DrawHeader also reports
        /// this number when some datasets are left out.
        /// </summary>
        private const int MaxNodes = 48;

        /// <summary>
        /// Null until SetReport is called. OnPaint then shows only the empty message.
        /// </summary>
        private CrossDatasetFindings findings;
        /// <summary>
        /// Hover key and click key, both compared against node keys in OnPaint to draw highlighted
        /// nodes. SetReport resets both because keys from an older report may no longer exist.
        /// </summary>
        private string hoveredKey;
        private string selectedKey;
        /// <summary>
        /// Written by OnPaint through SelectVisibleDatasets before DrawHeader reads it, so the
        /// header note always matches the current layout.
        /// </summary>
        private int hiddenCount;

        /// <summary>
        /// Raised only by OnMouseClick when the click lands within reach of a drawn node.
        /// </summary>
        public event EventHandler<NodeSelectedArgs> NodeSelected;

        /// <summary>
        /// Dataset ids marked in the tree. They only change node styling and tooltip text, not
        /// which datasets are shown.
        /// </summary>
        private HashSet<int> selectedDatasetIds = new HashSet<int>();
        /// <summary>
        /// Both maps are cleared and refilled on every paint. A later key that differs only by
        /// letter case overwrites an earlier one, so only the last node with that key stays
        /// hit-testable.
        /// </summary>
        private readonly Dictionary<string, PointF> nodePositions = new Dictionary<string, PointF>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> nodeTooltips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tooltips appear after 300 ms and hide after 8000 ms.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 300 };

        public ContactGraphPanel()
        {
            // Double buffering avoids flicker, because every hover change repaints the whole
            // panel.
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// A null id list becomes an empty set, so no dataset is drawn as selected. The set is
        /// copied, so later changes to the caller's collection have no effect until the next call.
        /// </summary>
        public void SetReport(CrossDatasetFindings report, IEnumerable<int> selectedIds = null)
        {
            findings = report;
            selectedDatasetIds = selectedIds != null ? new HashSet<int>(selectedIds) : new HashSet<int>();
            hoveredKey = null;
            selectedKey = null;
            nodePositions.Clear();
            nodeTooltips.Clear();
            hiddenCount = 0;
            Invalidate();
        }

        /// <summary>
        /// Forms the key for a dataset node; for example, id 12 gives "d:12". OnPaint,
        /// FindDatasetKey and the edge loops must all use this so their lookups agree.
        /// </summary>
        private static string DatasetKey(int datasetId)
        {
            return "d:" + datasetId;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Positions from the previous paint are dropped so that hit-testing never finds nodes
            // that are no longer drawn.
            nodePositions.Clear();
            nodeTooltips.Clear();

            // A null report, a null summary list or an empty summary list all lead to the centred
            // message and no nodes.
            if (findings?.PerDatasetSummaries == null || findings.PerDatasetSummaries.Count == 0)
            {
                DrawEmptyMessage(graphics, "Run dataset analysis to view correlations.");
                return;
            }

            // The drawing area leaves 20 px at each side and starts 56 px down, below the two
            // header lines.
            Rectangle area = new Rectangle(20, 56, Width - 40, Height - 70);
            // Must run before DrawHeader, because it sets hiddenCount through the out parameter.
            List<DatasetSummary> datasets = SelectVisibleDatasets(findings, out hiddenCount);
            // Edges only connect to datasets in this map. ToDictionary throws if two summaries
            // share a DatasetId.
            Dictionary<int, DatasetSummary> visible = datasets.ToDictionary(d => d.DatasetId, d => d);

            DrawHeader(graphics);

            float left = area.Left + 40;
            float baseline = area.Top + area.Height * 0.45f;
            // Dataset nodes sit evenly on one horizontal line at 45% of the area height. For a
            // panel 800 px wide with 5 datasets, the area is 760 wide and spacing is (760 - 80) /
            // 4 = 170. The x values are then 60, 230, 400, 570 and 740. A single dataset gets
            // spacing 0 and sits at x = 60.
            float spacing = datasets.Count > 1 ? (area.Width - 80f) / (datasets.Count - 1) : 0f;

            for (int i = 0; i < datasets.Count; i++)
            {
                DatasetSummary dataset = datasets[i];
                string key = DatasetKey(dataset.DatasetId);
                PointF position = new PointF(left + i * spacing, baseline);
                nodePositions[key] = position;
                bool selected = selectedDatasetIds.Contains(dataset.DatasetId);
                nodeTooltips[key] = $"{dataset.CdrName} | {dataset.MobileNumber} | dataset {dataset.DatasetId} | {dataset.RecordCount:n0} recs" + (selected ? " (selected)" : string.Empty);

                // Selected datasets get a marker prefix on their label as well as the gold outline
                // from DrawDatasetNode.
                string label = selected ? "\u25a2 " + dataset.CdrName : dataset.CdrName;
                DrawDatasetNode(graphics, position, label, dataset.MobileNumber, key == hoveredKey || key == selectedKey, selected);
            }

            int imeiIndex = 0;
            // At most 8 IMEI nodes sit in a row 30 px below the area top. With the (index - 4) *
            // 55 offset they range from 220 px left of centre to 165 px right of it.
            foreach (ImeiSharing imei in (findings.SharedImeis ?? new List<ImeiSharing>()).Take(8))
            {
                string key = "i:" + imei.Imei;
                PointF position = new PointF(area.Left + area.Width * 0.5f + (imeiIndex - 4) * 55, area.Top + 30);
                nodePositions[key] = position;
                nodeTooltips[key] = "IMEI " + imei.Imei + " | datasets: " + string.Join(", ", imei.Subjects.Select(d => d.CdrName));
                DrawImeiNode(graphics, position, imei.Imei, key == hoveredKey || key == selectedKey);

                foreach (DatasetSummary subject in imei.Subjects ?? new List<DatasetSummary>())
                {
                    // A subject is skipped when its dataset was trimmed away, so no edge is drawn
                    // to a missing endpoint.
                    if (!visible.ContainsKey(subject.DatasetId) || !nodePositions.TryGetValue(DatasetKey(subject.DatasetId), out PointF datasetPosition))
                    {
                        continue;
                    }

                    DrawEdge(graphics, position, datasetPosition, Color.FromArgb(180, 156, 39, 176), "IMEI link", 1.5f);
                }

                imeiIndex++;
            }

            int siteIndex = 0;
            foreach (SharedLocation location in (findings.SharedLocations ?? new List<SharedLocation>()).Take(6))
            {
                // A site node uses SiteId when present and CellId when it is blank, for its key,
                // tooltip and label alike.
                string key = "l:" + location.SiteOrCellId;
                // At most 6 site nodes sit 30 px above the area bottom, offset by (index - 3) *
                // 60: from 180 px left of centre to 120 px right.
                PointF position = new PointF(area.Left + area.Width * 0.5f + (siteIndex - 3) * 60, area.Bottom - 30);
                nodePositions[key] = position;
                nodeTooltips[key] = "Site " + location.SiteOrCellId + " | datasets: " + string.Join(", ", location.Subjects.Select(s => s.SubjectLabel));
                DrawSiteNode(graphics, position, location.SiteOrCellId, key == hoveredKey || key == selectedKey);

                foreach (LocationSubject subject in location.Subjects ?? new List<LocationSubject>())
                {
                    if (!visible.ContainsKey(subject.DatasetId) || !nodePositions.TryGetValue(DatasetKey(subject.DatasetId), out PointF datasetPosition))
                    {
                        continue;
                    }

                    DrawEdge(graphics, datasetPosition, position, Color.FromArgb(160, 0, 150, 136), "cell link", 1.2f);
                }

                siteIndex++;
            }

            // Only the first 12 direct contacts are drawn. They have no node of their own, just a
            // thicker red edge between two dataset nodes.
            foreach (DirectContact contact in (findings.DirectContacts ?? new List<DirectContact>()).Take(12))
            {
                // Both sides must resolve to a visible dataset. If either side matches nothing,
                // the contact is skipped.
                if (FindDatasetKey(datasets, contact.SubjectA, contact.MobileA, out string keyA) && FindDatasetKey(datasets, contact.SubjectB, contact.MobileB, out string keyB))
                {
                    if (nodePositions.TryGetValue(keyA, out PointF positionA) && nodePositions.TryGetValue(keyB, out PointF positionB))
                    {
                        DrawEdge(graphics, positionA, positionB, Color.FromArgb(200, 211, 47, 47), $"{contact.TotalActivity} events", 2.5f);
                    }
                }
            }

            int contactIndex = 0;
            foreach (SharedContact shared in (findings.SharedContacts ?? new List<SharedContact>()).Take(10))
            {
                string key = "c:" + shared.Contact;
                // Shared contacts alternate between the left and right edges of the area. Each
                // pair shares a row, and rows are 36 px apart starting 80 px below the top. Index
                // 0 goes left and index 1 goes right on the first row; index 2 goes left on the
                // next row.
                float x = contactIndex % 2 == 0 ? area.Left + 10 : area.Right - 10;
                PointF position = new PointF(x, area.Top + 80 + (contactIndex / 2) * 36);
                nodePositions[key] = position;
                nodeTooltips[key] = "Contact " + shared.Contact + " | " + string.Join(", ", shared.Subjects.Select(s => s.SubjectLabel));
                DrawContactNode(graphics, position, shared.Contact, key == hoveredKey || key == selectedKey);

                foreach (SubjectActivity subject in shared.Subjects ?? new List<SubjectActivity>())
                {
                    if (!visible.ContainsKey(subject.DatasetId) || !nodePositions.TryGetValue(DatasetKey(subject.DatasetId), out PointF datasetPosition))
                    {
                        continue;
                    }

                    DrawEdge(graphics, position, datasetPosition, Color.FromArgb(150, 255, 152, 0), "shared #", 1.0f);
                }

                contactIndex++;
            }
        }

        /// <summary>
        /// Searches only the given visible datasets. A non-blank mobile number is tried first, then
        /// the name, both ignoring case. The first match in list order wins, and false leaves key
        /// null.
        /// </summary>
        private static bool FindDatasetKey(List<DatasetSummary> datasets, string cdrName, string mobileNumber, out string key)
        {
            key = null;
            if (datasets == null || datasets.Count == 0)
            {
                return false;
            }

            DatasetSummary match = null;
            if (!string.IsNullOrWhiteSpace(mobileNumber))
            {
                match = datasets.FirstOrDefault(d => string.Equals(d.MobileNumber, mobileNumber, StringComparison.OrdinalIgnoreCase));
            }

            if (match == null && !string.IsNullOrWhiteSpace(cdrName))
            {
                match = datasets.FirstOrDefault(d => string.Equals(d.CdrName, cdrName, StringComparison.OrdinalIgnoreCase));
            }

            if (match == null)
            {
                return false;
            }

            key = DatasetKey(match.DatasetId);
            return true;
        }

        /// <summary>
        /// Returns a copy of every summary when there are at most MaxNodes. Otherwise it collects
        /// the ids of all datasets named by any shared IMEI, site, contact or direct contact. Those
        /// come first in their original order, followed by the rest, and the list is cut at
        /// MaxNodes. For example, 60 datasets with 30 linked give 30 linked plus the first 18
        /// unlinked, and hidden = 12.
        /// </summary>
        private static List<DatasetSummary> SelectVisibleDatasets(CrossDatasetFindings report, out int hidden)
        {
            hidden = 0;
            List<DatasetSummary> all = report.PerDatasetSummaries ?? new List<DatasetSummary>();
            if (all.Count <= MaxNodes)
            {
                return all.ToList();
            }

            // Subject ids of zero or below are not counted as linked in the three subject loops.
            HashSet<int> sharedDatasetIds = new HashSet<int>();
            foreach (ImeiSharing imei in report.SharedImeis ?? new List<ImeiSharing>())
            {
                foreach (DatasetSummary subject in imei.Subjects ?? new List<DatasetSummary>())
                {
                    if (subject.DatasetId > 0)
                    {
                        sharedDatasetIds.Add(subject.DatasetId);
                    }
                }
            }

            foreach (SharedLocation location in report.SharedLocations ?? new List<SharedLocation>())
            {
                foreach (LocationSubject subject in location.Subjects ?? new List<LocationSubject>())
                {
                    if (subject.DatasetId > 0)
                    {
                        sharedDatasetIds.Add(subject.DatasetId);
                    }
                }
            }

            foreach (SharedContact shared in report.SharedContacts ?? new List<SharedContact>())
            {
                foreach (SubjectActivity subject in shared.Subjects ?? new List<SubjectActivity>())
                {
                    if (subject.DatasetId > 0)
                    {
                        sharedDatasetIds.Add(subject.DatasetId);
                    }
                }
            }

            // Unlike FindDatasetKey, this matches a dataset on either its name or its mobile
            // number in a single pass. It also applies no id filter.
            foreach (DirectContact contact in report.DirectContacts ?? new List<DirectContact>())
            {
                DatasetSummary sideA = all.FirstOrDefault(d => string.Equals(d.CdrName, contact.SubjectA, StringComparison.OrdinalIgnoreCase) || string.Equals(d.MobileNumber, contact.MobileA, StringComparison.OrdinalIgnoreCase));
                DatasetSummary sideB = all.FirstOrDefault(d => string.Equals(d.CdrName, contact.SubjectB, StringComparison.OrdinalIgnoreCase) || string.Equals(d.MobileNumber, contact.MobileB, StringComparison.OrdinalIgnoreCase));
                if (sideA != null) sharedDatasetIds.Add(sideA.DatasetId);
                if (sideB != null) sharedDatasetIds.Add(sideB.DatasetId);
            }

            List<DatasetSummary> shared2 = all.Where(d => sharedDatasetIds.Contains(d.DatasetId)).ToList();
            List<DatasetSummary> others = all.Where(d => !sharedDatasetIds.Contains(d.DatasetId)).ToList();
            List<DatasetSummary> selection = shared2.Concat(others).Take(MaxNodes).ToList();
            hidden = all.Count - selection.Count;
            return selection;
        }

        private void DrawHeader(Graphics graphics)
        {
            using (Font font = new Font(App.UiText.dso(), 8f))
            using (SolidBrush brush = new SolidBrush(Color.DimGray))
            {
                graphics.DrawString("Correlation graph (force layout, max 48 nodes)", font, brush, 12, 8);
                string warning = findings?.InterpretationWarning ?? string.Empty;
                // Only built when datasets were trimmed. The App.UiText pieces are joined around
                // MaxNodes, the total summary count and the hidden count.
                string hiddenNote = hiddenCount > 0
                    ? App.UiText.hik() + MaxNodes + App.UiText.ern() + findings.PerDatasetSummaries.Count + App.UiText.hil() + hiddenCount + App.UiText.him()
                    : string.Empty;
                graphics.DrawString(warning + hiddenNote + " | * marks nodes selected in the dataset tree", font, brush, 12, 24);
            }
        }

        /// <summary>
        /// Draws a circle of radius 18 around the centre. Hover or click raises fill opacity and
        /// thickens the outline from 1.5 to 2.5, and tree selection overrides both with a 3.5 gold
        /// outline and bold label.
        /// </summary>
        private static void DrawDatasetNode(Graphics graphics, PointF center, string label, string subLabel, bool highlighted, bool selected)
        {
            float radius = 18f;
            using (SolidBrush fill = new SolidBrush(highlighted ? Color.FromArgb(240, 0, 120, 215) : Color.FromArgb(220, 0, 120, 215)))
            {
                graphics.FillEllipse(fill, center.X - radius, center.Y - radius, radius * 2, radius * 2);
            }

            using (Pen outline = new Pen(selected ? Color.Goldenrod : Color.DarkBlue, selected ? 3.5f : (highlighted ? 2.5f : 1.5f)))
            {
                graphics.DrawEllipse(outline, center.X - radius, center.Y - radius, radius * 2, radius * 2);
            }

            DrawNodeLabel(graphics, center, label, subLabel, radius + 4, selected);
        }

        /// <summary>
        /// Draws a 24 px square centred on the point, with its label 16 px below the centre.
        /// </summary>
        private static void DrawImeiNode(Graphics graphics, PointF center, string label, bool highlighted)
        {
            float size = 12f;
            RectangleF bounds = new RectangleF(center.X - size, center.Y - size, size * 2, size * 2);
            using (SolidBrush fill = new SolidBrush(highlighted ? Color.FromArgb(230, 156, 39, 176) : Color.FromArgb(200, 186, 104, 200)))
            {
                graphics.FillRectangle(fill, bounds);
            }

            using (Pen outline = new Pen(Color.Purple, highlighted ? 2f : 1f))
            {
                graphics.DrawRectangle(outline, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }

            DrawSmallLabel(graphics, center, label, size + 4);
        }

        private static void DrawContactNode(Graphics graphics, PointF center, string label, bool highlighted)
        {
            float size = 10f;
            // A diamond whose four corners lie 10 px above, right of, below and left of the
            // centre.
            PointF[] points = { new PointF(center.X, center.Y - size), new PointF(center.X + size, center.Y), new PointF(center.X, center.Y + size), new PointF(center.X - size, center.Y) };
            using (SolidBrush fill = new SolidBrush(highlighted ? Color.FromArgb(230, 255, 152, 0) : Color.FromArgb(200, 255, 183, 77)))
            {
                graphics.FillPolygon(fill, points);
            }

            using (Pen outline = new Pen(Color.DarkOrange, highlighted ? 2f : 1f))
            {
                graphics.DrawPolygon(outline, points);
            }

            DrawSmallLabel(graphics, center, label, size + 4);
        }

        private static void DrawSiteNode(Graphics graphics, PointF center, string label, bool highlighted)
        {
            float size = 11f;
            // A triangle with its apex 11 px above the centre and its base 6.6 px below it.
            PointF[] points = { new PointF(center.X, center.Y - size), new PointF(center.X + size, center.Y + size * 0.6f), new PointF(center.X - size, center.Y + size * 0.6f) };
            using (SolidBrush fill = new SolidBrush(highlighted ? Color.FromArgb(230, 0, 150, 136) : Color.FromArgb(200, 77, 182, 172)))
            {
                graphics.FillPolygon(fill, points);
            }

            using (Pen outline = new Pen(Color.Teal, highlighted ? 2f : 1f))
            {
                graphics.DrawPolygon(outline, points);
            }

            DrawSmallLabel(graphics, center, label, size + 6);
        }

        /// <summary>
        /// Draws a straight line only. The label argument is not drawn.
        /// </summary>
        private static void DrawEdge(Graphics graphics, PointF from, PointF to, Color color, string label, float width)
        {
            using (Pen pen = new Pen(color, width))
            {
                graphics.DrawLine(pen, from, to);
            }
        }

        private static void DrawNodeLabel(Graphics graphics, PointF center, string label, string subLabel, float offset, bool bold)
        {
            using (Font font = new Font(App.UiText.dso(), 7f, bold ? FontStyle.Bold : FontStyle.Regular))
            using (SolidBrush brush = new SolidBrush(bold ? Color.DarkGoldenrod : Color.Black))
            {
                string text = Truncate(label, 14);
                SizeF size = graphics.MeasureString(text, font);
                graphics.DrawString(text, font, brush, center.X - size.Width / 2, center.Y + offset);
                if (!string.IsNullOrWhiteSpace(subLabel))
                {
                    string subText = Truncate(subLabel, 14);
                    SizeF subSize = graphics.MeasureString(subText, font);
                    graphics.DrawString(subText, font, brush, center.X - subSize.Width / 2, center.Y + offset + 12);
                }
            }
        }

        private static void DrawSmallLabel(Graphics graphics, PointF center, string label, float offset)
        {
            using (Font font = new Font(App.UiText.dso(), 6.5f))
            using (SolidBrush brush = new SolidBrush(Color.DimGray))
            {
                string text = Truncate(label, 10);
                SizeF size = graphics.MeasureString(text, font);
                graphics.DrawString(text, font, brush, center.X - size.Width / 2, center.Y + offset);
            }
        }

        /// <summary>
        /// Null or empty text gives an empty string. Longer text is cut and marked with an
        /// ellipsis; for example, "abcdefghijklmnop" with a limit of 14 gives "abcdefghijklmn…".
        /// </summary>
        private static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "\u2026";
        }

        /// <summary>
        /// Centres the message in the visible clip bounds of the graphics rather than in the panel
        /// size.
        /// </summary>
        private static void DrawEmptyMessage(Graphics graphics, string message)
        {
            using (Font font = new Font(App.UiText.dso(), 10f))
            using (SolidBrush brush = new SolidBrush(Color.Gray))
            {
                SizeF size = graphics.MeasureString(message, font);
                graphics.DrawString(message, font, brush, (graphics.VisibleClipBounds.Width - size.Width) / 2, (graphics.VisibleClipBounds.Height - size.Height) / 2);
            }
        }

        /// <summary>
        /// Repaints only when the nearest node changes, so moving within one node does not redraw.
        /// The tooltip is updated on every move, and an empty string clears it when off all nodes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string key = HitTest(e.Location);
            if (key != hoveredKey)
            {
                hoveredKey = key;
                Invalidate();
            }

            if (!string.IsNullOrEmpty(key) && nodeTooltips.TryGetValue(key, out string tooltip))
            {
                toolTip.SetToolTip(this, tooltip);
            }
            else
            {
                toolTip.SetToolTip(this, string.Empty);
            }
        }

        /// <summary>
        /// Keys shorter than 3 characters are ignored, since they leave no value after the kind
        /// letter and colon. The kind is the first character and the value is everything after the
        /// colon. For "l:A12", the kind is 'l' and the value is "A12", and the tooltip is sent
        /// along when one exists.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            string key = HitTest(e.Location);
            if (string.IsNullOrEmpty(key) || key.Length < 3)
            {
                return;
            }

            selectedKey = key;
            Invalidate();
            char kind = key[0];
            string value = key.Substring(2);
            nodeTooltips.TryGetValue(key, out string tooltip);
            NodeSelected?.Invoke(this, new NodeSelectedArgs { Kind = kind, Value = value, Tooltip = tooltip });
        }

        /// <summary>
        /// Returns the key of the node centre closest to the point, within a 42 px radius, or null
        /// if none is that close. Because the comparison is strict, a later node at exactly the
        /// same distance does not replace an earlier one.
        /// </summary>
        private string HitTest(Point location)
        {
            string nearest = null;
            float bestDistSq = 42f * 42f;
            foreach (KeyValuePair<string, PointF> node in nodePositions)
            {
                float dx = node.Value.X - location.X;
                float dy = node.Value.Y - location.Y;
                float distSq = dx * dx + dy * dy;
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    nearest = node.Key;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Carries the kind letter and value split from a clicked node's key, plus that node's
        /// tooltip text, which may be null.
        /// </summary>
        public sealed class NodeSelectedArgs : EventArgs
        {
            public char Kind { get; set; }

            public string Value { get; set; }

            public string Tooltip { get; set; }
        }
    }
}
