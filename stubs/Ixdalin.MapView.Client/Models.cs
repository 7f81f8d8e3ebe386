// Stand-in for the models of the map viewer host's REST client: only the members the module and the
// in-memory server use.
namespace Ixdalin.MapView.Client.Models
{
    public class DeviceType
    {
        public DeviceType() { }

        public DeviceType(string id, string domainId, string name, string description, string deviceFamily,
            IList<string> eventTypeIds, IList<string> stateTypeIds, IList<string> commandTypeIds,
            IList<string> categories, IList<string> tags, IDictionary<string, string> properties)
        {
            Id = id; DomainId = domainId; Name = name; Description = description; DeviceFamily = deviceFamily;
            EventTypeIds = eventTypeIds; StateTypeIds = stateTypeIds; CommandTypeIds = commandTypeIds;
            Categories = categories; Tags = tags; Properties = properties;
        }

        public string Id { get; set; }
        public string DomainId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DeviceFamily { get; set; }
        public IList<string> EventTypeIds { get; set; }
        public IList<string> StateTypeIds { get; set; }
        public IList<string> CommandTypeIds { get; set; }
        public IList<string> Categories { get; set; }
        public IList<string> Tags { get; set; }
        public IDictionary<string, string> Properties { get; set; }
    }

    public class AreaType
    {
        public string Id { get; set; }
        public string DomainId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AreaFamily { get; set; }
        public IList<string> EventTypeIds { get; set; }
        public IList<string> StateTypeIds { get; set; }
        public IList<string> CommandTypeIds { get; set; }
        public IList<string> Categories { get; set; }
        public IList<string> Tags { get; set; }
        public IDictionary<string, string> Properties { get; set; }
    }

    public class Device
    {
        public string Id { get; set; }
        public string DomainId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DeviceTypeId { get; set; }
        public string? ParentDeviceId { get; set; }
        public string? ParentAreaId { get; set; }
    }

    public class Area
    {
        public string Id { get; set; }
        public string DomainId { get; set; }
        public string? Name { get; set; }
        public string AreaTypeId { get; set; }
        public string? ParentDeviceId { get; set; }
    }

    public class CommandType
    {
        public string Id { get; set; }
        public string DomainId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class EventType
    {
        public string Id { get; set; }
        public string DomainId { get; set; }
        public string Name { get; set; }
    }

    public class StateType
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<StateValueType> StateValueTypes { get; set; } = new List<StateValueType>();
    }

    public class StateValueType
    {
        public string Id { get; set; }
        public string StateTypeId { get; set; }
        public string Name { get; set; }
    }

    public class State
    {
        public State() { }

        public State(DateTimeOffset lastUpdated, string? sourceId, string? sourceDivisionId, string? typeId, string? value)
        {
            LastUpdated = lastUpdated; SourceId = sourceId; SourceDivisionId = sourceDivisionId; TypeId = typeId; Value = value;
        }

        public DateTimeOffset LastUpdated { get; set; }
        public string? SourceId { get; set; }
        public string? SourceDivisionId { get; set; }
        public string? TypeId { get; set; }
        public string? Value { get; set; }
    }

    public class StateQuery
    {
        public StateQuery(IList<string>? sourceIds = null, IList<string>? stateTypeIds = null, string? cursor = null)
        {
            SourceIds = sourceIds; StateTypeIds = stateTypeIds; Cursor = cursor;
        }

        public IList<string>? SourceIds { get; }
        public IList<string>? StateTypeIds { get; }
        public string? Cursor { get; }
    }

    /// <summary>A page of a query; NextCursor is null on the last page.</summary>
    public class QueryResult<T>
    {
        public IList<T> Results { get; set; } = new List<T>();
        public string? NextCursor { get; set; }
    }

    public class StateQueryResult
    {
        public IList<State> States { get; set; } = new List<State>();
        public string? NextCursor { get; set; }
    }

    public class StateTypeQueryResult
    {
        public IList<StateType> StateTypes { get; set; } = new List<StateType>();
        public string? NextCursor { get; set; }
    }

    public enum ReasonType
    {
        Enabled,
        NotEnabled,
        NotSupported
    }

    public class CommandStatus
    {
        public string CommandTypeId { get; set; }
        public bool CanExecute { get; set; }
        public ReasonType ReasonType { get; set; }
        public string? ReasonText { get; set; }
    }

    public class CommandStatusQueryResult
    {
        public IList<CommandStatus> Results { get; set; } = new List<CommandStatus>();
    }

    public class CommandContext
    {
        public IDictionary<string, string>? Parameters { get; set; }
    }

    public class BulkCommandContext
    {
        public BulkCommandContext(IList<string> elementIds, IDictionary<string, string>? parameters)
        {
            ElementIds = elementIds; Parameters = parameters;
        }

        public IList<string> ElementIds { get; }
        public IDictionary<string, string>? Parameters { get; }
    }

    public class CommandResult
    {
        public bool Success { get; set; }
        public Error? Error { get; set; }
    }

    public class Error
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
