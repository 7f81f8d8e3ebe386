// Stand-in for the operation groups of the map viewer host's REST client, in the forms the module
// calls them.
using Ixdalin.MapView.Client.Models;

namespace Ixdalin.MapView.Client
{
    public interface IMapViewClient
    {
        IQueryOperations<CommandType> CommandTypes { get; }
        IQueryOperations<DeviceType> DeviceTypes { get; }
        IQueryOperations<AreaType> AreaTypes { get; }
        IQueryOperations<Device> Devices { get; }
        IQueryOperations<Area> Areas { get; }
        IQueryOperations<EventType> EventTypes { get; }
        IStateTypes StateTypes { get; }
        IStates States { get; }
        ICommandContexts AreaCommands { get; }
        ICommandContexts DeviceCommands { get; }
        ICommands Commands { get; }
    }

    /// <summary>Queries the items of a domain, one page per call.</summary>
    public interface IQueryOperations<T>
    {
        Task<QueryResult<T>> QueryAsync(string domainId, string? cursor = null, CancellationToken cancellationToken = default);
    }

    public interface IStateTypes
    {
        Task<StateTypeQueryResult> QueryAsync(string? apiVersion = null, string? cursor = null, CancellationToken cancellationToken = default);
    }

    public interface IStates
    {
        Task<StateQueryResult> QueryAsync(string? apiVersion, StateQuery query, CancellationToken cancellationToken = default);
    }

    /// <summary>The command statuses of one device or area.</summary>
    public interface ICommandContexts
    {
        Task<CommandStatusQueryResult> QueryContextAsync(string domainId, string id, CancellationToken cancellationToken = default);
    }

    public interface ICommands
    {
        Task<CommandResult> ExecuteAsync(string id, string elementId, string? apiVersion = null, CommandContext? context = null);

        CommandResult ExecuteBulk(string id, string? apiVersion, BulkCommandContext context);
    }
}
