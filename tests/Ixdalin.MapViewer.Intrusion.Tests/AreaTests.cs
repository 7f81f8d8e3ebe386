/*
 * Checks how the intrusion-areas provider builds each area: the arming state and readiness come
 * from the area's two state types, the panel id and name come from its parent device, and the list
 * is sorted by panel name. Each test adds states or elements to TestHost.Site() before starting
 * the host, and the module then reads that data.
 */
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Areas;
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class AreaTests
{
    /// <summary>
    /// Builds a state for the given source, state type and value, stamped with the current time;
    /// the third constructor argument is left null.
    /// </summary>
    private static State State(string sourceId, string typeId, string value) => new(DateTimeOffset.UtcNow, sourceId, null, typeId, value);

    [Fact]
    public async Task Areas_carry_their_panel_arming_state_and_readiness()
    {
        var site = TestHost.Site();
        // With these two states, area A1 is expected to read FULLY_ARMED and ready to arm.
        site.States.Add(State("A1", "INTRUSION_AREA", "AREA_ON"));
        site.States.Add(State("A1", "INTRUSION_AREA_READY_TO_ARM", "READY"));
        var host = await TestHost.StartAsync(site);

        var area = Assert.Single((await host.Module.IntrusionAreasProvider.GetAllAsync())!);

        // The panel id and name come from device P1 in Site(), which is A1's ParentDeviceId.
        Assert.Equal(("A1", "Ground floor", "P1", "Panel 1"), (area.Id, area.Name, area.PanelId, area.PanelName));
        Assert.Equal(AreaArmingStates.FULLY_ARMED, area.ArmingState);
        Assert.True(area.IsReadyToArm);
    }

    [Fact]
    public async Task Unknown_state_texts_and_missing_panels_give_unknown_values_and_areas_without_panel_are_left_out()
    {
        var site = TestHost.Site();
        // A2's parent "GONE" matches no device, so its panel name becomes "Unknown". A3 has no
        // parent device and is expected to be left out.
        site.Areas.Add(new Area { Id = "A2", DomainId = "IP", Name = "Attic", AreaTypeId = "IArea", ParentDeviceId = "GONE" });
        site.Areas.Add(new Area { Id = "A3", DomainId = "IP", Name = "Loose", AreaTypeId = "IArea" });
        // "HALF_ON" and "MAYBE" are texts the mapping does not know, so A1 should get
        // AREA_STATE_UNKNOWN and not be ready.
        site.States.Add(State("A1", "INTRUSION_AREA", "HALF_ON"));
        site.States.Add(State("A1", "INTRUSION_AREA_READY_TO_ARM", "MAYBE"));
        site.States.Add(State("A2", "INTRUSION_AREA", "PART_ON_DELAY"));
        site.States.Add(State("A2", "INTRUSION_AREA_READY_TO_ARM", "READY"));
        var host = await TestHost.StartAsync(site);

        var areas = (await host.Module.IntrusionAreasProvider.GetAllAsync())!.ToList();

        // A1 comes before A2 because "Panel 1" sorts before "Unknown".
        Assert.Equal(new[] { "A1", "A2" }, areas.Select(a => a.Id));
        Assert.Equal(("Panel 1", AreaArmingStates.AREA_STATE_UNKNOWN, false), (areas[0].PanelName, areas[0].ArmingState, areas[0].IsReadyToArm));
        Assert.Equal(("Unknown", AreaArmingStates.PARTIAL_ARMED_DELAY, true), (areas[1].PanelName, areas[1].ArmingState, areas[1].IsReadyToArm));
    }

    [Fact]
    public async Task Areas_are_ordered_by_panel_name()
    {
        var site = TestHost.Site();
        // "Annex panel" sorts before "Panel 1", so A0 comes first. A1 and A9 share a panel, and
        // only the panel names are asserted, so the order between those two is not checked.
        site.Devices.Add(new Device { Id = "P0", DomainId = "IP", Name = "Annex panel", DeviceTypeId = "PANEL" });
        site.Areas.Add(new Area { Id = "A0", DomainId = "IP", Name = "Annex", AreaTypeId = "IArea", ParentDeviceId = "P0" });
        site.Areas.Add(new Area { Id = "A9", DomainId = "IP", Name = "Basement", AreaTypeId = "IArea", ParentDeviceId = "P1" });
        var host = await TestHost.StartAsync(site);

        var areas = await host.Module.IntrusionAreasProvider.GetAllAsync();

        Assert.Equal(new[] { "Annex panel", "Panel 1", "Panel 1" }, areas!.Select(a => a.PanelName));
    }
}
