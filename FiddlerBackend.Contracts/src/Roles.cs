/*
 * Permission bit flags that combine with bitwise OR; All, value 15, grants read, create, update
 * and delete.
 */
using System;

namespace FiddlerBackend.Contracts
{
    [Flags]
    public enum Roles
    {
        None = 0,
        Read = 1,
        Create = 2,
        Update = 4,
        Delete = 8,
        All = Read | Create | Update | Delete
    }
}
