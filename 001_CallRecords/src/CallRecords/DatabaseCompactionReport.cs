namespace CallRecords
{
    /// <summary>
    /// Каноническая сводка результата компакт-проверки базы данных.
    /// </summary>
    public sealed class DatabaseCompactionReport
    {
        /// <summary>
        /// Полный путь обслуживаемой базы данных.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Режим журнала до операции.
        /// </summary>
        public string JournalModeBefore { get; set; }

        /// <summary>
        /// Число свободных страниц до операции.
        /// </summary>
        public long FreelistPagesBefore { get; set; }

        /// <summary>
        /// Число свободных страниц после операции.
        /// </summary>
        public long FreelistPagesAfter { get; set; }

        /// <summary>
        /// Размер основного файла до операции, байт.
        /// </summary>
        public long BytesBeforeMain { get; set; }

        /// <summary>
        /// Размер файла WAL до операции, байт.
        /// </summary>
        public long BytesBeforeWal { get; set; }

        /// <summary>
        /// Размер файла SHM до операции, байт.
        /// </summary>
        public long BytesBeforeShm { get; set; }

        /// <summary>
        /// Размер основного файла после операции, байт.
        /// </summary>
        public long BytesAfterMain { get; set; }

        /// <summary>
        /// Размер файла WAL после операции, байт.
        /// </summary>
        public long BytesAfterWal { get; set; }

        /// <summary>
        /// Размер файла SHM после операции, байт.
        /// </summary>
        public long BytesAfterShm { get; set; }

        /// <summary>
        /// Общий размер набора файлов до операции, байт.
        /// </summary>
        public long BytesBeforeTotal => BytesBeforeMain + BytesBeforeWal + BytesBeforeShm;

        /// <summary>
        /// Общий размер набора файлов после операции, байт.
        /// </summary>
        public long BytesAfterTotal => BytesAfterMain + BytesAfterWal + BytesAfterShm;
    }
}
