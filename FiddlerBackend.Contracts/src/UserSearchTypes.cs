/*
 * Bit flags choosing which side of a user a search matches; SenderOrReceiver is 3, and zero has no
 * name.
 */
using System;

namespace FiddlerBackend.Contracts
{
    [Flags]
    public enum UserSearchTypes
    {
        Sender = 1,
        Receiver = 2,
        SenderOrReceiver = Sender | Receiver
    }
}
