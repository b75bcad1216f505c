/*
 * Draws bar charts with System.Drawing, either into a rectangle of a live Graphics or onto a
 * standalone bitmap that has a title band. RenderBitmap fills a white canvas, asks DrawTitle how
 * much height the title took, and hands the rest to DrawChart with export sizing. DrawChart clears
 * its bounds, shows a hint when there are no points, and otherwise picks the horizontal or
 * vertical layout from the series. Both layouts scale bars against the largest count, alternate
 * two fill colours by index, and use larger fonts and margins when exporting. Vertical labels pass
 * through CompactVerticalLabel, which shortens dotted labels in one traffic mode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using UiText = App.UiText;

namespace CallAnalysis;

/// <summary>
/// Renders bar charts on a Graphics surface.
/// Vertical charts show category labels rotated under the bars.
/// </summary>
public static class ChartRenderer
{
    /// <summary>
    /// Even-indexed bars use InkBlue and odd-indexed bars use InkAlt, so neighbouring bars stay
    /// distinguishable.
    /// </summary>
    private static readonly Color InkBlue = Color.FromArgb(0, 120, 215);
    private static readonly Color InkAlt = Color.FromArgb(70, 140, 200);
    private static readonly Color AxisColor = Color.FromArgb(180, 190, 200);
    private static readonly Color TextColor = Color.FromArgb(40, 50, 60);

    /// <summary>Paints the chart (without title) into the given bounds.</summary>
    public static void DrawChart(Graphics g, Rectangle bounds, ChartSeries series, bool forExport)
    {
        // Returns before touching the surface when there is no Graphics or when the bounds are
        // under 40 px either way; nothing is painted, not even the white background.
        if (g == null || bounds.Width < 40 || bounds.Height < 40)
        {
            return;
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (SolidBrush back = new SolidBrush(Color.White))
        {
            g.FillRectangle(back, bounds);
        }

        // The background is painted before this check, so old content inside the bounds is cleared
        // even when only the hint text is drawn.
        if (series == null || series.Points == null || series.Points.Count == 0)
        {
            using Font hint = new Font(UiText.PreferredUiFontFamily(), 10f);
            using SolidBrush brush = new SolidBrush(Color.Gray);
            g.DrawString(UiText.NoChartDataForCurrentFilters(), hint, brush, bounds.Left + 16, bounds.Top + 16);
            return;
        }

        if (series.PreferHorizontal)
        {
            DrawHorizontalBars(g, bounds, series, forExport);
        }
        else
        {
            DrawVerticalBars(g, bounds, series, forExport);
        }
    }

    /// <summary>Chart bitmap with a title and an optional subtitle.</summary>
    public static Bitmap RenderBitmap(ChartSeries series, int width, int height, string subtitle = null)
    {
        // Enforces a minimum canvas of 640 x 400 whatever the caller asks for; for example, 300 x
        // 900 becomes 640 x 900.
        width = Math.Max(640, width);
        height = Math.Max(400, height);
        // The returned bitmap belongs to the caller, who must dispose it.
        Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (SolidBrush back = new SolidBrush(Color.White))
            {
                g.FillRectangle(back, 0, 0, width, height);
            }

            int contentTop = DrawTitle(g, new Rectangle(0, 0, width, height), series, subtitle);
            // The chart area gets at least 80 px of height even if the title band leaves less, so
            // it can reach past the bitmap's bottom edge.
            Rectangle chartArea = new Rectangle(0, contentTop, width, Math.Max(80, height - contentTop));
            DrawChart(g, chartArea, series, forExport: true);
        }

        return bitmap;
    }

    /// <summary>
    /// Draws the title, a fallback text when the series or its title is blank, an optional trimmed
    /// subtitle and a separator line. Returns how much height below bounds.Top was used, so callers
    /// can place content underneath; returns 0 when nothing is drawn.
    /// </summary>
    public static int DrawTitle(Graphics g, Rectangle bounds, ChartSeries series, string subtitle = null)
    {
        if (g == null || bounds.Width < 40)
        {
            return 0;
        }

        string title = string.IsNullOrWhiteSpace(series?.Title) ? UiText.SharedReportTitleFallback() : series.Title.Trim();
        bool hasSubtitle = !string.IsNullOrWhiteSpace(subtitle);

        using Font titleFont = new Font(UiText.PreferredUiFontFamily(), 16f, FontStyle.Bold);
        using Font subtitleFont = new Font(UiText.PreferredUiFontFamily(), 9.5f);
        using SolidBrush titleBrush = new SolidBrush(Color.FromArgb(30, 50, 70));
        using SolidBrush subtitleBrush = new SolidBrush(Color.FromArgb(90, 100, 110));

        float x = bounds.Left + 20;
        float y = bounds.Top + 14;
        g.DrawString(title, titleFont, titleBrush, x, y);
        y += (float)titleFont.GetHeight(g) + 2;

        if (hasSubtitle)
        {
            g.DrawString(subtitle.Trim(), subtitleFont, subtitleBrush, x, y);
            y += (float)subtitleFont.GetHeight(g) + 6;
        }
        else
        {
            y += 8;
        }

        using (Pen line = new Pen(Color.FromArgb(210, 218, 226)))
            g.DrawLine(line, bounds.Left + 16, y, bounds.Right - 16, y);

        // Adds 10 px below the separator and never reports less than 44; with no subtitle and a 25
        // px title font height, y minus top is 14+25+2+8 = 49, so the result is 59.
        return Math.Max(44, (int)Math.Ceiling(y - bounds.Top) + 10);
    }

    private static void DrawHorizontalBars(Graphics g, Rectangle bounds, ChartSeries series, bool forExport)
    {
        float fontSize = forExport ? 10f : 8.5f;
        using Font labelFont = new Font(UiText.PreferredUiFontFamily(), fontSize);
        using Font valueFont = new Font(UiText.PreferredUiFontFamily(), fontSize, FontStyle.Bold);
        using SolidBrush textBrush = new SolidBrush(TextColor);

        // Clamped to 1 so the later division by maxValue stays finite when every count is 0;
        // DrawChart has already returned for an empty list, on which Max would throw.
        int maxValue = Math.Max(1, series.Points.Max(p => p.Value));
        int labelWidth = 0;
        foreach (var point in series.Points)
        {
            labelWidth = Math.Max(labelWidth, TextRenderer.MeasureText(point.Label, labelFont).Width);
        }

        // The label column is the widest label plus 8, at least 110 px for export or 90 px on
        // screen, but capped at a third of the width; a widest label of 60 px on screen gives
        // max(68, 90) = 90.
        labelWidth = Math.Min(Math.Max(labelWidth + 8, forExport ? 110 : 90), bounds.Width / 3);
        // Room on the right is reserved from the width of the largest count's text plus 12, so the
        // number beside the longest bar fits.
        int valueWidth = TextRenderer.MeasureText(maxValue.ToString(UiText.InvariantNumberFormat()), valueFont).Width + 12;
        int pad = forExport ? 16 : 10;
        int barLeft = bounds.Left + pad + labelWidth;
        int barRightLimit = bounds.Right - pad - valueWidth;
        int top = bounds.Top + pad;
        int bottom = bounds.Bottom - pad;
        int barAreaWidth = Math.Max(40, barRightLimit - barLeft);
        int barAreaHeight = Math.Max(40, bottom - top);
        int rowCount = series.Points.Count;
        // Every row gets an equal share of the bar area's height.
        float rowHeight = (float)barAreaHeight / rowCount;
        // Bar thickness is the row height minus 4, capped at 28 (export) or 18 and floored at 8;
        // 10 rows in 300 px give 30 px rows and 18 px bars on screen.
        float barHeight = Math.Max(8f, Math.Min(forExport ? 28f : 18f, rowHeight - 4f));

        for (int i = 0; i < rowCount; i++)
        {
            var point = series.Points[i];
            // Centres the bar vertically within its row.
            float rowTop = top + (float)i * rowHeight + (rowHeight - barHeight) / 2f;
            // Width is proportional to count / maxValue, so the largest count spans the full
            // barAreaWidth.
            float barWidth = barAreaWidth * ((float)point.Value / maxValue);

            g.DrawString(point.Label, labelFont, textBrush, bounds.Left + pad, rowTop + (barHeight - labelFont.Height) / 2f);

            using (SolidBrush fill = new SolidBrush(i % 2 == 0 ? InkBlue : InkAlt))
            {
                // Zero counts still get a 2 px sliver; the value text uses the same minimum, so it
                // stays aligned with the drawn bar.
                g.FillRectangle(fill, barLeft, rowTop, Math.Max(2f, barWidth), barHeight);
            }

            string valueText = point.Value.ToString(UiText.InvariantNumberFormat());
            g.DrawString(valueText, valueFont, textBrush, barLeft + Math.Max(2f, barWidth) + 6f, rowTop + (barHeight - valueFont.Height) / 2f);
        }
    }

    private static void DrawVerticalBars(Graphics g, Rectangle bounds, ChartSeries series, bool forExport)
    {
        float fontSize = forExport ? 9f : 7.5f;
        using Font labelFont = new Font(UiText.PreferredUiFontFamily(), fontSize);
        using SolidBrush textBrush = new SolidBrush(TextColor);
        using Pen axisPen = new Pen(AxisColor);

        int maxValue = Math.Max(1, series.Points.Max(p => p.Value));
        int leftMargin = forExport ? 48 : 36;
        int rightMargin = forExport ? 20 : 12;
        int topMargin = forExport ? 28 : 18;

        int maxLabelWidth = 0;
        foreach (var point in series.Points)
        {
            string label = CompactVerticalLabel(series.Mode, point.Label, forExport);
            maxLabelWidth = Math.Max(maxLabelWidth, TextRenderer.MeasureText(label, labelFont).Width);
        }

        // Labels are drawn rotated, so their width becomes the band's height: the widest label
        // plus 14, at least 72 (export) or 52, and at most half the bounds height.
        int labelBandHeight = Math.Min(bounds.Height / 2, Math.Max(forExport ? 72 : 52, maxLabelWidth + 14));
        int plotLeft = bounds.Left + leftMargin;
        int plotRight = bounds.Right - rightMargin;
        int plotTop = bounds.Top + topMargin;
        int plotBottom = bounds.Bottom - labelBandHeight;
        int plotWidth = Math.Max(40, plotRight - plotLeft);
        int plotHeight = Math.Max(40, plotBottom - plotTop);

        g.DrawLine(axisPen, plotLeft, plotBottom, plotRight, plotBottom);
        g.DrawLine(axisPen, plotLeft, plotTop, plotLeft, plotBottom);

        // Draws five ticks at 0, 25, 50, 75 and 100 percent of maxValue; tick values are
        // truncated, so a maximum of 10 gives 0, 2, 5, 7, 10.
        for (int i = 0; i <= 4; i++)
        {
            int y = plotBottom - (int)(plotHeight * (i / 4.0));
            int tickValue = (int)(maxValue * (i / 4.0));
            g.DrawLine(axisPen, plotLeft - 4, y, plotLeft, y);
            string tick = tickValue.ToString(UiText.InvariantNumberFormat());
            Size size = TextRenderer.MeasureText(tick, labelFont);
            g.DrawString(tick, labelFont, textBrush, plotLeft - size.Width - 4, y - size.Height / 2f);
        }

        int count = series.Points.Count;
        // charWidth is the horizontal room one rotated label needs: its font height plus 2, at
        // least 12 (export) or 10.
        int charWidth = Math.Max(labelFont.Height + 2, forExport ? 12 : 10);
        int maxLabelDrawWidth = Math.Max(4, plotWidth / charWidth);
        // Only every stride-th label is drawn when they do not all fit; with plotWidth 400 and
        // charWidth 14, 28 labels fit, so 60 points give stride ceil(60 / 28) = 3.
        int labelStride = Math.Max(1, (int)Math.Ceiling(count / (double)maxLabelDrawWidth));
        float barSlot = (float)plotWidth / count;
        // Each bar fills 70 percent (export) or 65 percent of its slot, never under 2 px.
        float barWidth = Math.Max(2f, barSlot * (forExport ? 0.7f : 0.65f));

        for (int i = 0; i < count; i++)
        {
            var point = series.Points[i];
            float slotLeft = plotLeft + i * barSlot;
            // centerX is the bar's left edge, chosen so the bar sits centred in its slot.
            float centerX = slotLeft + (barSlot - barWidth) / 2f;
            float fraction = point.Value / (float)maxValue;
            float barHeight = plotHeight * fraction;
            float y = plotBottom - barHeight;

            using (SolidBrush fill = new SolidBrush(i % 2 == 0 ? InkBlue : InkAlt))
            {
                g.FillRectangle(fill, centerX, y, barWidth, Math.Max(1f, barHeight));
            }

            // Value labels appear only on export, above bars taller than 18 px, when there are at
            // most 32 bars, and only if the text is no wider than the bar plus 8 px.
            if (forExport && barHeight > 18f && count <= 32)
            {
                string value = point.Value.ToString(UiText.InvariantNumberFormat());
                Size sz = TextRenderer.MeasureText(value, labelFont);
                if (sz.Width <= barWidth + 8f)
                {
                    g.DrawString(value, labelFont, textBrush, centerX + (barWidth - sz.Width) / 2f, y - sz.Height - 1f);
                }
            }

            // The last label is always drawn, even when it is off the stride, so the final
            // category is labelled.
            if (i % labelStride == 0 || i == count - 1)
            {
                string label = CompactVerticalLabel(series.Mode, point.Label, forExport);
                Size labelSize = TextRenderer.MeasureText(label, labelFont);
                float labelCenterX = centerX + barWidth / 2f;
                // The transform is saved and restored so the translation and rotation do not
                // affect later bars.
                GraphicsState state = g.Save();
                g.TranslateTransform(labelCenterX, plotBottom + 6);
                g.RotateTransform(90f);
                // The text is anchored at the bar's centre, 6 px below the axis, and rotated 90
                // degrees; the negative half-height offset centres the line of text on that x
                // position.
                g.DrawString(label, labelFont, textBrush, 0, -labelSize.Height / 2f);
                g.Restore(state);
            }
        }
    }

    /// <summary>
    /// A blank label becomes the short not-available text. In date-wise traffic mode, labels of at
    /// least 10 characters with dots at indexes 2 and 5 are cut to 10 characters for export or 5 on
    /// screen, so "AB.CD.EFGH tail" becomes "AB.CD.EFGH" or "AB.CD".
    /// </summary>
    private static string CompactVerticalLabel(string mode, string label, bool forExport)
    {
        if (string.IsNullOrEmpty(label))
        {
            return UiText.NotAvailableShort();
        }

        if (string.Equals(mode, UiText.StatTrafficDateWise(), StringComparison.OrdinalIgnoreCase)
            && label.Length >= 10
            && label[2] == '.' && label[5] == '.')
        {
            return forExport ? label.Substring(0, 10) : label.Substring(0, 5);
        }

        return label;
    }
}
