/*
 * Plain holder for one progress update: percent, stage label, done and total counts.
 */
namespace CallRecords
{
    public sealed class ProgressInfo
    {
        public int Percent { get; set; }

        public string Stage { get; set; }

        public long Done { get; set; }

        public long Total { get; set; }
    }
}
