// Stand-ins for the map viewer host's services that it hands to a module: session provider,
// notification proxy, options provider, scene node visual repository and map view policy.
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.Authorization;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapView.Core.Policies;

namespace Ixdalin.MapView.Core.Utilities
{
    /// <summary>Holds the session on a client; Session.Current is set while the session is on.</summary>
    public class SessionProvider(IMapViewClient client) : ISessionProvider
    {
        private Session? _session;

        public void Open() => Session.Current = _session = new Session(client);

        public void Close() => Session.Current = _session = null;

        public Session? GetCurrentSession() => _session;
    }

    /// <summary>Hands live states and connections to the subscribers.</summary>
    public class NotificationProxy : INotificationProxy, IStateNotifications
    {
        private readonly List<(Func<State, Task> OnState, Func<Task> OnConnected)> _subscribers = new();

        public IStateNotifications States => this;

        public Task<IAsyncDisposable> SubscribeAsync(Func<State, Task> onState, Func<Task> onConnected)
        {
            var subscriber = (onState, onConnected);
            _subscribers.Add(subscriber);
            return Task.FromResult<IAsyncDisposable>(new AsyncDisposable(() =>
            {
                _subscribers.Remove(subscriber);
                return Task.CompletedTask;
            }));
        }

        public async Task ConnectAsync()
        {
            foreach (var subscriber in _subscribers.ToList()) await subscriber.OnConnected();
        }

        public async Task PublishAsync(State state)
        {
            foreach (var subscriber in _subscribers.ToList()) await subscriber.OnState(state);
        }
    }

    /// <summary>The host's stored option values, by option name.</summary>
    public class ModuleOptionsProvider(IDictionary<string, string> values) : IModuleOptionsProvider
    {
        public string? GetOptionValue(string name) => values.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>Stands in for the host's store of scene node visuals, which the map items are handed.</summary>
    public class SceneNodeVisualRepository : ISceneNodeVisualRepository { }

    /// <summary>Stands in for the host's map view policy; the module calls none of its members.</summary>
    public class MapViewPolicy : IMapViewPolicy { }
}
