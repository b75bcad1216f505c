/*
 * Scans the column names of the reader's current result set one by one and reports whether any of
 * them equals the given name.
 */
using System.Data.SQLite;

namespace CallRecords
{
    /// <summary>
    /// Вспомогательные функции чтения строк SQLite.
    /// </summary>
    public static class DataReaderExtensions
    {
        /// <summary>
        /// Определяет, существует ли в текущем результате SQLite столбец с
        /// указанным именем.
        /// </summary>
        public static bool HasColumn(this SQLiteDataReader reader, string columnName)
        {
            for (int index = 0; index < reader.FieldCount; index++)
            {
                // The comparison ignores case by ordinal rules, so "CaseId" matches "caseid"; the
                // loop stops at the first hit, and a result with no columns returns false.
                if (string.Equals(reader.GetName(index), columnName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
