/*
 * Kinds of change applied to a license; members take implicit values from 0 (Created) to 12
 * (Ended), so reordering them renumbers them.
 */
namespace FiddlerBackend.Contracts
{
    public enum LicenseUpdateAction
    {
        Created,
        SubscribersAdded,
        SubscribersRemoved,
        SeatAdded,
        SeatRemoved,
        SeatCancelled,
        SeatResumed,
        SeatMappingUpdated,
        PlanChanged,
        Renewed,
        Cancelled,
        Resumed,
        Ended,
    }
}
