/*
 * Holds a plain per-row record and a static event that tells subscribers a dataset changed,
 * passing its id.
 */
using System;

namespace CallAnalysis
{
    public class CallRecord2
    {
        public string OwnerMobile { get; set; }
        public string BParty { get; set; }
        public string Direction { get; set; }
        public string CallType { get; set; }
        public bool IsDataSession { get; set; }
    }

    public static class ChangeNotifier
    {
        public static event Action<int> Changed;

        /// <summary>
        /// Without an argument, subscribers receive -1; exceptions thrown by handlers are
        /// swallowed.
        /// </summary>
        public static void RaiseChanged(int datasetId = -1)
        {
            try
            {
                Changed?.Invoke(datasetId);
            }
            catch
            {
            }
        }
    }
}
