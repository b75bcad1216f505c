/*
 * Builds a bottom-docked toolbar for a grid, with page navigation on the left, a hint label, and
 * Excel export and print buttons on the right. The bar holds no paging state: each button click
 * becomes one of four events, and the owner decides which page to show and pushes the resulting
 * text back through SetPageText. Width changes run UpdatePageLabel, which resizes or hides the
 * hint and shortens the page text on narrow bars. Navigation starts hidden until the owner calls
 * SetNavVisible(true).
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App;
namespace CallAnalysis
{
    // v1.0.0: Pagination control yang dipakai bersama oleh seluruh grid.
    // Ringkasan: Menggabungkan paging, ekspor Excel, dan cetak dalam satu bar di bawah tabel.
    public sealed class PageNavigationBar : Panel
    {
        /// <summary>
        /// Fill-docked host for the previous and next buttons and the page label, which sit at
        /// fixed locations inside it; it takes whatever width the right-docked controls leave.
        /// </summary>
        private readonly Panel navPanel;
        private readonly Label hintLabel;
        private readonly Button prevButton;
        private readonly Button nextButton;
        private readonly Label pageLabel;
        private readonly Button exportButton;
        private readonly Button printButton;
        // v1.0.0: Event spesifik per tombol agar paging, export, dan print bisa dihubungkan ke aksi grid tertentu.
        public event EventHandler ExportExcelClicked;
        // v1.0.0: Event spesifik per tombol agar paging, export, dan print bisa dihubungkan ke aksi grid tertentu.
        public event EventHandler PrintClicked;
        // v1.0.0: Event spesifik per tombol agar paging, export, dan print bisa dihubungkan ke aksi grid tertentu.
        public event EventHandler PrevClicked;
        // v1.0.0: Event spesifik per tombol agar paging, export, dan print bisa dihubungkan ke aksi grid tertentu.
        public event EventHandler NextClicked;
        // v1.0.0: Property publik menjadi jalur baca status view sehingga consumer tidak mengakses field internal langsung.
        // Ringkasan: Properti ini menjaga aturan baca state agar komponen lain tidak bergantung pada field internal.
        public Button BtnPrev { get { return prevButton; } }
        // v1.0.0: Property publik menjadi jalur baca status view sehingga consumer tidak mengakses field internal langsung.
        // Ringkasan: Properti ini menjaga aturan baca state agar komponen lain tidak bergantung pada field internal.
        public Button BtnNext { get { return nextButton; } }
        // v1.0.0: Property publik menjadi jalur baca status view sehingga consumer tidak mengakses field internal langsung.
        // Ringkasan: Properti ini menjaga aturan baca state agar komponen lain tidak bergantung pada field internal.
        public Label LblPage { get { return pageLabel; } }
        // v1.0.0: Property publik menjadi jalur baca status view sehingga consumer tidak mengakses field internal langsung.
        // Ringkasan: Properti ini menjaga aturan baca state agar komponen lain tidak bergantung pada field internal.
        public Button BtnExportExcel { get { return exportButton; } }
        // v1.0.0: Property publik menjadi jalur baca status view sehingga consumer tidak mengakses field internal langsung.
        // Ringkasan: Properti ini menjaga aturan baca state agar komponen lain tidak bergantung pada field internal.
        public Button BtnPrint { get { return printButton; } }
        /// <summary>
        /// Full page text as last set by the owner; LblPage may show a shortened copy, and keeping
        /// the whole string here lets a later widening restore it.
        /// </summary>
        private string pageText = UiText.dtb();
        // v1.0.0: Konstruktor membuat tampilan awal.
        // Ringkasan: Konstruktor menyusun kontrol, ukuran, dan warna bar.
        public PageNavigationBar()
        {
            // Height and MinimumSize are both 44, so the 28-pixel buttons plus 6 pixels of top and
            // bottom padding fit inside the bar.
            Height = 44;
            MinimumSize = new System.Drawing.Size(0, 44);
            Dock = DockStyle.Bottom;
            Padding = new Padding(10, 6, 10, 6);
            Margin = new Padding(0);
            BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
            BorderStyle = BorderStyle.FixedSingle;
            // The action buttons are created with fixed widths of 100 and 118, and UpdatePageLabel
            // reads these widths later to work out how much room the hint label has.
            printButton = CreateActionButton(UiText.hds(), 100, System.Drawing.Color.FromArgb(0, 120, 215));
            BtnPrint.Click += new System.EventHandler(OnPrintClick);
            exportButton = CreateActionButton(UiText.hcu(), 118, System.Drawing.Color.FromArgb(16, 124, 65));
            BtnExportExcel.Click += new System.EventHandler(OnExportClick);
            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(BtnPrint, UiText.hdt());
            toolTip.SetToolTip(BtnExportExcel, UiText.hdu());
            hintLabel = new Label{ Text = UiText.hdv(), AutoSize = false, Height = 28, Width = 340, Dock = DockStyle.Right, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Font = new Font(UiText.dso(), 8.5f, FontStyle.Italic), ForeColor = System.Drawing.Color.FromArgb(70, 80, 95), Padding = new Padding(0, 0, 12, 0) };

            Panel navHost = new Panel();
            navHost.Dock = DockStyle.Fill;
            navHost.Padding = new Padding(0, 0, 16, 0);
            navPanel = navHost;
            // Prev and next use fixed locations rather than docking: 80-pixel buttons at x 0 and x
            // 88 leave an 8-pixel gap, and the page label starts at x 180, past the next button's
            // right edge at 168.
            Button button = new Button{ Text = UiText.hdw(), Width = 80, Height = 28, Location = new System.Drawing.Point(0, 0) };
            button.FlatStyle = FlatStyle.Flat;
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            prevButton = button;
            BtnPrev.Click += new System.EventHandler(OnPrevClick);
            Button next = new Button{ Text = UiText.gon(), Width = 80, Height = 28, Location = new System.Drawing.Point(88, 0) };
            next.FlatStyle = FlatStyle.Flat;
            next.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            nextButton = next;
            BtnNext.Click += new System.EventHandler(OnNextClick);
            pageLabel = new Label{ AutoSize = true, Location = new System.Drawing.Point(180, 6), Font = new Font(UiText.dso(), 9f), ForeColor = System.Drawing.Color.FromArgb(50, 50, 50), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            navPanel.Controls.Add(BtnPrev);
            navPanel.Controls.Add(BtnNext);
            navPanel.Controls.Add(LblPage);
            Panel spacerHost = new Panel();
            spacerHost.Width = 8;
            spacerHost.Dock = DockStyle.Right;
            spacerHost.BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
            Panel spacer = spacerHost;
            // Docking lays out the last-added control first, so from the right edge inward the
            // order is print, the 8-pixel spacer, export, then the hint label, and navPanel fills
            // what remains; changing the order of these Add calls changes the layout.
            Controls.Add(navPanel);
            Controls.Add(hintLabel);
            Controls.Add(BtnExportExcel);
            Controls.Add(spacer);
            Controls.Add(BtnPrint);
            SetNavVisible(false);
            // The handler is attached last, so setting Height at the start of the constructor does
            // not run UpdatePageLabel before the buttons and labels exist.
            Resize += new System.EventHandler(OnBarResize);
        }
        // v1.0.0: Helper membuat tombol toolbar grid dengan warna aksi yang konsisten.
        // Ringkasan: Helper UI untuk membuat dan membentuk komponen agar layout tetap konsisten antar fitur.
        private static Button CreateActionButton(string text, int width, System.Drawing.Color color)
        {
            // Docked right, so the layout keeps the given Width while the height follows the bar's
            // inner height.
            Button actionButton = new Button{ Text = text, Width = width, Height = 28, Dock = DockStyle.Right };
            actionButton.FlatStyle = FlatStyle.Flat;
            actionButton.BackColor = color;
            actionButton.ForeColor = System.Drawing.Color.White;
            actionButton.Font = new Font(UiText.dso(), 9f);
            actionButton.Cursor = Cursors.Hand;
            actionButton.Margin = new Padding(8, 0, 0, 0);
            actionButton.TabStop = true;
            actionButton.FlatAppearance.BorderSize = 0;
            actionButton.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(color, 0.08f);
            actionButton.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.15f);
            return actionButton;
        }
        // v1.0.0: Helper menyesuaikan lebar label petunjuk dan teks halaman dengan lebar bar.
        // Ringkasan: Pada bar sempit label petunjuk disembunyikan dan teks halaman dipendekkan.
        private void UpdatePageLabel()
        {
            if (hintLabel != null)
            {
                // Room for the hint is what is left after both action buttons and a 40-pixel
                // allowance; the hint takes that minus 200, clamped to 160–360. Example: a
                // 900-pixel bar gives 900 − 100 − 118 − 40 = 642, and 442 clamps to 360; a
                // 600-pixel bar gives 342, and 142 rises to 160.
                int available = ClientSize.Width - BtnPrint.Width - BtnExportExcel.Width - 40;
                hintLabel.Width = Math.Max(160, Math.Min(360, available - 200));
                // Below 520 pixels the hint is hidden, whatever width was just computed for it.
                hintLabel.Visible = ClientSize.Width >= 520;
            }
            // When navigation is hidden or the text is empty, the stored text is copied unchanged
            // and no shortening is applied.
            if (!LblPage.Visible || string.IsNullOrEmpty(pageText)) { LblPage.Text = pageText; return; }
            // On bars narrower than 560 pixels the text is cut at the first ordinal match of
            // UiText.gga(); if that marker is missing or sits at index 0, the full text is kept.
            if (ClientSize.Width < 560) { int cut = pageText.IndexOf(UiText.gga(), StringComparison.Ordinal); LblPage.Text = cut > 0 ? pageText.Substring(0, cut) : pageText; }
            else LblPage.Text = pageText;
        }
        // v1.0.0: Mengatur visibilitas navigasi halaman (panel, tombol, dan label).
        public void SetNavVisible(bool visible) { navPanel.Visible = visible; BtnPrev.Visible = visible; BtnNext.Visible = visible; LblPage.Visible = visible; }
        // v1.0.0: Method ini meneruskan informasi posisi halaman ke label halaman.
        public void SetPageText(string text) { pageText = text ?? UiText.dtb(); this.UpdatePageLabel(); }
        // v1.0.0: Mengaktifkan atau menonaktifkan tombol Print.
        public void SetPrintEnabled(bool enabled) { BtnPrint.Enabled = enabled; }
        // v1.0.0: Mengaktifkan atau menonaktifkan tombol Excel.
        public void SetExportEnabled(bool enabled) { BtnExportExcel.Enabled = enabled; }
        // v1.0.0: Mengaktifkan atau menonaktifkan tombol Print dan Excel sekaligus.
        public void SetButtonsEnabled(bool enabled) { SetPrintEnabled(enabled); SetExportEnabled(enabled); }
        // v1.0.0: Handler lokal yang memberi sinyal aksi cetak ke owner.
        private void OnPrintClick(object sender, EventArgs e) => PrintClicked?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal aksi ekspor ke owner.
        private void OnExportClick(object sender, EventArgs e) => ExportExcelClicked?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal halaman sebelumnya ke owner.
        private void OnPrevClick(object sender, EventArgs e) => PrevClicked?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memberi sinyal halaman berikutnya ke owner.
        private void OnNextClick(object sender, EventArgs e) => NextClicked?.Invoke(this, EventArgs.Empty);
        // v1.0.0: Handler lokal yang memperbarui tampilan saat ukuran berubah.
        private void OnBarResize(object sender, EventArgs e) => this.UpdatePageLabel();
    }
}
