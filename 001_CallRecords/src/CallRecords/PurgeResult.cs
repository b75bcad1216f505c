using System.Collections.Generic;

namespace CallRecords
{
    /// <summary>
    /// Каноническая сводка результата полной очистки базы данных.
    /// </summary>
    public sealed class PurgeResult
    {
        /// <summary>
        /// Сколько наборов данных было удалено из базы данных.
        /// </summary>
        public int DatasetsDeleted { get; set; }

        /// <summary>
        /// Идентификаторы дел, удалённых операцией.
        /// </summary>
        public List<int> CasesRemoved { get; } = new List<int>();
    }
}
