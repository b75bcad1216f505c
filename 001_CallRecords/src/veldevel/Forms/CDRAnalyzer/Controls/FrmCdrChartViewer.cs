/*
 * A maximized form shows one chart at a time from a list of series, drawn by ChartRenderer onto a
 * double-buffered inner panel. Arrow keys, Esc and the Previous/Next buttons move a shared current
 * index, and Render pushes the selected series into the title, the hint text and the panel. Print
 * and PNG export both read the series the panel currently holds, so they always output exactly
 * what is on screen. When the list is empty the panel holds no series and both actions do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using CallAnalysis;
using System.IO;

namespace veldevel.Forms.CDRAnalyzer.Controls;

/// <summary>
/// Tam ekran (maksimize) grafik görüntüleyici. Birden fazla grafiği
/// sol/sağ ok tuşlarıyla gezilebilir kılar. Esc kapatır.
/// Üstte kapat, PNG kaydet ve yazdır butonları, altta önceki/sonraki butonları var.
/// </summary>
public sealed class FrmCdrChartViewer : Form
{
    private readonly IReadOnlyList<ChartSeries> _series;
    /// <summary>
    /// Kept within 0 to Count-1, and 0 when the list is empty; the constructor clamps it and
    /// Navigate wraps it.
    /// </summary>
    private int _currentIndex;
    private readonly Label _titleLabel;
    private readonly Label _hintLabel;
    private readonly ChartPanel _surface;
    /// <summary>
    /// Never null, because the constructor falls back to a default, but it can be blank; blank
    /// values print and save with no header line.
    /// </summary>
    private readonly string _companyName;   // başlık + yazdırma üst satırı
    private readonly ToolTip _toolTip = new ToolTip();

    public FrmCdrChartViewer(IReadOnlyList<ChartSeries> series, int startIndex, string? companyName = null)
    {
        _series = series ?? Array.Empty<ChartSeries>();
        // Clamps the start index, for example 7 with three series gives 2, and -1 gives 0; an
        // empty list gives Max(0, -1) = 0.
        _currentIndex = Math.Max(0, Math.Min(startIndex, Math.Max(0, _series.Count - 1)));
        _companyName = companyName ?? "DortaRio";

        Text = "DortaRio CDR Analyzer — Grafik Görüntüleyici";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimizeBox = true;
        MaximizeBox = true;
        ShowInTaskbar = false;

        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        // Lets the form see the Esc key before the focused button does; the arrow keys are taken
        // earlier still, in ProcessCmdKey, so navigation works whichever control has focus.
        KeyPreview = true;

        // Üst bar: başlık + Kapat + PNG kaydet + Yazdır butonları
        var topBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Color.FromArgb(245, 247, 250),
            Padding = new Padding(12, 8, 12, 8)
        };
        
        var btnClose = CreateButton("✖ Kapat", "Görüntüleyiciyi kapatır (Esc)");
        btnClose.Dock = DockStyle.Right;
        btnClose.Click += BtnClose_Click;
        
        var btnSave = CreateButton("💾 Kaydet (PNG)", "Grafiği PNG dosyası olarak kaydeder");
        btnSave.Dock = DockStyle.Right;
        btnSave.Click += BtnSave_Click;
        
        var btnPrint = CreateButton("🖨 Yazdır", "Grafiği yazıcıya gönderir");
        btnPrint.Dock = DockStyle.Right;
        btnPrint.Click += BtnPrint_Click;
        
        _titleLabel = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 50, 70),
            TextAlign = ContentAlignment.MiddleLeft
        };
        
        // Docking runs from the last-added control to the first, so Close takes the far right
        // edge, then Save and Print sit to its left, and the label added first fills the remaining
        // width.
        topBar.Controls.Add(_titleLabel);
        topBar.Controls.Add(btnPrint);
        topBar.Controls.Add(btnSave);
        topBar.Controls.Add(btnClose);

        // Alt bar: ipuçları + ileri/geri
        var bottomBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            BackColor = Color.FromArgb(245, 247, 250),
            Padding = new Padding(12, 8, 12, 8)
        };
        
        var btnPrev = CreateButton("◀ Önceki (←)", "Önceki grafik");
        btnPrev.Dock = DockStyle.Left;
        btnPrev.Width = 120;
        btnPrev.Click += (_, _) => Navigate(-1);
        
        var btnNext = CreateButton("Sonraki (→) ▶", "Sonraki grafik");
        btnNext.Dock = DockStyle.Right;
        btnNext.Width = 120;
        btnNext.Click += (_, _) => Navigate(+1);

        _hintLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(50, 60, 70)
        };
        
        bottomBar.Controls.Add(_hintLabel);
        bottomBar.Controls.Add(btnPrev);
        bottomBar.Controls.Add(btnNext);

        _surface = new ChartPanel { Dock = DockStyle.Fill };
        // The chart panel is added first so it docks last and fills only the space the two bars
        // leave.
        Controls.Add(_surface);
        Controls.Add(bottomBar);
        Controls.Add(topBar);

        KeyDown += OnKeyDown;

        // Fills in the labels and panel before the form is shown.
        Render();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        if (e.KeyCode == Keys.Left)
        {
            Navigate(-1);
            e.Handled = true;
            return;
        }
        if (e.KeyCode == Keys.Right)
        {
            Navigate(+1);
            e.Handled = true;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Arrow keys are taken here, before a focused button treats them as focus-moving keys.
        if (keyData == Keys.Left || keyData == Keys.Right)
        {
            Navigate(keyData == Keys.Left ? -1 : +1);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Navigate(int direction)
    {
        if (_series.Count == 0) return;
        // Adding Count before the modulo keeps the dividend non-negative, because C# % keeps the
        // sign; at index 0 with three charts, -1 gives (0 - 1 + 3) % 3 = 2, so it wraps to the
        // last chart.
        _currentIndex = (_currentIndex + direction + _series.Count) % _series.Count;
        Render();
    }

    private void Render()
    {
        // Clearing Series here is what makes the print and save handlers return early.
        if (_series.Count == 0)
        {
            _titleLabel.Text = "Gösterilecek grafik yok";
            _hintLabel.Text = "DortaRio";
            _surface.Series = null;
            return;
        }
        var s = _series[_currentIndex];
        _titleLabel.Text = s.Title ?? "Grafik";
        // Shows the one-based position, for example the third of five charts as "3 / 5".
        _hintLabel.Text = $"{s.Title}   ·   {_currentIndex + 1} / {_series.Count}";
        _surface.Series = s;
        // Forces a repaint, because setting Series alone does not redraw the panel.
        _surface.Invalidate();
        Text = "DortaRio — Grafik · " + s.Title;
    }

    private void BtnClose_Click(object? sender, EventArgs e)
    {
        Close();
    }

    // =========================================================
    // PRINT
    // =========================================================
    public void Print()
    {
        // Lets a caller start printing without a click; the handler ignores its sender and
        // arguments.
        BtnPrint_Click(null, EventArgs.Empty);
    }

    private void BtnPrint_Click(object? sender, EventArgs e)
    {
        if (_surface.Series == null) return;
        
        using var doc = new PrintDocument();
        // Uses the current chart title as the print job name, falling back to a default when the
        // title is null.
        doc.DocumentName = _surface.Series.Title ?? "Grafik";
        doc.PrintPage += DrawPrintPage;
        
        using var dlg = new PrintDialog
        {
            Document = doc,
            UseEXDialog = true
        };
        
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // Printer errors appear as a warning dialog and are not rethrown; a cancelled dialog
            // prints nothing.
            try { doc.Print(); }
            catch (Exception ex) { MessageBox.Show(this, "Yazıcı hatası: " + ex.Message, "🖨 Yazdır", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    private void DrawPrintPage(object? sender, PrintPageEventArgs e)
    {
        // The chart is laid out inside the margins, while the white fill below covers the whole
        // page.
        var area = e.MarginBounds;
        // Beyaz arka plan
        using (var brush = new SolidBrush(Color.White))
            e.Graphics.FillRectangle(brush, e.PageBounds);

        // On paper the company name gets a "Firma: " prefix, whereas the PNG export passes the
        // bare name.
        var title = string.IsNullOrWhiteSpace(_companyName) ? null : "Firma: " + _companyName.Trim();
        // DrawTitle returns the height it used, and the chart starts that far below the top
        // margin.
        int titleHeight = ChartRenderer.DrawTitle(e.Graphics, area, _surface.Series!, title);
        // The chart height has a floor of 200; with a 150-unit margin area and a 40-unit title,
        // 150 - 40 = 110 becomes 200.
        var graphRect = new Rectangle(area.Left, area.Top + titleHeight, area.Width, Math.Max(200, area.Height - titleHeight));
        ChartRenderer.DrawChart(e.Graphics, graphRect, _surface.Series!, true);
        // Always a single page.
        e.HasMorePages = false;
    }

    // =========================================================
    // SAVE PNG
    // =========================================================
    private void BtnSave_Click(object? sender, EventArgs e)
    {
        if (_surface.Series == null) return;
        using var dlg = new SaveFileDialog
        {
            Filter = "PNG Görsel (*.png)|*.png|Tüm Dosyalar (*.*)|*.*",
            FileName = SanitiseFileName(_surface.Series.Title ?? "Grafik") + ".png"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var title = string.IsNullOrWhiteSpace(_companyName) ? null : _companyName.Trim();
            // Renders off-screen at a fixed 1400×900, independent of the window size.
            using var bmp = ChartRenderer.RenderBitmap(_surface.Series, 1400, 900, title);
            bmp.Save(dlg.FileName, ImageFormat.Png);
            MessageBox.Show(this, "Grafik PNG olarak kaydedildi: " + dlg.FileName, "DortaRio CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kaydetme hatası: " + ex.Message, "DortaRio CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string SanitiseFileName(string s)
    {
        // Every character that is invalid in a file name becomes an underscore, so
        // "Saatlik/Günlük" becomes "Saatlik_Günlük".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // An all-whitespace result falls back to the default name; otherwise the result is
        // trimmed.
        return string.IsNullOrWhiteSpace(s) ? "Grafik" : s.Trim();
    }

    /// <summary>
    /// Every button shares one ToolTip instance and gets a default width of 100, which Previous and
    /// Next widen to 120.
    /// </summary>
    private Button CreateButton(string text, string tooltip)
    {
        var btn = new Button
        {
            Text = text,
            Width = 100,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 120, 215),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand,
            Margin = new Padding(4, 0, 0, 0)
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 102, 185);
        _toolTip.SetToolTip(btn, tooltip);
        return btn;
    }

    // Yardımcı kontrol
    private sealed class ChartPanel : Control
    {
        public ChartSeries? Series { get; set; }
        public ChartPanel()
        {
            // Painting everything in WM_PAINT into an off-screen buffer avoids flicker, and
            // ResizeRedraw repaints the whole panel on every size change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            BackColor = Color.White;
            Padding = new Padding(16);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Ekranda grafik tam alanı kaplasın
            var ca = ClientRectangle;
            // Insets the chart by 16 on the left and right and 12 on the top and bottom; a
            // 1000×600 client area becomes 968×576 at (16, 12). The Padding property is not used
            // for this inset.
            ca.Inflate(-16, -12);
            ChartRenderer.DrawChart(e.Graphics, ca, Series!, true);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Also requests a full repaint on resize, in addition to what ResizeRedraw already
            // does.
            Invalidate();
        }
    }
}
