/*
 * Bit flags selecting notification channels; EventsAndPubnub is 6, and All is 7, with every
 * channel set.
 */
using System;

namespace FiddlerBackend.Contracts
{
    [Flags]
    public enum NotificationServiceTypes
    {
        None = 0,
        Email = 1,
        Pubnub = 2,
        Events = 4,
        EventsAndPubnub = Events | Pubnub,
        All = Email | EventsAndPubnub
    }
}
