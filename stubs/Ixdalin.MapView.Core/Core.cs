// Stand-in for the map viewer host's core API: the interfaces and types the module uses, with plain
// behaviour.
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop.Authorization;
using Ixdalin.MapView.Client.Models;

namespace Ixdalin.MapView.Core
{
    /// <summary>A module part that the module starts and stops.</summary>
    public interface IModuleService
    {
        Task InitializeAsync();

        Task TerminateAsync();
    }

    public class AsyncSubscription<T>(Func<T, Task> callback)
    {
        public string Id { get; } = Guid.NewGuid().ToString();

        public Func<T, Task> Callback { get; } = callback;
    }

    /// <summary>Runs the given action when disposed.</summary>
    public class AsyncDisposable(Func<Task> dispose) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() => await dispose();
    }

    /// <summary>The host's stored option values, by option name.</summary>
    public interface IModuleOptionsProvider
    {
        string? GetOptionValue(string name);
    }

    public interface IVersionRepository { }

    public interface IDialogService { }
}

namespace Ixdalin.MapView.Core.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute { }
}

namespace Ixdalin.MapView.Core.Policies
{
    public interface IMapViewPolicy { }
}

namespace Ixdalin.MapView.Core.Authorization
{
    public interface ISessionProvider
    {
        /// <summary>The session that is on, or null.</summary>
        Session? GetCurrentSession();
    }
}

namespace Ixdalin.MapView.Core.Notifications
{
    public interface INotificationProxy
    {
        IStateNotifications States { get; }
    }

    public interface IStateNotifications
    {
        /// <summary>Calls onState for each live state and onConnected each time the connection is made.</summary>
        Task<IAsyncDisposable> SubscribeAsync(Func<State, Task> onState, Func<Task> onConnected);
    }
}

namespace Ixdalin.MapView.Core.Commands
{
    public interface ICommandProvider
    {
        Task<IEnumerable<CommandDescriptor>?> GetCommandsByDeviceId(string deviceId);
    }

    public interface ICommandBroker
    {
        Task<CommandResult> ExecuteAsync(string commandId, string elementId);

        Task<CommandResult> ExecuteAsync(string commandId, string elementId, CommandContext context);

        Task<CommandResult> ExecuteBulkAsync(string commandId, string[] elementIds, CommandContext context);
    }

    public class CommandDescriptor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string? Description { get; set; }
        public string Group { get; set; }
        public bool CanExecute { get; set; }
        public string? ReasonText { get; set; }
    }

    public class CommandContext
    {
        public IDictionary<string, string>? Parameters { get; set; }
    }

    public class CommandResult
    {
        public bool Success { get; set; }
        public Error? Error { get; set; }
    }

    public class Error(int code, string message)
    {
        public int Code { get; } = code;
        public string Message { get; } = message;
    }
}

namespace Ixdalin.MapView.Core.Events
{
    public interface IEventsProvider
    {
        Task<IEnumerable<EventTypeDescriptor>> GetEventTypes();
    }

    public record EventTypeDescriptor(string Id, string Name, string DomainId);
}

namespace Ixdalin.MapView.Core.SceneNodes
{
    public enum SceneNodeCategory
    {
        IntrusionPanel,
        IntrusionPoint,
        IntrusionArea
    }

    public interface ISceneNode
    {
        string Id { get; }
        string? ParentId { get; }
        string ModuleId { get; }
        string Name { get; }
        string TypeId { get; }
        string TypeName { get; }
        string DeviceFamily { get; }
        string? Description { get; }
        SceneNodeCategory Category { get; }
        IReadOnlyList<CommandDescriptor> Commands { get; }
    }

    public class SceneNode(string id, string? parentId, string moduleId, string name, string typeId, string typeName,
        string deviceFamily, string? description, SceneNodeCategory category, IReadOnlyList<CommandDescriptor> commands) : ISceneNode
    {
        public string Id { get; } = id;
        public string? ParentId { get; } = parentId;
        public string ModuleId { get; } = moduleId;
        public string Name { get; } = name;
        public string TypeId { get; } = typeId;
        public string TypeName { get; } = typeName;
        public string DeviceFamily { get; } = deviceFamily;
        public string? Description { get; } = description;
        public SceneNodeCategory Category { get; } = category;
        public IReadOnlyList<CommandDescriptor> Commands { get; } = commands;
    }

    public interface ISceneNodeProvider
    {
        Task<IEnumerable<ISceneNode>> GetAllAsync();
    }
}

namespace Ixdalin.MapView.Core.Areas
{
    public enum AreaArmingStates
    {
        AREA_STATE_UNKNOWN,
        AREA_STATE_NOT_SET,
        NOT_ARMED,
        DISARMED,
        FULLY_ARMED,
        ALL_ARMED_ENTRY_DELAY,
        ALL_ARMED_EXIT_DELAY,
        ALL_ARMED_INSTANT,
        PARTIAL_ARMED_DELAY,
        PARTIAL_ARMED_ENTRY_DELAY,
        PARTIAL_ARMED_EXIT_DELAY,
        PARTIAL_ARMED_INSTANT
    }

    public interface IIntrusionArea
    {
        string Id { get; }
        string PanelId { get; }
        string PanelName { get; }
        int Number { get; }
        string Name { get; }
        AreaArmingStates ArmingState { get; }
        bool IsReadyToArm { get; }
    }

    public interface IIntrusionAreasProvider
    {
        Task<IEnumerable<IIntrusionArea>?> GetAllAsync();

        Task<IAsyncDisposable> SubscribeAsync(Func<string, AreaArmingStates, Task> onArmingStateChanged, Func<string, bool, Task> onIsReadyToArmChanged);
    }

    public interface IAccessAreasProvider { }
}
