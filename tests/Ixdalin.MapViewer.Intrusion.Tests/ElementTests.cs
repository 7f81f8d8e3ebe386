/*
 * Checks the element list from the scene-node provider. Every panel, point and area whose type is
 * one of the site's device or area types becomes an element with a parent, a category and details
 * from its type. Elements of any other type are dropped.
 */
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.SceneNodes;
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class ElementTests
{
    [Fact]
    public async Task Panels_points_and_areas_are_listed_under_their_parents()
    {
        var host = await TestHost.StartAsync();

        var elements = (await host.Module.SceneNodeProvider.GetAllAsync()).ToDictionary(e => e.Id);

        Assert.Equal(new[] { "A1", "P1", "PT1", "PT2" }, elements.Keys.Order());
        // P1 has no parent device, so its ParentId is null, and its DeviceFamily is copied from
        // the PANEL type.
        Assert.Equal((null, SceneNodeCategory.IntrusionPanel, "DeviceFamilies.IPanels"), (elements["P1"].ParentId, elements["P1"].Category, elements["P1"].DeviceFamily));
        // PT1 has both ParentDeviceId P1 and ParentAreaId A1, and the area is the expected parent.
        // "Motion" is the name of the PIR type.
        Assert.Equal(("A1", SceneNodeCategory.IntrusionPoint, "Motion"), (elements["PT1"].ParentId, elements["PT1"].Category, elements["PT1"].TypeName));
        // PT2 has no parent area, so its parent falls back to the panel.
        Assert.Equal("P1", elements["PT2"].ParentId);
        // The expected description is the fixed text "Intrusion Area", not the area type's name
        // "Area".
        Assert.Equal(("P1", SceneNodeCategory.IntrusionArea, "Intrusion Area"), (elements["A1"].ParentId, elements["A1"].Category, elements["A1"].Description));
        Assert.All(elements.Values, e => Assert.Equal(IntrusionConstants.ModuleId, e.ModuleId));
    }

    [Fact]
    public async Task Elements_of_an_unknown_type_are_left_out()
    {
        var site = TestHost.Site();
        // CAMERA and ZONE are not among the types in Site(), so X1 and X2 must not appear.
        site.Devices.Add(new Device { Id = "X1", DomainId = "IP", Name = "Camera", DeviceTypeId = "CAMERA", ParentDeviceId = "P1" });
        site.Areas.Add(new Area { Id = "X2", DomainId = "IP", Name = "Yard", AreaTypeId = "ZONE", ParentDeviceId = "P1" });
        var host = await TestHost.StartAsync(site);

        var ids = (await host.Module.SceneNodeProvider.GetAllAsync()).Select(e => e.Id);

        Assert.Equal(new[] { "A1", "P1", "PT1", "PT2" }, ids.Order());
    }
}
