/*
 * Builds a card that shows one ChartSeries: a header with a title and two small buttons, a nested
 * canvas that paints the chart, and a footer line. The card does not maximize or print anything
 * itself; it only raises MaximizeRequested or PrintRequested for the owner to handle. SetSeries is
 * the only way data enters the card: it passes the series to the canvas, whose OnPaint hands it,
 * with an inset rectangle, to ChartRenderer.DrawChart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App;
namespace CallAnalysis
{
    // v1.0.0: Kartu kecil untuk grafik mini tiap grid.
    // Ringkasan: Wadah grafik kecil dengan judul, tombol cetak, dan tombol maximize.
    public sealed class ChartPanel : Panel
    {
        private readonly Panel headerPanel;
        private readonly Label titleLabel;
        private readonly Button maximizeButton;
        private readonly Button printButton;
        private readonly ChartPanel.ChartCanvas canvas;
        private readonly Label footerLabel;
        /// <summary>
        /// The field initializer runs before the constructor body, so CreateHeaderButton, which the
        /// constructor calls, can register tooltips on this single shared ToolTip.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip();
        // v1.0.0: Property publik menjadi jalur baca status view sehingga consumer tidak mengakses field internal langsung.
        // Ringkasan: Properti ini menjaga aturan baca state agar komponen lain tidak bergantung pada field internal.
        public ChartSeries Series { get; private set; }
        // v1.0.0: Event yang meminta kartu ditampilkan besar.
        public event EventHandler MaximizeRequested;
        // v1.0.0: Event yang meminta kartu dicetak.
        public event EventHandler PrintRequested;
        // v1.0.0: Konstruktor membuat tampilan awal.
        // Ringkasan: Konstruktor menyusun header, area grafik, dan footer kartu.
        public ChartPanel()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = System.Drawing.Color.White;
            // A 360×220 minimum leaves roughly 164 pixels of height for the canvas between the
            // 34-pixel header and the 22-pixel footer.
            MinimumSize = new System.Drawing.Size(360, 220);
            Padding = new Padding(0);
            Margin = new Padding(8);
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 34;
            header.BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
            header.Padding = new Padding(8, 4, 6, 4);
            headerPanel = header;
            printButton = CreateHeaderButton(UiText.hdx(), UiText.hdy());
            printButton.Dock = DockStyle.Right;
            printButton.Click += new EventHandler(OnPrintClick);
            maximizeButton = CreateHeaderButton(UiText.hdz(), UiText.hea());
            maximizeButton.Dock = DockStyle.Right;
            maximizeButton.Click += new EventHandler(OnMaximizeClick);
            titleLabel = new Label{ Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = new Font(UiText.dso(), 9.5f, FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(30, 50, 70), AutoEllipsis = true };
            // Print is added to the header after maximize, and the last-added docked control is
            // laid out first, so print sits at the far right, maximize to its left, and the title
            // fills the rest.
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(maximizeButton);
            headerPanel.Controls.Add(printButton);
            footerLabel = new Label{ Dock = DockStyle.Bottom, Height = 22, Text = UiText.heb(), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), ForeColor = System.Drawing.Color.DimGray, Font = new Font(UiText.dso(), 8f), BackColor = System.Drawing.Color.FromArgb(250, 251, 252) };
            canvas = new ChartPanel.ChartCanvas{ Dock = DockStyle.Fill };
            // Double-clicks on the canvas, the card, the header and the title all raise
            // MaximizeRequested; the footer and the two header buttons are not wired for this.
            canvas.DoubleClick += new EventHandler(OnCanvasDoubleClick);
            DoubleClick += new EventHandler(OnPanelDoubleClick);
            headerPanel.DoubleClick += new EventHandler(OnHeaderDoubleClick);
            titleLabel.DoubleClick += new EventHandler(OnTitleDoubleClick);
            // The header is added last, so it docks first across the top; the footer then takes
            // the bottom and the Fill-docked canvas gets the space between them.
            Controls.Add(canvas);
            Controls.Add(footerLabel);
            Controls.Add(headerPanel);
        }
        // v1.0.0: Mengisi kartu dengan seri data lalu menggambar ulang grafik.
        public void SetSeries(ChartSeries series)
        {
            // A null series is accepted: Series and the canvas both store null, and the title
            // falls back to UiText.hec().
            Series = series;
            titleLabel.Text = series?.Title ?? UiText.hec();
            canvas.Series = series;
            canvas.Invalidate();
        }
        // v1.0.0: Helper tombol kecil di header kartu untuk cetak atau maximize tanpa mengganggu layout.
        // Ringkasan: Helper membuat tombol kecil di header kartu lengkap dengan tooltip.
        private Button CreateHeaderButton(string text, string tip)
        {
            Button headerButton = new Button{ Text = text, Width = 32, Height = 26 };
            headerButton.FlatStyle = FlatStyle.Flat;
            headerButton.BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
            headerButton.Cursor = Cursors.Hand;
            headerButton.Margin = new Padding(2, 0, 0, 0);
            headerButton.TabStop = false;
            headerButton.FlatAppearance.BorderSize = 0;
            headerButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(220, 230, 240);
            toolTip.SetToolTip(headerButton, tip);
            return headerButton;
        }
        // v1.0.0: Handler lokal yang meminta cetak kartu.
        private void OnPrintClick(object s, EventArgs e) => PrintRequested?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang meminta maximize kartu.
        private void OnMaximizeClick(object s, EventArgs e) => MaximizeRequested?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal klik ganda sebagai shortcut ke maximize.
        private void OnCanvasDoubleClick(object s, EventArgs e) => MaximizeRequested?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal klik ganda sebagai shortcut ke maximize.
        private void OnPanelDoubleClick(object s, EventArgs e) => MaximizeRequested?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal klik ganda sebagai shortcut ke maximize.
        private void OnHeaderDoubleClick(object s, EventArgs e) => MaximizeRequested?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal klik ganda sebagai shortcut ke maximize.
        private void OnTitleDoubleClick(object s, EventArgs e) => MaximizeRequested?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Private drawing surface that keeps only a reference to the series and redraws from it on
        /// every paint, so later changes to that series' Points appear after the next Invalidate.
        /// </summary>
        private sealed class ChartCanvas : Control
        {
            // v1.0.0: Seri data yang digambar pada kanvas.
            public ChartSeries Series { get; set; }
            // v1.0.0: Konstruktor menyiapkan kanvas dengan double buffering.
            public ChartCanvas()
            {
                // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes all drawing
                // happen in OnPaint into an off-screen buffer, with no separate background erase;
                // ResizeRedraw repaints the whole control when its size changes.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
                DoubleBuffered = true;
                BackColor = System.Drawing.Color.White;
                Cursor = Cursors.Hand;
            }
            // v1.0.0: Method ini meneruskan tanggung jawab paint ke chart renderer.
            // Ringkasan: Tugas menggambar panel kecil dipusatkan di sini agar tampilan ringkasan konsisten di semua fitur.
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Insets the drawing by 6 pixels on the left and right and 4 on the top and
                // bottom, keeping each side at least 10 pixels. Example: a 360×150 canvas gives
                // the rectangle (6, 4, 348, 142); a 15×10 canvas still gets a 10×10 area.
                Rectangle area = new Rectangle(6, 4, Math.Max(10, ClientSize.Width - 12), Math.Max(10, ClientSize.Height - 8));
                ChartRenderer.DrawChart(e.Graphics, area, Series, false);
            }
            // v1.0.0: Method ini menggambar ulang kanvas saat ukurannya berubah.
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                Invalidate();
            }
        }
    }
}
