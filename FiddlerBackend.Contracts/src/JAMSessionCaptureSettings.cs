/*
 * Capture options as bit flags that combine with bitwise OR; each member is a distinct power of
 * two.
 */
using System;

namespace FiddlerBackend.Contracts
{
    [Flags]
    public enum JAMSessionCaptureSettings
    {
        None = 0,
        Screenshots = 1,
        Console = 2,
        Cookies = 4,
        PostData = 8,
        DisableCache = 16,
        Video = 32,
        StorageInfo = 64,
        /// <summary>
        /// All sets all seven bits, value 127.
        /// </summary>
        All = Screenshots | Console | Cookies | PostData | DisableCache | Video | StorageInfo,
    }
}
