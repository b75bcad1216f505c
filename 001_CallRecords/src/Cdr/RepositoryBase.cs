/*
 * Base of the call-record repositories. CallRecordImporter keeps its repository under this type and
 * sends records one at a time through InsertCallRecord when it has no CdrRepository of its own.
 */
using CallRecord2 = CallRecords.CallRecord2;

namespace Cdr
{
    public abstract class RepositoryBase
    {
        public abstract void InsertCallRecord(CallRecord2 record);
    }
}
