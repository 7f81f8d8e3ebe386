/*
 * Checks the module's lifecycle and its cache. Data added on the server appears only after
 * RefreshAsync. Lists the cache handed out before a refresh keep their contents. Stored options
 * replace the given ones unless the stored value is empty.
 */
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Utilities;
using Serilog;
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class ModuleTests
{
    [Fact]
    public async Task An_element_added_on_the_server_shows_after_refresh_and_the_module_terminates()
    {
        var host = await TestHost.StartAsync();
        var elements = host.Module.SceneNodeProvider;
        // Site() yields four elements: P1, PT1, PT2 and A1.
        Assert.Equal(4, (await elements.GetAllAsync()).Count());

        host.Server.Site.Devices.Add(new Device { Id = "PT3", DomainId = "IP", Name = "Window", DeviceTypeId = "PIR", ParentDeviceId = "P1" });
        // The provider serves what it loaded at start, so the new device is not visible yet.
        Assert.DoesNotContain(await elements.GetAllAsync(), e => e.Id == "PT3");

        await host.Module.RefreshAsync();
        Assert.Contains(await elements.GetAllAsync(), e => e.Id == "PT3");

        // The test shows only that termination completes without throwing after a refresh.
        await host.Module.TerminateAsync();
    }

    [Fact]
    public async Task Areas_and_devices_handed_out_before_a_refresh_stay_as_they_were()
    {
        var host = await TestHost.StartAsync();
        // A context is built directly, outside the module. It gets empty stored options and the
        // host's session provider, and every other dependency is null.
        var context = new IntrusionModuleContext(Log.Logger, new IntrusionModuleOptions());
        await context.InitializeAsync(new ModuleOptionsProvider(new Dictionary<string, string>()), null!, null!, host.Sessions, null!, null!);
        var cache = new Caching.IntrusionCache(context);
        var areas = await cache.GetAreasAsync();
        var devices = await cache.GetDevicesAsync();

        await cache.RefreshCacheAsync();

        // After the refresh, the lists taken earlier must still hold exactly the ids they had.
        Assert.Equal(new[] { "A1" }, areas.Select(a => a.Id));
        Assert.Equal(new[] { "P1", "PT1", "PT2" }, devices.Select(d => d.Id));
    }

    [Fact]
    public async Task Stored_options_are_read_under_the_definitions_names_and_an_empty_one_keeps_the_given_value()
    {
        // The option names are taken from the definitions. The assertions expect the first to be
        // read into Authority and the second into UserName.
        var names = IntrusionModuleOptions.GetOptionDefinitions().Select(d => d.Name).ToArray();
        var context = new IntrusionModuleContext(Log.Logger, new IntrusionModuleOptions { Authority = "https://given/", UserName = "given" });
        var stored = new Dictionary<string, string> { [names[0]] = "https://stored/", [names[1]] = "" };

        // Initialization succeeds with every other dependency null, so reading the options needs
        // none of them.
        Assert.True(await context.InitializeAsync(new ModuleOptionsProvider(stored), null!, null!, null!, null!, null!));

        Assert.Equal("https://stored/", context.Options.Authority);
        Assert.Equal("given", context.Options.UserName);
    }
}
