/*
 * Checks which commands the command provider reports for an element, using the command types and
 * statuses defined in TestHost.Site().
 */
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class CommandProviderTests
{
    [Fact]
    public async Task A_device_gets_its_commands_with_names_and_a_reason_only_where_it_cannot_execute()
    {
        var host = await TestHost.StartAsync();

        // A1 has ARM enabled and DISARM NotEnabled. Names and descriptions come from the matching
        // command types.
        var commands = (await host.Module.CommandProvider.GetCommandsByDeviceId("A1"))!.ToList();

        Assert.Equal(new[] { "ARM", "DISARM" }, commands.Select(c => c.Id));
        // A1's ARM status has no reason text, yet an empty string is expected rather than null.
        Assert.Equal(("Arm", "Arm the area", true, ""), (commands[0].Name, commands[0].Description, commands[0].CanExecute, commands[0].ReasonText));
        Assert.Equal(("Disarm", false, "Area is disarmed"), (commands[1].Name, commands[1].CanExecute, commands[1].ReasonText));
    }

    [Fact]
    public async Task Device_commands_keep_only_enabled_and_not_enabled_statuses()
    {
        var host = await TestHost.StartAsync();

        var commands = await host.Module.CommandProvider.GetCommandsByDeviceId("PT1");

        // PT1's ARM status is NotSupported and is dropped, leaving only the enabled BYPASS.
        Assert.Equal("BYPASS", Assert.Single(commands!).Id);
    }

    [Fact]
    public async Task An_unknown_id_or_no_session_gives_no_commands()
    {
        var host = await TestHost.StartAsync();

        // An unknown id gives an empty list rather than null, and so does any id after the session
        // is closed.
        Assert.Empty((await host.Module.CommandProvider.GetCommandsByDeviceId("NOPE"))!);
        host.Sessions.Close();
        Assert.Empty((await host.Module.CommandProvider.GetCommandsByDeviceId("A1"))!);
    }
}
