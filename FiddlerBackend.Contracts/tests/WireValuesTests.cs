using System;
using System.Linq;
using FiddlerBackend.Contracts;
using Xunit;

public class WireValuesTests
{
    [Fact]
    public void StoredNumbersAndStringsAreTheOnesCallersDependOn()
    {
        Assert.Equal(127, (int)JAMSessionCaptureSettings.All);
        Assert.Equal(6, (int)NotificationServiceTypes.EventsAndPubnub);
        Assert.Equal(7, (int)NotificationServiceTypes.All);
        Assert.Equal(15, (int)Roles.All);
        Assert.Equal(3, (int)UserSearchTypes.SenderOrReceiver);
        Assert.False(Enum.IsDefined(default(UserSearchTypes)));

        LicenseUpdateAction[] actions = Enum.GetValues<LicenseUpdateAction>();
        Assert.Equal(Enumerable.Range(0, actions.Length), actions.Select(a => (int)a));
        Assert.Equal(12, (int)LicenseUpdateAction.Ended);

        Assert.Equal(Enum.GetNames<NotificationType>().Length, Enum.GetValues<NotificationType>().Distinct().Count());
        Assert.Equal(32, (int)NotificationType.SnapshotPasswordUpdated);

        Assert.Equal("console_log", JAMSessionArtifactType.ConsoleLog);
    }
}
