/*
 * Keeps an in-memory model of the current state of each source id. The models are fed both by live
 * notifications and by a bulk load of area and device states, and each change processed is passed
 * on to registered callbacks. InitializeAsync subscribes to the notification stream. Its connected
 * callback, and RefreshAsync, call LoadInitialStatesAsync, which sends every loaded state through
 * OnStateAsync, the same path that live notifications take. OnStateAsync runs one update at a time
 * under a semaphore: it merges the state in UpdateStateAsync, then calls the subscribers.
 * _stateModels and _subscriptions are each guarded by a lock on the dictionary itself.
 */
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapViewer.Intrusion.Caching;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Serilog;
using StateModel = Ixdalin.MapView.Core.Desktop.States.StateModel;

namespace Ixdalin.MapViewer.Intrusion.States;

/// <summary>
/// Provides a repository for creating, retrieving, updating, and deleting intrusion states.
/// </summary>
public class StatesRepository : IStatesRepository, IModuleService
{
    private static readonly ILogger _logger = Log.ForContext<StatesRepository>();

    private readonly IntrusionModuleContext _context;
    private readonly IStateVisualMetadataProvider _metadataProvider;
    /// <summary>
    /// Keyed by subscription Id, so a disposer can remove its own entry.
    /// </summary>
    private readonly Dictionary<string, AsyncSubscription<StateModel>> _subscriptions;
    private readonly Dictionary<string, StateModel> _stateModels;
    /// <summary>
    /// Keeps a whole update-then-notify sequence from interleaving with another, which the
    /// dictionary locks cannot do because they cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private IAsyncDisposable? _statesSubscription;
    private readonly IntrusionCache _cache;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatesRepository"/> class.
    /// </summary>
    /// <param name="context">An instance of the <see cref="IntrusionModuleContext"/>.</param>
    /// <param name="metadataProvider">An instance of the <see cref="IStateVisualMetadataProvider"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="context"/> is <b>null</b>.</exception>
    public StatesRepository(IntrusionModuleContext context, IStateVisualMetadataProvider metadataProvider, IntrusionCache intrusionCache)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _metadataProvider = metadataProvider ?? throw new ArgumentNullException(nameof(metadataProvider));
        _subscriptions = new Dictionary<string, AsyncSubscription<StateModel>>();
        _stateModels = new Dictionary<string, StateModel>();
        _cache = intrusionCache ?? throw new ArgumentNullException(nameof(intrusionCache));
    }

    /// <summary>
    /// Initializes the repository asynchronously.
    /// </summary>
    /// <returns>A task.</returns>
    public async Task InitializeAsync()
    {
        // A repeated call disposes the earlier subscription first, so that two streams do not both
        // feed OnStateAsync.
        if (_statesSubscription != null)
        {
            await _statesSubscription.DisposeAsync();
        }

        // The connected callback starts the bulk load, so the models are filled once the
        // notification channel is up.
        _statesSubscription = await _context.NotificationProxy.States.SubscribeAsync(OnStateAsync, OnConnectedAsync);
    }

    /// <summary>
    /// Refreshes the repository asynchronously.
    /// </summary>
    /// <returns>A task.</returns>
    public Task RefreshAsync()
    {
        return LoadInitialStatesAsync();
    }

    /// <summary>
    /// Terminates repository asynchronously.
    /// </summary>
    /// <returns>A task.</returns>
    public async Task TerminateAsync()
    {
        // Leftover subscriptions are logged and dropped; if their disposers run later, they only
        // log that removal failed.
        lock (_subscriptions)
        {
            if (_subscriptions.Count > 0)
            {
                _logger.Warning($"State subscriptions not empty on terminate: {_subscriptions.Count}");
            }

            _subscriptions.Clear();
        }

        if (_statesSubscription != null)
        {
            await _statesSubscription.DisposeAsync();
        }
    }

    /// <summary>
    /// Gets the state for the specified source identifier.
    /// </summary>
    /// <param name="sourceId">The source identifier.</param>
    /// <returns>The <see cref="StateModel"/>.</returns>
    public Task<StateModel?> GetAsync(string sourceId)
    {
        // Ids that start with "ROOT-" and end with "-ID" return null without a lookup, even if a
        // model is stored under that key. sourceId must not be null.
        if (sourceId.StartsWith("ROOT-") && sourceId.EndsWith("-ID"))
        {
            return Task.FromResult<StateModel?>(null);
        }

        lock (_stateModels)
        {
            // A missing id gives null. The returned model is the shared instance that
            // UpdateStateAsync later changes under this same lock.
            _stateModels.TryGetValue(sourceId, out StateModel? stateModel);
            return Task.FromResult(stateModel);
        }
    }

    /// <summary>
    /// Subscribes the specified action to state model changes.
    /// </summary>
    /// <param name="stateCallback">The state callback action.</param>
    /// <returns>An instance of <see cref="IAsyncDisposable"/>.</returns>
    public Task<IAsyncDisposable> SubscribeAsync(Func<StateModel, Task> stateCallback)
    {
        if (stateCallback == null)
        {
            throw new ArgumentNullException(nameof(stateCallback));
        }

        var subscription = new AsyncSubscription<StateModel>(stateCallback);

        lock (_subscriptions)
        {
            _subscriptions.Add(subscription.Id, subscription);
        }

        // The disposer removes the entry by Id. Disposing it twice logs a warning instead of
        // throwing.
        return Task.FromResult<IAsyncDisposable>(new AsyncDisposable(() =>
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.Remove(subscription.Id))
                {
                    _logger.Warning("Failed to remove subscription, it may already been removed.");
                }
            }

            return Task.CompletedTask;
        }));
    }

    private Task OnConnectedAsync()
    {
        return LoadInitialStatesAsync();
    }

    private async Task LoadInitialStatesAsync()
    {
        var mapViewClient = _context.SessionProvider.GetCurrentSession().MapViewClient;
        // Without a client the load is skipped, and the existing models are left as they are.
        if (mapViewClient == null)
        {
            return;
        }

        var devices = await _cache.GetDevicesAsync();
        List<string> deviceIds = devices.Select(x => x.Id).ToList();

        var areas = await _cache.GetAreasAsync();
        List<string> areaIds = areas.Select(x => x.Id).ToList();

        // Area ids come before device ids in the request list.
        var allElements = areaIds.Concat(deviceIds);

        // Filter out null elements
        List<string> filteredElements = allElements.Where(x => x != null).ToList();

        _logger.Verbose("StatesRepository: Retrieved {0} areas and {1} devices", areaIds.Count, deviceIds.Count);

        // An empty id list returns before the client is called, so no request is made.
        if (filteredElements.Count == 0)
        {
            return;
        }
        
        IList<State> states = await mapViewClient.States.GetAllAsync(filteredElements);

        _logger.Verbose($"StatesRepository: Retrieved {states.Count} states");

        foreach (var state in states)
        {
            // Each state is rebuilt from its fields and passed through OnStateAsync. Bulk-loaded
            // states therefore get the same validation, serialization and subscriber notification
            // as live ones.
            await OnStateAsync(new State(state.LastUpdated, state.SourceId, state.SourceDivisionId, state.TypeId, state.Value));
        }
    }

    private async Task OnStateAsync(State state)
    {
        // A state with an empty source id, type id or value is dropped before the semaphore; for
        // example, a Value of "" is ignored.
        if (state == null || string.IsNullOrEmpty(state.SourceId) || string.IsNullOrEmpty(state.TypeId) || string.IsNullOrEmpty(state.Value))
        {
            _logger.Warning("StatesRepository: Received empty state change notification, ignoring...");

            return;
        }

        try
        {
            await _lock.WaitAsync();

            _logger.Verbose("StatesRepository: Received state change for " + state.SourceId + " [" + state.TypeId + ": " + state.Value + "]");

            StateModel stateModel = await UpdateStateAsync(state);

            // Subscribers are called while the semaphore is held, so the next state waits until
            // every callback for this one has finished. They are notified even when
            // UpdateStateAsync rejected the state as older.
            await NotifyAsync(stateModel);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<StateModel> UpdateStateAsync(State state)
    {
        // The descriptor's StateKey decides which visual in the model this state replaces.
        var descriptor = state.GetDescriptor();
        // The metadata lookup is awaited before the dictionary lock is taken, because a lock body
        // cannot await.
        var specification = await _metadataProvider.GetSpecificationAsync(descriptor);

        if (specification == null)
        {
            _logger.Verbose("No state visual specification for [" + state.TypeId + ": " + state.Value + "]");
        }
        else
        {
            _logger.Debug("State visual specification for " + state.TypeId + " found: " +
                $"descriptor={specification.Descriptor}], style={specification.Style}, " +
                $"anchor={specification.Anchor}"
            );
        }

        // With no specification, the state is still recorded without a visual, and any existing
        // visual with the same key is removed below and not replaced.
        var stateVisual = specification == null ? null : new StateVisual(state.LastUpdated, specification);

        lock (_stateModels)
        {
            // A source's first state creates its model. A later state replaces State unless the
            // visual kept for its key is newer.
            if (!_stateModels.TryGetValue(state.SourceId, out StateModel? stateModel))
            {
                _logger.Debug($"StatesRepository: Adding new state {state.TypeId}={state.Value}");
                stateModel = new StateModel(state);
                _stateModels.Add(state.SourceId, stateModel);
            }
            else
            {
                _logger.Debug($"StatesRepository: Updating state {stateModel.State.TypeId}={stateModel.State.Value} -> {state.TypeId}={state.Value}");
            }

            // Check if a state visual for this device already exists
            StateVisual? existingVisual = stateModel.StateVisuals.FirstOrDefault(e => e.Specification.Descriptor.StateKey.Equals(descriptor.StateKey));

            if (existingVisual != null)
            {
                // The comparison is strict: a new state with the same timestamp as the kept visual
                // replaces it, and only an older one returns the model unchanged. When no visual
                // with this key exists, any timestamp overwrites State.
                if (existingVisual.LastChanged > state.LastUpdated)
                {
                    _logger.Verbose($"StatesRepository: Received state is older: {existingVisual.LastChanged} >= {state.LastUpdated}]");

                    return stateModel;
                }

                stateModel.StateVisuals.Remove(existingVisual);
            }

            // State holds the latest accepted state of any type, while StateVisuals holds at most
            // one visual per StateKey.
            stateModel.State = state;

            if (stateVisual != null)
            {
                stateModel.StateVisuals.Add(stateVisual);
            }

            return stateModel;
        }
    }

    private async Task NotifyAsync(StateModel stateModel)
    {
        // Callbacks are copied under the lock and invoked outside it, so subscribing or disposing
        // during the loop does not change the list being enumerated.
        var notifications = new List<AsyncSubscription<StateModel>>();
        lock (_subscriptions)
        {
            notifications.AddRange(_subscriptions.Values);
        }

        foreach (var notification in notifications)
        {
            try
            {
                // Callbacks run one after another. A callback that throws is logged, and the
                // remaining callbacks still run.
                await notification.Callback.Invoke(stateModel);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error on invoking action");
            }
        }
    }
}
