using System;
using FiddlerBackend.Contracts;

// A caller combines flags, asks what a combination holds, and stores the numbers of the enums.
Roles editor = Roles.Read | Roles.Update;
Console.WriteLine($"Roles {editor} = {(int)editor}; can delete: {editor.HasFlag(Roles.Delete)}; all roles = {(int)Roles.All}");

JAMSessionCaptureSettings capture = JAMSessionCaptureSettings.Screenshots | JAMSessionCaptureSettings.Console | JAMSessionCaptureSettings.Video;
Console.WriteLine($"Capture {capture} = {(int)capture}; records cookies: {capture.HasFlag(JAMSessionCaptureSettings.Cookies)}; missing from All: {JAMSessionCaptureSettings.All & ~capture}");

foreach (NotificationType type in new[] { NotificationType.SnapshotCreated, NotificationType.SnapshotPasswordUpdated, NotificationType.AccountUpgraded })
    Console.WriteLine($"NotificationType.{type} = {(int)type}");
