/*
 * Builds an HTML report from fixed UiText fragments, the case details of an AnalysisResult,
 * optional caller-supplied markup and the visible contents of one or more DataGridView controls.
 * It then writes the report to a uniquely named file under the temp folder and opens it with the
 * shell. BuildDocument drives the process: head and stylesheet, then the case header, extra
 * markup, the main grid and any extra grids, then the closing fragments. Header text on each grid
 * column is matched to a style key by GetHeaderKey, and RenderCell uses that key to choose the
 * markup for each cell. RenderCards, RenderRows and RenderGrid return markup snippets that callers
 * can pass in as extraHtml. Every piece of user text goes through HtmlEncode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using CallAnalysis;

namespace CallRecords
{
    /// <summary>
    /// Has no instance state, so one instance can build any number of reports.
    /// </summary>
    public sealed class ReportWriter
    {
        /// <summary>
        /// The default rowLimit of Render and RenderGrid.
        /// </summary>
        public const int DefaultRowLimit = 2000;

        /// <summary>
        /// Builds the report, writes it to disk and opens it, then returns the file path.
        /// Exceptions from writing the file or starting the process are passed to the caller.
        /// </summary>
        public string Render(string title, AnalysisResult result, DataGridView grid, string extraHtml = null, IReadOnlyList<DataGridView> extraGrids = null, int rowLimit = DefaultRowLimit, bool showAll = false)
        {
            // The file must exist before OpenFile runs, because OpenFile throws when the path is
            // missing.
            string path = SaveTempFile(this.BuildDocument(title, result, grid, extraHtml, extraGrids, rowLimit, showAll));
            OpenFile(path);
            return path;
        }

        public string BuildDocument(string title, AnalysisResult result, DataGridView grid, string extraHtml, IReadOnlyList<DataGridView> extraGrids, int rowLimit, bool showAll)
        {
            // The 64K initial capacity avoids repeated buffer growth, because a report can hold
            // thousands of table rows.
            StringBuilder sb = new StringBuilder(65536);
            sb.AppendLine(App.UiText.eok());
            sb.AppendLine(App.UiText.eol());
            sb.AppendLine(App.UiText.eom());
            sb.AppendLine(App.UiText.eon());
            sb.AppendLine(App.UiText.eoo());
            // The title is HTML-encoded here but passed raw to AppendCaseHeader, which does not
            // use it.
            sb.AppendLine(App.UiText.eop()).Append(HtmlEncode(title)).AppendLine(App.UiText.eoq());
            sb.AppendLine(App.UiText.eor());
            sb.AppendLine(GetStyleSheet());
            sb.AppendLine(App.UiText.eos());
            sb.AppendLine(App.UiText.eot());
            sb.AppendLine(App.UiText.eou());
            sb.AppendLine(App.UiText.eov());
            sb.AppendLine(App.UiText.eow());
            sb.AppendLine(App.UiText.eox());
            sb.AppendLine(App.UiText.eoy());

            // AppendCaseHeader accepts a null result and then writes fallback values.
            AppendCaseHeader(sb, title, result);

            // extraHtml is appended without encoding, so callers must pass finished markup, such
            // as the output of RenderCards, RenderRows or RenderGrid.
            if (!string.IsNullOrWhiteSpace(extraHtml))
            {
                sb.AppendLine(extraHtml);
            }

            if (grid != null)
            {
                AppendGridTable(sb, grid, App.UiText.eoz(), rowLimit, showAll);
            }

            if (extraGrids != null)
            {
                // The counter advances only for non-null grids, and it also advances for named
                // ones. For grids [named "A", null, unnamed], the unnamed grid gets the suffix 2.
                int number = 1;
                foreach (DataGridView extraGrid in extraGrids)
                {
                    if (extraGrid != null)
                    {
                        string tableName = string.IsNullOrWhiteSpace(extraGrid.Name) ? App.UiText.epa() + number.ToString() : extraGrid.Name;
                        AppendGridTable(sb, extraGrid, tableName, rowLimit, showAll);
                        number++;
                    }
                }
            }

            // These closing fragments must come last so that they close what the opening fragments
            // started.
            sb.AppendLine(App.UiText.epb());
            sb.AppendLine(App.UiText.epc());
            return sb.ToString();
        }

        /// <summary>
        /// A null sequence produces an empty container. Both strings of each card are encoded.
        /// </summary>
        public string RenderCards(IEnumerable<(string Name, string Value)> cards)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class=\"os-full\">");
            foreach ((string name, string value) in cards ?? Enumerable.Empty<(string, string)>())
            {
                sb.Append("<div class=\"os-card\"><div class=\"os-card-name\">").Append(HtmlEncode(name)).Append("</div><div class=\"os-card-val\">").Append(HtmlEncode(value)).AppendLine("</div></div>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Produces an optional heading and then one table row per label and value pair. Both the
        /// label and the value are encoded, and a null rows sequence produces an empty table.
        /// </summary>
        public string RenderRows(string title, IEnumerable<(string Label, string Value)> rows)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(title))
            {
                sb.Append(App.UiText.eph()).Append(HtmlEncode(title)).AppendLine(App.UiText.epi());
            }
            sb.AppendLine(App.UiText.epj());
            foreach ((string label, string value) in rows ?? Enumerable.Empty<(string, string)>())
            {
                sb.Append(App.UiText.epk()).Append(HtmlEncode(label)).Append(App.UiText.epl()).Append(HtmlEncode(value)).AppendLine(App.UiText.epm());
            }
            sb.AppendLine(App.UiText.epn());
            return sb.ToString();
        }

        /// <summary>
        /// Renders plain string rows with the same header-key styling as AppendGridTable. Here the
        /// limit cannot be switched off, so at most rowLimit rows are written.
        /// </summary>
        public string RenderGrid(string name, IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows, int rowLimit = DefaultRowLimit)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(name)) { sb.Append("<h3>الجدول: ").Append(HtmlEncode(name)).AppendLine("</h3>"); }

            IReadOnlyList<string> cols = header ?? Array.Empty<string>();
            // mk runs parallel to the header columns, and a null entry means that column gets
            // plain styling.
            List<string> mk = cols.Select(GetHeaderKey).ToList();
            bool hasMk = mk.Any(m => m != null);

            sb.Append("<table class=\"legal-tbl os-type-tbl\"><thead><tr>");
            // One extra leading header cell is added when any column has a key.
            if (hasMk) { sb.Append("<th class=\"legal-mk\"></th>"); }
            sb.AppendLine(App.UiText.epq());

            for (int i = 0; i < cols.Count; i++)
            {
                string key = mk[i];
                if (!string.IsNullOrEmpty(key))
                {
                    sb.Append(App.UiText.epr()).Append(key).Append(App.UiText.eps()).Append(HtmlEncode(cols[i])).Append(App.UiText.ept());
                }
                else
                {
                    sb.Append(App.UiText.epu()).Append(HtmlEncode(cols[i])).Append(App.UiText.ept());
                }
            }
            sb.AppendLine(App.UiText.epv());

            int written = 0;
            bool truncated = false;
            // truncated is set only when a row exists beyond the limit. With rowLimit 2, three
            // rows give two rows plus the note, and exactly two rows give no note. A rowLimit of 0
            // or less truncates at the first row.
            foreach (IReadOnlyList<string> values in rows ?? Enumerable.Empty<IReadOnlyList<string>>())
            {
                if (written >= rowLimit)
                {
                    truncated = true;
                    break;
                }
                sb.Append(App.UiText.epw());
                // A null row renders as an empty row. Cells beyond the header count get a null key
                // and plain styling.
                IReadOnlyList<string> vs = values ?? Array.Empty<string>();
                for (int i = 0; i < vs.Count; i++)
                {
                    string m = i < mk.Count ? mk[i] : null;
                    sb.Append(RenderCell(m, vs[i]));
                }
                sb.AppendLine(App.UiText.epx());
                written++;
            }

            sb.AppendLine(App.UiText.epn());
            if (truncated)
            {
                sb.Append(App.UiText.epy()).Append(rowLimit).AppendLine(App.UiText.epz());
            }
            return sb.ToString();
        }

        /// <summary>
        /// The key eqa gets split formatting, any other non-empty key is inserted unencoded into
        /// the cell markup, and a null key gives a plain cell. Inserting the key raw works only
        /// because GetHeaderKey returns fixed UiText values.
        /// </summary>
        private static string RenderCell(string key, string value)
        {
            if (string.Equals(key, App.UiText.eqa(), StringComparison.Ordinal))
            {
                return App.UiText.eqb() + FormatSplitValue(value) + App.UiText.eqc();
            }
            if (!string.IsNullOrEmpty(key))
            {
                return App.UiText.eqd() + key + App.UiText.eps() + HtmlEncode(value) + App.UiText.eqc();
            }
            return App.UiText.eqe() + HtmlEncode(value) + App.UiText.eqc();
        }

        /// <summary>
        /// Splits at the first space after trimming and joins the two encoded halves with the eqf
        /// fragment. For example, "AB  CD EF" gives "AB" and "CD EF", and a value with no space is
        /// encoded whole.
        /// </summary>
        private static string FormatSplitValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return App.UiText.dtb();
            }
            string trimmed = value.Trim();
            int space = trimmed.IndexOf(' ');
            // After Trim the value cannot start or end with a space, so this branch is taken only
            // when there is no space at all.
            if (space <= 0 || space >= trimmed.Length - 1)
            {
                return HtmlEncode(trimmed);
            }
            string first = trimmed.Substring(0, space).Trim();
            string second = trimmed.Substring(space + 1).Trim();
            if (string.IsNullOrEmpty(second))
            {
                return HtmlEncode(first);
            }
            return HtmlEncode(first) + App.UiText.eqf() + HtmlEncode(second);
        }

        /// <summary>
        /// Trims the header text and compares it, ignoring case, against four groups of UiText
        /// labels, returning one style key per group or null. The groups are checked in order, so a
        /// label listed in two groups takes the earlier group's key.
        /// </summary>
        private static string GetHeaderKey(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return null;
            }
            string h = header.Trim();
            if (h.Equals(App.UiText.eqg(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.edb(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqh(), StringComparison.OrdinalIgnoreCase))
            {
                return App.UiText.eqi();
            }
            if (h.Equals(App.UiText.eqj(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqk(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.ent(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eql(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqm(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqn(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqo(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqp(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqq(), StringComparison.OrdinalIgnoreCase))
            {
                return App.UiText.eqr();
            }
            if (h.Equals(App.UiText.eqs(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqt(), StringComparison.OrdinalIgnoreCase))
            {
                return App.UiText.eqa();
            }
            if (h.Equals(App.UiText.elj(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.equ(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.elk(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqv(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eeb(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqw(), StringComparison.OrdinalIgnoreCase)
                || h.Equals(App.UiText.eqx(), StringComparison.OrdinalIgnoreCase))
            {
                return App.UiText.eqy();
            }
            return null;
        }

        /// <summary>
        /// Writes the case block. Missing parameters fall back to UiText defaults, so a null result
        /// still produces a valid header.
        /// </summary>
        private static void AppendCaseHeader(StringBuilder sb, string title, AnalysisResult result)
        {
            AnalysisParameters parameters = result?.Parameters;
            string firNo = parameters?.FirNo ?? App.UiText.eiv();
            string psName = parameters?.PsName ?? App.UiText.dtb();
            // Dataset names are joined with eqz only when the list is non-empty, so both null and
            // empty lists show the eiv fallback.
            string datasets = parameters?.DatasetNames != null && parameters.DatasetNames.Count > 0 ? string.Join(App.UiText.eqz(), parameters.DatasetNames) : App.UiText.eiv();

            sb.AppendLine(App.UiText.era());
            sb.AppendLine(App.UiText.erb());
            sb.AppendLine(App.UiText.erc());
            sb.AppendLine(App.UiText.erd());
            sb.Append(App.UiText.ere()).Append(HtmlEncode(firNo)).AppendLine(App.UiText.eoy());
            // The police-station row is left out when the value is blank.
            if (!string.IsNullOrWhiteSpace(psName))
            {
                sb.Append(App.UiText.erf()).Append(HtmlEncode(psName)).AppendLine(App.UiText.eoy());
            }
            sb.Append(App.UiText.erg()).Append(HtmlEncode(datasets)).AppendLine(App.UiText.eoy());
            // The date-scope row needs a parameters object to read from, so it appears only when
            // one exists.
            if (parameters != null)
            {
                sb.Append(App.UiText.erh()).Append(HtmlEncode(parameters.DateScopeLabel ?? App.UiText.eiv())).AppendLine(App.UiText.eoy());
            }
            sb.AppendLine(App.UiText.eoy());
            sb.AppendLine(App.UiText.eri());
        }

        /// <summary>
        /// Mirrors the visible grid. Columns are taken in on-screen order, the new-row placeholder
        /// is skipped, and unless showAll is set the output stops at rowLimit rows.
        /// </summary>
        private static void AppendGridTable(StringBuilder sb, DataGridView grid, string name, int rowLimit, bool showAll)
        {
            // A null grid or a grid with no columns writes only a named notice and no table.
            if (grid == null || grid.Columns.Count == 0)
            {
                sb.Append(App.UiText.erj()).Append(HtmlEncode(name)).AppendLine(App.UiText.erk());
                return;
            }

            // Hidden columns are dropped and DisplayIndex ordering matches what the user sees,
            // which can differ from the order of the Columns collection.
            List<DataGridViewColumn> columns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            if (columns.Count == 0)
            {
                sb.AppendLine(App.UiText.erl());
                return;
            }

            sb.Append(App.UiText.eph()).Append(HtmlEncode(string.IsNullOrWhiteSpace(name) ? App.UiText.eoz() : name)).AppendLine(App.UiText.epi());

            int limit = showAll ? int.MaxValue : rowLimit;
            // total counts every real row, including rows beyond the limit, so the footer can
            // report how many were left out.
            int total = grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);
            int written = 0;
            // keys[i] lines up with columns[i] and is used for both the header cells and the body
            // cells.
            List<string> keys = columns.Select(c => GetHeaderKey(c.HeaderText)).ToList();
            bool hasKeys = keys.Any(k => k != null);

            sb.Append(App.UiText.epo());
            if (hasKeys)
            {
                sb.Append(App.UiText.epp());
            }
            sb.AppendLine(App.UiText.epq());
            for (int i = 0; i < columns.Count; i++)
            {
                string key = keys[i];
                if (!string.IsNullOrEmpty(key))
                {
                    sb.Append(App.UiText.epr()).Append(key).Append(App.UiText.eps()).Append(HtmlEncode(columns[i].HeaderText)).Append(App.UiText.ept());
                }
                else
                {
                    sb.Append(App.UiText.epu()).Append(HtmlEncode(columns[i].HeaderText)).Append(App.UiText.ept());
                }
            }
            sb.AppendLine(App.UiText.epv());

            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                if (written >= limit)
                {
                    break;
                }
                sb.Append(App.UiText.epw());
                for (int i = 0; i < columns.Count; i++)
                {
                    DataGridViewColumn column = columns[i];
                    // Cells are looked up by column.Index rather than the loop position, because
                    // sorting by DisplayIndex changes the positions. The displayed text is
                    // preferred over the raw value.
                    object cellValue = row.Cells[column.Index].FormattedValue ?? row.Cells[column.Index].Value;
                    string text = cellValue != null ? cellValue.ToString() : null;
                    if (text == null)
                    {
                        text = App.UiText.dtb();
                    }
                    sb.Append(RenderCell(keys[i], text));
                }
                sb.AppendLine(App.UiText.epx());
                written++;
            }

            sb.AppendLine(App.UiText.epn());
            // With 5000 rows and rowLimit 2000, this writes the partial note with 2000 and 5000.
            // Otherwise it writes the count note with the number of rows written.
            if (!showAll && total > written)
            {
                sb.Append(App.UiText.erm()).Append(written).Append(App.UiText.ern()).Append(total).AppendLine(App.UiText.ero());
                return;
            }
            sb.Append(App.UiText.erp()).Append(written).AppendLine(App.UiText.erq());
        }

        private static string GetStyleSheet()
        {
            return App.UiText.err();
        }

        /// <summary>
        /// Null becomes the dtb text before encoding, so WebUtility.HtmlEncode never receives null
        /// and markup characters in data are escaped.
        /// </summary>
        public static string HtmlEncode(string value)
        {
            return WebUtility.HtmlEncode(value ?? App.UiText.dtb());
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, so repeated calls can share
        /// the folder.
        /// </summary>
        public static string SaveTempFile(string html)
        {
            string folder = Path.Combine(Path.GetTempPath(), App.UiText.ers());
            Directory.CreateDirectory(folder);
            // The local timestamp together with a new GUID makes every name unique, so reports
            // written in the same second do not overwrite each other.
            string fileName = App.UiText.ert() + DateTime.Now.ToString(App.UiText.eru()) + App.UiText.erv() + Guid.NewGuid().ToString(App.UiText.erw()) + App.UiText.erx();
            string path = Path.Combine(folder, fileName);
            // UTF-8 without a byte-order mark keeps non-Latin text such as Arabic intact.
            File.WriteAllText(path, html ?? App.UiText.dtb(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Checks that the file exists before asking the shell to open it, and throws
        /// FileNotFoundException with the path otherwise.
        /// </summary>
        public static void OpenFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException(App.UiText.ery(), path);
            }
            // In .NET 6, UseShellExecute defaults to false, and it must be true for a document
            // path to open in its associated program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
