/*
 * Runs the command broker against the in-memory server. A command the element may execute is
 * recorded in Server.ExecutedCommands. A command its status forbids comes back as a failed result
 * with the server's code and reason text. Empty ids or a closed session are refused before
 * anything reaches the server. The outcomes follow the statuses in TestHost.Site(): PT1 may be
 * bypassed but not armed, and A1 may be armed but not disarmed.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Core.Commands;
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class CommandBrokerTests
{
    [Fact]
    public async Task An_executable_command_runs_on_the_server()
    {
        var host = await TestHost.StartAsync();

        // In Site(), PT1's BYPASS status has CanExecute true.
        var result = await host.Module.CommandBroker.ExecuteAsync("BYPASS", "PT1");

        Assert.True(result.Success);
        Assert.Null(result.Error);
        Assert.Equal(("BYPASS", "PT1"), (host.Server.ExecutedCommands.Single().CommandId, host.Server.ExecutedCommands.Single().ElementId));
    }

    [Fact]
    public async Task A_server_failure_is_passed_on_with_its_code_and_message()
    {
        var host = await TestHost.StartAsync();

        // A1's DISARM status is NotEnabled with the reason "Area is disarmed". The result must
        // carry code 403 and that text, and nothing may be executed.
        var result = await host.Module.CommandBroker.ExecuteAsync("DISARM", "A1");

        Assert.False(result.Success);
        Assert.Equal((403, "Area is disarmed"), (result.Error!.Code, result.Error.Message));
        Assert.Empty(host.Server.ExecutedCommands);
    }

    [Fact]
    public async Task Missing_ids_or_no_session_are_refused_before_the_server()
    {
        var host = await TestHost.StartAsync();
        var broker = host.Module.CommandBroker;

        // Each case is expected to give 400 "Incomplete parameter.": an empty command id, an empty
        // element id, or one empty id among the bulk elements.
        foreach (var result in new[] { await broker.ExecuteAsync("", "PT1"), await broker.ExecuteAsync("BYPASS", ""),
                     await broker.ExecuteBulkAsync("BYPASS", new[] { "PT1", "" }, null!) })
        {
            Assert.Equal((false, 400, "Incomplete parameter."), (result.Success, result.Error!.Code, result.Error.Message));
        }

        // Once the session is closed, single and bulk calls must both fail with "No session".
        host.Sessions.Close();
        foreach (var result in new[] { await broker.ExecuteAsync("BYPASS", "PT1"), await broker.ExecuteBulkAsync("BYPASS", new[] { "PT1" }, null!) })
        {
            Assert.Equal((false, 400, "No session"), (result.Success, result.Error!.Code, result.Error.Message));
        }
        Assert.Empty(host.Server.ExecutedCommands);
    }

    [Fact]
    public async Task Context_parameters_reach_the_server_with_single_and_bulk_commands()
    {
        var host = await TestHost.StartAsync();
        // The same context goes with both calls, so every recorded execution must carry minutes =
        // "5".
        var context = new CommandContext { Parameters = new Dictionary<string, string> { ["minutes"] = "5" } };

        Assert.True((await host.Module.CommandBroker.ExecuteAsync("BYPASS", "PT1", context)).Success);
        Assert.True((await host.Module.CommandBroker.ExecuteBulkAsync("BYPASS", new[] { "PT1", "PT2" }, context)).Success);

        // The single call runs PT1 once, and the bulk call runs PT1 and then PT2, giving three
        // executions in that order.
        Assert.Equal(new[] { "PT1", "PT1", "PT2" }, host.Server.ExecutedCommands.Select(c => c.ElementId));
        Assert.All(host.Server.ExecutedCommands, c => Assert.Equal("5", c.Parameters!["minutes"]));
    }

    [Fact]
    public async Task A_bulk_command_fails_when_one_element_cannot_execute_it()
    {
        var host = await TestHost.StartAsync();

        // A1 may be armed, but PT1's ARM status is NotSupported. The whole bulk call therefore
        // fails with PT1's reason text and code 403.
        var result = await host.Module.CommandBroker.ExecuteBulkAsync("ARM", new[] { "A1", "PT1" }, null!);

        Assert.Equal((false, 403, "points are not armed"), (result.Success, result.Error!.Code, result.Error.Message));
    }
}
