using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using CallAnalysis;
using CallRecords;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CdrAnalyzerTests
{
    public sealed class BackEndTests
    {
        [Fact]
        public void The_licence_gate_refuses_with_its_code_where_there_is_no_licence_file()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            AppEnvironment.DataFolder = folder;

            var result = LicenseGuard.ValidateLicense("import");

            Assert.False(result.Ok);
            Assert.Equal("LICENSE_FILE_MISSING", result.Code);
            Assert.Equal(Path.Combine(folder, "CdrLicense.lic"), LicenseGuard.LicenseFilePath);
        }

        [Fact]
        public void Dates_parse_from_year_first_prefixes_and_reject_placeholders()
        {
            Assert.True(DateParser.TryParseDate("2021-3-7 14:00", out var date));
            Assert.Equal(new DateTime(2021, 3, 7), date);
            Assert.True(DateParser.TryParseDate("2021.03.07", out date));
            Assert.Equal(new DateTime(2021, 3, 7), date);
            Assert.False(DateParser.TryParseDate("NULL", out date));
            Assert.Equal(default(DateTime), date);
            Assert.False(DateParser.TryParseDate(" ", out _));
            Assert.Equal("2021-03-07", DateParser.FormatDate(new DateTime(2021, 3, 7, 23, 59, 0)));
        }

        [Fact]
        public void Locations_take_a_trailing_coordinate_pair_and_range_check_it()
        {
            Assert.True(LocationParser.TryParseLocation("Sector 4|Block B|28.61|77.20", out var name, out var lat, out var lon));
            Assert.Equal("Sector 4_Block B", name);
            Assert.Equal(28.61, lat);
            Assert.Equal(77.20, lon);
            Assert.False(LocationParser.TryParseLocation("Sector|1,234|77", out _, out _, out _));
            Assert.False(LocationParser.TryParseLocation("Sector|7,5|77", out _, out _, out _));
            Assert.False(LocationParser.TryParseLocation("28.61|77.20", out _, out _, out _));

            var kept = LocationParser.CreateLocation("Sector 4|Block B|28.61|77.20", 10.5, 200);
            Assert.Equal(10.5, kept.Latitude);
            Assert.Equal(77.20, kept.Longitude);
            Assert.True(kept.ExtractedFromLocation);
            Assert.Null(LocationParser.CreateLocation("  ", null, null).Location);
        }

        [Fact]
        public void Filters_narrow_the_records_by_dataset_imei_and_date()
        {
            using var connection = new SQLiteConnection("Data Source=:memory:");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE r (FIR_ID INTEGER, Imei_No TEXT, CallDatetime TEXT);"
                + "INSERT INTO r VALUES (1, '350001', @stored), (2, '350001', @stored), (1, '490002', @stored)";
            // Stored as the repository writes CallDateTime.
            command.Parameters.AddWithValue("@stored", new DateTime(2025, 3, 5, 10, 0, 0).ToString(App.UiText.dxy()));
            command.ExecuteNonQuery();
            command.Parameters.Clear();

            var sql = new StringBuilder("SELECT COUNT(*) FROM r WHERE 1=1");
            var parameters = new List<SQLiteParameter>();
            var selection = new AnalysisParameters { DatasetIds = { 1 }, ImeiFilter = "3500" };
            FilterSqlBuilder.AppendFilterClauses(sql, parameters, selection, "r.", false, false);
            FilterSqlBuilder.AppendDateParameters(sql, parameters, "r", new DateTime(2025, 3, 1), new DateTime(2025, 3, 9), null);
            command.CommandText = sql.ToString();
            command.Parameters.AddRange(parameters.ToArray());
            Assert.Equal(1L, command.ExecuteScalar());
        }

        [Fact]
        public void Import_mapping_takes_the_direction_column_and_not_the_first_header_with_a_d()
        {
            var mapping = new CallRecordParser().ParseRecord(new List<string> { "Call_Date", "A_Party", "B_Party", "Direction", "Duration" });
            Assert.Equal("Direction", mapping.Direction);
        }

        [Fact]
        public void A_blank_or_one_letter_header_does_not_make_a_profile_win()
        {
            var parser = new CallRecordParser();
            parser.SetFormats(new[]
            {
                new CallRecords.ImportProfile { Name = "Other", FieldMappings = new() { ["AParty"] = new() { "Caller" }, ["BParty"] = new() { "Called" }, ["Duration"] = new() { "Seconds" } } },
                new CallRecords.ImportProfile { Name = "Own", FieldMappings = new() { ["AParty"] = new() { "A Number" }, ["BParty"] = new() { "B Number" } } }
            });
            Assert.Equal("Own", parser.ParseRecord(new List<string> { "A Number", "B Number", "" }).FormatName);
            Assert.Equal("Own", parser.ParseRecord(new List<string> { "A Number", "B Number", "e" }).FormatName);
        }

        [Fact]
        public void The_owner_comes_from_the_profile_column_before_a_sim_identity()
        {
            var table = new DataTable();
            table.Columns.Add("IMSI");
            table.Columns.Add("Target");
            table.Columns.Add("Other");
            table.Rows.Add("404450123456789", "9876543210", "9123456789");

            var record = CallRouter.ResolveRouting(table.Rows[0], new CallRecords.CallRecord { AParty = "Target", BParty = "Other" }, null);
            Assert.Equal(NumberNormalizer.Normalize("9876543210"), record.OwnerMobile);
        }
    }
}
