/*
 * Turns an aggregated DataTable of label and count columns into a ChartSeries ready for painting,
 * and uses Mode and the point count to decide whether bars run horizontally. FromDataTable reads
 * every row, normalizes each label through NormalizeLabel and coerces each count to an int. For
 * the mode given by UiText.eef(), it then rebuilds the points as exactly 24 hourly slots.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using App;
using CallRecords;
namespace CallAnalysis
{
    // v1.0.0: Model + parsing generik untuk set data grafik mini di kartu.
    // Ringkasan: Payload ini menerjemahkan data mentah ke format yang siap dipakai oleh komponen lain.
    public sealed class ChartSeries
    {
        // v1.0.0: Judul kartu yang selalu mengikuti topik grafik sehingga user tahu grafik itu berpatokan pada data yang mana.
        public string Title { get; set; }
        // v1.0.0: Mode grafik yang dikenali oleh chart renderer.
        public string Mode { get; set; }
        // v1.0.0: Titik-titik data yang ditampilkan langsung di kartu kecil grafik.
        public List<(string Label, int Value)> Points { get; set; } = new List<(string Label, int Value)>();
        // v1.0.0: Bar mendatar dipakai untuk mode tertentu atau saat jumlah kategori paling banyak delapan.
        public bool PreferHorizontal
        {
            get
            {
                // True for the modes from UiText.eei() or UiText.eeg(), and whenever there are
                // eight or fewer points, including none; a 24-slot series in another mode gives
                // false.
                return string.Equals(Mode, UiText.eei(), StringComparison.OrdinalIgnoreCase) || string.Equals(Mode, UiText.eeg(), StringComparison.OrdinalIgnoreCase) || Points.Count <= 8;
            }
        }
        // v1.0.0: Tugasnya membentuk grafik kecil dari DataTable hasil agregasi per fitur.
        // Ringkasan: Pada mode jam, titik diisi lengkap untuk 24 jam.
        public static ChartSeries FromDataTable(string title, string mode, DataTable dt)
        {
            ChartSeries series = new ChartSeries{ Title = title, Mode = mode };
            // A null table yields a series with its title and mode set but no points.
            if (dt == null) return series;
            foreach (DataRow row in dt.Rows)
            {
                // A missing label column throws here, outside the try; a DBNull cell becomes an
                // empty string, which NormalizeLabel turns into UiText.eiv().
                string label = (row[UiText.eqw()])?.ToString() ?? UiText.dtb();
                int value = 0;
                // Any conversion failure leaves the value at 0, whether the cell holds DBNull,
                // non-numeric text or an out-of-range number, or the count column is missing.
                // Convert.ToInt32 rounds fractions to even, so 2.5 becomes 2 and 3.5 becomes 4.
                try { value = Convert.ToInt32(row[UiText.eqx()]); } catch { }
                series.Points.Add((NormalizeLabel(mode, label), value));
            }
            if (string.Equals(mode, UiText.eef(), StringComparison.OrdinalIgnoreCase) && series.Points.Count > 0)
            {
                // Normalized labels must be unique here, because ToDictionary throws on a repeated
                // key.
                Dictionary<string, int> byLabel = series.Points.ToDictionary(point => point.Item1, point => point.Item2, StringComparer.Ordinal);
                series.Points = System.Linq.Enumerable.Range(0, 24).Select(hour =>
                {
                    // Each hour looks up its label formatted with UiText.fvb() first and then its
                    // plain ToString() form. Hours absent from the table get 0, rows matching no
                    // hour from 0 to 23 are dropped, and every output label uses the formatted
                    // form.
                    string plain = hour.ToString();
                    string padded = hour.ToString(UiText.fvb());
                    int count = 0;
                    int paddedCount;
                    if (byLabel.TryGetValue(padded, out paddedCount)) count = paddedCount;
                    else { int plainCount; if (byLabel.TryGetValue(plain, out plainCount)) count = plainCount; }
                    return (Label: padded, Value: count);
                }).ToList();
            }
            return series;
        }
        // v1.0.0: Label grafik diterjemahkan agar user memahami nama hari dan tanggal.
        // Ringkasan: Helper untuk chart mini agar label tanggal dan nama hari selalu tersedia dalam bentuk tampil.
        public static string NormalizeLabel(string mode, string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return UiText.eiv();
            // Blank labels have already become UiText.eiv(); in the modes from UiText.eee() and
            // UiText.eeh(), labels go untrimmed to DateFormatter.ParseDateText.
            if (string.Equals(mode, UiText.eee(), StringComparison.OrdinalIgnoreCase) || string.Equals(mode, UiText.eeh(), StringComparison.OrdinalIgnoreCase)) return DateFormatter.ParseDateText(mode, label);
            if (!string.Equals(mode, UiText.eeg(), StringComparison.OrdinalIgnoreCase)) return label.Trim();
            int day;
            // In the UiText.eeg() mode only the integers 0 to 6 map to day names. Example: " 3 "
            // returns UiText.heg(), while "7" comes back trimmed as "7".
            if (!int.TryParse(label.Trim(), out day) || day < 0 || day > 6) return label.Trim();
            string dayName;
            switch (day)
            {
                case 0: dayName = UiText.hed(); break;
                case 1: dayName = UiText.hee(); break;
                case 2: dayName = UiText.hef(); break;
                case 3: dayName = UiText.heg(); break;
                case 4: dayName = UiText.heh(); break;
                case 5: dayName = UiText.hei(); break;
                case 6: dayName = UiText.hej(); break;
                default: dayName = label.Trim(); break;
            }
            return dayName;
        }
    }
}
