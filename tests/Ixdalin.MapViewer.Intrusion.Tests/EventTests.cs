/*
 * Checks that the events provider lists only the event types of the IP domain, in the server's
 * order, and gives an empty list when the session is closed.
 */
using Ixdalin.MapView.Client.Models;
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class EventTests
{
    [Fact]
    public async Task The_event_types_of_the_domain_are_listed()
    {
        var site = TestHost.Site();
        site.EventTypes.AddRange(new[]
        {
            new EventType { Id = "ALARM", DomainId = "IP", Name = "Alarm" },
            new EventType { Id = "TAMPER", DomainId = "IP", Name = "Tamper" },
            new EventType { Id = "FIRE", DomainId = "FD", Name = "Fire" },
            new EventType { Id = "ARMED", DomainId = "IP", Name = "Armed" },
        });
        var host = await TestHost.StartAsync(site);

        var eventTypes = await host.Module.EventsProvider.GetEventTypes();

        Assert.Equal(new[] { "ALARM:Alarm:IP", "TAMPER:Tamper:IP", "ARMED:Armed:IP" }, eventTypes.Select(e => $"{e.Id}:{e.Name}:{e.DomainId}"));
    }

    [Fact]
    public async Task A_failing_client_gives_no_event_types()
    {
        var host = await TestHost.StartAsync();
        // With the session closed the client calls fail, and the provider is expected to return an
        // empty list instead of throwing.
        host.Sessions.Close();

        Assert.Empty(await host.Module.EventsProvider.GetEventTypes());
    }
}
