/*
 * Settings that the larger program hands to the CDR part: where the call-record database lives,
 * the case database that case details are copied from, the signed-in user and the shared grid
 * column setup. The database sits in the same application-data folder as the settings file that
 * veldevel/Properties/Settings.cs writes.
 */
using System.IO;

namespace CallRecords
{
    public static class AppEnvironment
    {
        public static string DataFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.UiText.dsj());

        public static string CdrDatabasePath => Path.Combine(DataFolder, "CallRecords.db");

        /// <summary>The larger program's case database; absent here, so lookups in it fail and fall back.</summary>
        public static string MainDatabasePath => Path.Combine(DataFolder, "Main.db");

        /// <summary>The folder itself is made once at start, by Program.Main.</summary>
        public static string CdrDbConnectionString => "Data Source=" + CdrDatabasePath;

        public static string MainDbConnectionString => "Data Source=" + MainDatabasePath + ";FailIfMissing=True;Read Only=True";

        public static string Username { get; set; } = Environment.UserName;

        /// <summary>Lets every column of a bound grid sort by its header.</summary>
        public static void ConfigureGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
                column.SortMode = DataGridViewColumnSortMode.Automatic;
        }
    }
}
