/*
 * Plays the host's part for the module tests. It builds an in-memory server over a SiteData, opens
 * a session on it, and initializes an IntrusionMapViewerModule with empty stored options, that
 * session provider and a notification proxy. Site() builds the standard scene that tests use as is
 * or extend: panel P1, area A1 under it, point PT1 in A1, point PT2 directly under the panel,
 * three command types, and command statuses for PT1, PT2 and A1. Tests that need the no-session
 * paths call Sessions.Close after starting.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Utilities;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Serilog;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.MapViewer.Intrusion.Tests;

/// <summary>Does the host's part: the module initialized on an in-memory server with the host's stand-ins.</summary>
public class TestHost
{
    public InMemoryMapViewServer Server { get; }
    public SessionProvider Sessions { get; }
    /// <summary>
    /// The module logs through the static Serilog Log.Logger.
    /// </summary>
    public IntrusionMapViewerModule Module { get; } = new(Log.Logger);

    private TestHost(SiteData site)
    {
        // With a page size of 2, the site's three devices take two pages, so the module reads them
        // over more than one page.
        Server = new InMemoryMapViewServer(site, pageSize: 2);
        Sessions = new SessionProvider(Server);
        // The session is open before the module initializes, so the module starts with a usable
        // session.
        Sessions.Open();
    }

    public static async Task<TestHost> StartAsync(SiteData? site = null)
    {
        // Site() builds a new SiteData on each call, so a test that changes its site does not
        // affect any other test.
        var host = new TestHost(site ?? Site());
        // Only the stored options, the session provider and the notification proxy are supplied,
        // and the tests show the module runs with the other dependencies null.
        await host.Module.InitializeAsync(new ModuleOptionsProvider(new Dictionary<string, string>()), null!, null!, host.Sessions, null!, new NotificationProxy());
        return host;
    }

    /// <summary>One panel with an area, a point in the area and one beside it, and the types and commands of the domain.</summary>
    public static SiteData Site() => new()
    {
        DeviceTypes =
        {
            new DeviceType { Id = "PANEL", DomainId = "IP", Name = "Panel", DeviceFamily = "DeviceFamilies.IPanels" },
            new DeviceType { Id = "PIR", DomainId = "IP", Name = "Motion", DeviceFamily = "DeviceFamilies.IPoints" },
        },
        AreaTypes = { new AreaType { Id = "IArea", DomainId = "IP", Name = "Area", AreaFamily = "AreaFamilies.IAreas" } },
        Devices =
        {
            new Device { Id = "P1", DomainId = "IP", Name = "Panel 1", DeviceTypeId = "PANEL" },
            new Device { Id = "PT1", DomainId = "IP", Name = "Hall", DeviceTypeId = "PIR", ParentDeviceId = "P1", ParentAreaId = "A1" },
            new Device { Id = "PT2", DomainId = "IP", Name = "Door", DeviceTypeId = "PIR", ParentDeviceId = "P1" },
        },
        Areas = { new Area { Id = "A1", DomainId = "IP", Name = "Ground floor", AreaTypeId = "IArea", ParentDeviceId = "P1" } },
        CommandTypes =
        {
            new CommandType { Id = "BYPASS", DomainId = "IP", Name = "Bypass", Description = "Bypass the point" },
            new CommandType { Id = "ARM", DomainId = "IP", Name = "Arm", Description = "Arm the area" },
            new CommandType { Id = "DISARM", DomainId = "IP", Name = "Disarm", Description = "Disarm the area" },
        },
        CommandStatuses =
        {
            ["PT1"] = new()
            {
                new CommandStatus { CommandTypeId = "BYPASS", CanExecute = true, ReasonType = ReasonType.Enabled, ReasonText = "ok" },
                new CommandStatus { CommandTypeId = "ARM", CanExecute = false, ReasonType = ReasonType.NotSupported, ReasonText = "points are not armed" },
            },
            ["PT2"] = new() { new CommandStatus { CommandTypeId = "BYPASS", CanExecute = true, ReasonType = ReasonType.Enabled } },
            ["A1"] = new()
            {
                new CommandStatus { CommandTypeId = "ARM", CanExecute = true, ReasonType = ReasonType.Enabled },
                new CommandStatus { CommandTypeId = "DISARM", CanExecute = false, ReasonType = ReasonType.NotEnabled, ReasonText = "Area is disarmed" },
            },
        },
    };
}
