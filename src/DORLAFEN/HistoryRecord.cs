/*
 * Exposes the shared history writers under the DORLAFEN namespace.
 */
namespace DORLAFEN
{
    public class HistoryRecord : Common.HistoryRecord
    {
    }
}
