/*
 * Shows call records in a read-only grid one page of 500 at a time, fetched through the loader the
 * caller supplies. The Load event shows page 0, and the Prev and Next buttons move _page and call
 * LoadPage again. Each page has the case number filled into records that lack one, is bound to the
 * grid, and has its columns set up and partly hidden. Double-clicking a row opens that record in
 * FrmCdrRecordDetail.
 */
using App;
using CallAnalysis;
using CallRecords;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cdr;
using CallRecord2 = CallRecords.CallRecord2;

namespace veldevel.Forms.CDRAnalyzer
{
    public class FrmCdrSupportingRecords : Form
    {
        private readonly CdrRepository _db;
        private readonly int _firId;
        private readonly AnalysisParameters _fir;
        private readonly string _title;
        /// <summary>
        /// Called as (offset, count) and must return a non-null list, because LoadPage reads its
        /// Count.
        /// </summary>
        private readonly Func<int, int, List<CallRecord2>> _loader;
        private DataGridView _grid;
        private Label _lblInfo;
        private Button _btnPrev, _btnNext;
        /// <summary>
        /// Zero-based page index; the label shows it plus one.
        /// </summary>
        private int _page;
        private const int PageSize = 500;

        public FrmCdrSupportingRecords(CdrRepository db, int firId, AnalysisParameters fir, string title,
            Func<int, int, List<CallRecord2>> loader)
        {
            _db = db;
            _firId = firId;
            _fir = fir;
            _title = title;
            _loader = loader;
            Text = UiText.gyk() + title;
            Size = new Size(1100, 600);
            StartPosition = FormStartPosition.CenterParent;

            _lblInfo = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 6, 0, 0) };
            _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false };
            AppEnvironment.ConfigureGridColumns(_grid);
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            _btnPrev = new Button { Text = UiText.gom(), Location = new Point(10, 8), Width = 100 };
            _btnNext = new Button { Text = UiText.gon(), Location = new Point(120, 8), Width = 100 };
            _btnPrev.Click += BtnPrev_Click;
            _btnNext.Click += BtnNext_Click;
            panel.Controls.Add(_btnPrev);
            panel.Controls.Add(_btnNext);

            Controls.Add(_grid);
            Controls.Add(panel);
            Controls.Add(_lblInfo);
            _grid.CellDoubleClick += Grid_CellDoubleClick;
            Load += FrmCdrSupportingRecords_Load;
        }

        private void LoadPage()
        {
            // Offset is page times page size, e.g. page 2 asks for 500 records starting at 1000.
            var data = _loader(_page * PageSize, PageSize);
            // Changes the loaded objects themselves, and only records whose own case number is
            // blank.
            if (_fir != null && !string.IsNullOrWhiteSpace(_fir.FirNo))
            {
                foreach (var r in data)
                {
                    if (r != null && string.IsNullOrWhiteSpace(r.FirNo))
                        r.FirNo = _fir.FirNo;
                }
            }
            // Clearing the source first makes the grid drop the old columns and rebuild them for
            // the new list.
            _grid.DataSource = null;
            _grid.DataSource = data;
            AppEnvironment.ConfigureGridColumns(_grid);
            HideColumns();
            _btnPrev.Enabled = _page > 0;
            // Next stays on only after a full page, so a total that is an exact multiple of 500
            // ends with one empty page, e.g. 1000 records leave page 3 with 0 rows.
            _btnNext.Enabled = data.Count >= PageSize;
            _lblInfo.Text = UiText.gyl() + (_page + 1) + UiText.gym() + data.Count + UiText.gyn() + _title;
        }

        private void HideColumns()
        {
            if (_grid?.Columns == null) return;
            var hideCols = new[]
            {
                UiText.gyo(), UiText.gyp(), UiText.gyq(), UiText.gyr(), UiText.gys(), UiText.gyt(), UiText.gyu(), UiText.gyv(), UiText.gyw(),
                UiText.gyx(), UiText.gyy(), UiText.edj(), UiText.edk(), UiText.edl(), UiText.esg(), UiText.esh()
            };
            foreach (var col in hideCols)
            {
                if (_grid.Columns.Contains(col))
                    _grid.Columns[col].Visible = false;
            }
            // These lookups and the hiding below match the column Name, not HeaderText, so giving
            // a column a new header does not hide it.
            if (_grid.Columns.Contains(UiText.gma()))
                _grid.Columns[UiText.gma()].HeaderText = UiText.elf();
            if (_grid.Columns.Contains(UiText.gmb()))
                _grid.Columns[UiText.gmb()].HeaderText = UiText.eeb();
            if (_grid.Columns.Contains(UiText.edx()))
                _grid.Columns[UiText.edx()].Visible = false;
            if (_grid.Columns.Contains(UiText.eeb()))
                _grid.Columns[UiText.eeb()].Visible = false;
        }

        private void Grid_CellDoubleClick(object s, DataGridViewCellEventArgs e)
        {
            // Row index -1 is the header row.
            if (e.RowIndex < 0) return;
            // DataBoundItem is the list element itself, because the source is a List<CallRecord2>.
            var rec = _grid.Rows[e.RowIndex].DataBoundItem as CallRecord2;
            if (rec != null)
            {
                string firNo = string.IsNullOrWhiteSpace(rec.FirNo) ? (_fir?.FirNo ?? UiText.dtb()) : rec.FirNo;
                // The dialog is disposed as soon as the modal window closes.
                using (var f = new FrmCdrRecordDetail(rec, firNo))
                    f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Next needs no bound check because LoadPage disables its button after a short page.
        /// </summary>
        private void BtnPrev_Click(object s, EventArgs e) { if (_page > 0) { _page--; LoadPage(); } }
        private void BtnNext_Click(object s, EventArgs e) { _page++; LoadPage(); }
        private void FrmCdrSupportingRecords_Load(object s, EventArgs e) { LoadPage(); }
    }
}
