// Stand-in for the map viewer host's server behind IMapViewClient: answers the module's queries from a
// site file held in memory.
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixdalin.MapView.Client.Models;

namespace Ixdalin.MapView.Client
{
    /// <summary>The data of a site, as the site file holds it.</summary>
    public class SiteData
    {
        public List<DeviceType> DeviceTypes { get; set; } = new();
        public List<AreaType> AreaTypes { get; set; } = new();
        public List<Device> Devices { get; set; } = new();
        public List<Area> Areas { get; set; } = new();
        public List<CommandType> CommandTypes { get; set; } = new();
        public List<EventType> EventTypes { get; set; } = new();
        public List<StateType> StateTypes { get; set; } = new();
        public List<State> States { get; set; } = new();
        /// <summary>The command statuses of each device or area, by its id.</summary>
        public Dictionary<string, List<CommandStatus>> CommandStatuses { get; set; } = new();
        /// <summary>The host's stored option values, by option name; the server does not use them.</summary>
        public Dictionary<string, string> Options { get; set; } = new();
    }

    public record ExecutedCommand(string CommandId, string ElementId, IDictionary<string, string>? Parameters);

    /// <summary>
    /// Serves a site's data to the client: lists filtered by domain, element and state lists paged with a
    /// cursor, command statuses per element, and commands that execute only where a status allows them.
    /// </summary>
    public class InMemoryMapViewServer : IMapViewClient, IStates, IStateTypes, ICommands
    {
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public InMemoryMapViewServer(SiteData site, int pageSize = 2)
        {
            Site = site;
            PageSize = pageSize;
            CommandTypes = new Paged<CommandType>(this, d => Site.CommandTypes.Where(x => x.DomainId == d));
            // Type lists are answered whole, the way the module reads them.
            DeviceTypes = new Paged<DeviceType>(this, d => Site.DeviceTypes.Where(x => x.DomainId == d), int.MaxValue);
            AreaTypes = new Paged<AreaType>(this, d => Site.AreaTypes.Where(x => x.DomainId == d), int.MaxValue);
            Devices = new Paged<Device>(this, d => Site.Devices.Where(x => x.DomainId == d));
            Areas = new Paged<Area>(this, d => Site.Areas.Where(x => x.DomainId == d));
            EventTypes = new Paged<EventType>(this, d => Site.EventTypes.Where(x => x.DomainId == d));
            AreaCommands = new CommandContexts(this, (d, id) => Site.Areas.Any(a => a.Id == id && a.DomainId == d));
            DeviceCommands = new CommandContexts(this, (d, id) => Site.Devices.Any(x => x.Id == id && x.DomainId == d));
        }

        public static InMemoryMapViewServer Load(string path, int pageSize = 2)
            => new(JsonSerializer.Deserialize<SiteData>(File.ReadAllText(path), JsonOptions)!, pageSize);

        public SiteData Site { get; }

        public int PageSize { get; }

        public List<ExecutedCommand> ExecutedCommands { get; } = new();

        public IQueryOperations<CommandType> CommandTypes { get; }
        public IQueryOperations<DeviceType> DeviceTypes { get; }
        public IQueryOperations<AreaType> AreaTypes { get; }
        public IQueryOperations<Device> Devices { get; }
        public IQueryOperations<Area> Areas { get; }
        public IQueryOperations<EventType> EventTypes { get; }
        public IStateTypes StateTypes => this;
        public IStates States => this;
        public ICommandContexts AreaCommands { get; }
        public ICommandContexts DeviceCommands { get; }
        public ICommands Commands => this;

        private (List<T> Page, string? NextCursor) Page<T>(IEnumerable<T> items, string? cursor, int pageSize)
        {
            var offset = cursor == null ? 0 : int.Parse(cursor);
            var all = items.ToList();
            var page = all.Skip(offset).Take(pageSize).ToList();
            var next = offset + page.Count;
            return (page, next < all.Count ? next.ToString() : null);
        }

        Task<StateTypeQueryResult> IStateTypes.QueryAsync(string? apiVersion, string? cursor, CancellationToken cancellationToken)
        {
            var (page, next) = Page(Site.StateTypes, cursor, PageSize);
            return Task.FromResult(new StateTypeQueryResult { StateTypes = page, NextCursor = next });
        }

        Task<StateQueryResult> IStates.QueryAsync(string? apiVersion, StateQuery query, CancellationToken cancellationToken)
        {
            var states = Site.States.Where(s =>
                (query.SourceIds == null || query.SourceIds.Contains(s.SourceId!)) &&
                (query.StateTypeIds == null || query.StateTypeIds.Contains(s.TypeId!)));
            var (page, next) = Page(states, query.Cursor, PageSize);
            return Task.FromResult(new StateQueryResult { States = page, NextCursor = next });
        }

        public Task<CommandResult> ExecuteAsync(string id, string elementId, string? apiVersion = null, CommandContext? context = null)
            => Task.FromResult(Execute(id, elementId, context?.Parameters));

        public CommandResult ExecuteBulk(string id, string? apiVersion, BulkCommandContext context)
        {
            var results = context.ElementIds.Select(e => Execute(id, e, context.Parameters)).ToList();
            return results.FirstOrDefault(r => !r.Success) ?? new CommandResult { Success = true };
        }

        private CommandResult Execute(string commandId, string elementId, IDictionary<string, string>? parameters)
        {
            var status = Site.CommandStatuses.GetValueOrDefault(elementId)?.FirstOrDefault(s => s.CommandTypeId == commandId);
            if (status == null)
                return Failed(404, $"Command {commandId} is not available for {elementId}");
            if (!status.CanExecute)
                return Failed(403, status.ReasonText ?? status.ReasonType.ToString());
            ExecutedCommands.Add(new ExecutedCommand(commandId, elementId, parameters));
            return new CommandResult { Success = true };
        }

        private static CommandResult Failed(int code, string message)
            => new() { Success = false, Error = new Error { Code = code, Message = message } };

        private class Paged<T>(InMemoryMapViewServer server, Func<string, IEnumerable<T>> items, int pageSize = 0) : IQueryOperations<T>
        {
            public Task<QueryResult<T>> QueryAsync(string domainId, string? cursor = null, CancellationToken cancellationToken = default)
            {
                var (page, next) = server.Page(items(domainId), cursor, pageSize > 0 ? pageSize : server.PageSize);
                return Task.FromResult(new QueryResult<T> { Results = page, NextCursor = next });
            }
        }

        private class CommandContexts(InMemoryMapViewServer server, Func<string, string, bool> isElement) : ICommandContexts
        {
            public Task<CommandStatusQueryResult> QueryContextAsync(string domainId, string id, CancellationToken cancellationToken = default)
            {
                var statuses = isElement(domainId, id) ? server.Site.CommandStatuses.GetValueOrDefault(id) : null;
                return Task.FromResult(new CommandStatusQueryResult { Results = statuses?.ToList() ?? new List<CommandStatus>() });
            }
        }
    }
}
