/*
 * Produces visuals for intrusion scene nodes and pushes updated visuals to subscribers whenever
 * the states repository reports a state. InitializeAsync must run first to subscribe to the
 * repository. Each state is turned into a visual by resolving its device type through the cache
 * and the icon set provider, passed through every processor, and sent to a snapshot of the current
 * subscribers. GetAsync builds the same kind of visual on demand, without state. Subscribers live
 * in a lock-guarded dictionary that TerminateAsync clears before dropping the repository
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Intrusion.Caching;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Provides visual information about Intrusion map elements.
    /// </summary>
    public class IntrusionVisualProvider : ISceneNodeVisualProvider, IModuleService
    {
        private static readonly ILogger _logger = Log.ForContext<IntrusionVisualProvider>();


        /// <summary>
        /// Prefix of state type ids that belong to areas; such states skip the cache lookup.
        /// </summary>
        private const string AREA_STATE_TYPEID = "INTRUSION_AREA";

        private readonly IntrusionCache _cache;
        private readonly IStatesRepository _statesRepository;
        private readonly ISceneNodeIconSetProvider _iconSetProvider;
        private readonly IReadOnlyList<ISceneNodeVisualProcessor> _processors;
        /// <summary>
        /// Keyed by subscription id; every read and write takes a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, AsyncSubscription<SceneNodeVisual>> _subscriptions;

        /// <summary>
        /// Set by InitializeAsync and cleared by TerminateAsync; null means no repository
        /// subscription.
        /// </summary>
        private IAsyncDisposable _repoSubscription;


        /// <summary>
        /// Constructor.
        /// </summary>
        public IntrusionVisualProvider(
            IntrusionCache cache,
            IStatesRepository statesRepository,
            ISceneNodeIconSetProvider iconSetProvider,
            ISceneNodeVisualProcessor[] processors)
        {
            if (processors == null)
            {
                throw new ArgumentNullException(nameof(processors));
            }

            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));
            _iconSetProvider = iconSetProvider ?? throw new ArgumentNullException(nameof(iconSetProvider));
            // Copies the array, so later changes to it do not affect processing.
            _processors = processors.ToList();

            _subscriptions = new Dictionary<string, AsyncSubscription<SceneNodeVisual>>();
        }


        /// <inheritdoc />
        public async Task InitializeAsync()
        {
            // Disposing the earlier subscription first leaves only one repository subscription
            // after repeated calls.
            if (_repoSubscription != null)
            {
                await _repoSubscription.DisposeAsync();
            }

            _repoSubscription = await _statesRepository.SubscribeAsync(OnStateModel);
        }

        /// <inheritdoc />
        public async Task TerminateAsync()
        {
            try
            {
                lock (_subscriptions)
                {
                    // Subscribers still registered are dropped; disposing their handles later only
                    // logs a removal warning.
                    if (_subscriptions.Count > 0)
                    {
                        _logger.Warning($"Visual Provider subscriptions not empty on terminate: {_subscriptions.Count}");
                    }

                    _subscriptions.Clear();
                }

                if (_repoSubscription != null)
                {
                    await _repoSubscription.DisposeAsync();
                    _repoSubscription = null;
                }
            }
            catch (Exception ex)
            {
                // Errors during shutdown are logged and swallowed, so termination does not fail to
                // the caller.
                _logger.Warning(ex, "Error while terminating");
            }
        }


        /// <inheritdoc />
        public async Task<SceneNodeVisual> GetAsync(ISceneNode sceneNode)
        {
            if (sceneNode == null)
            {
                throw new ArgumentNullException(nameof(sceneNode));
            }

            // Nodes of other modules get null.
            if (IntrusionConstants.ModuleId != sceneNode.ModuleId)
            {
                return null;
            }

            var iconSet = await _iconSetProvider.GetAsync(sceneNode.TypeId);

            // On-demand visuals carry no state, unlike those built from state changes.
            var visual = new SceneNodeVisual(sceneNode.Id, sceneNode.TypeId, sceneNode.ModuleId, iconSet, null, null);

            await ProcessAsync(visual);

            return visual;
        }

        /// <inheritdoc />
        public Task<IAsyncDisposable> SubscribeAsync(Func<SceneNodeVisual, Task> sceneNodeVisualCallback)
        {
            if (sceneNodeVisualCallback == null)
            {
                throw new ArgumentNullException(nameof(sceneNodeVisualCallback));
            }

            var subscription = new AsyncSubscription<SceneNodeVisual>(sceneNodeVisualCallback);
            lock (_subscriptions)
            {
                // Add throws if the id is already present.
                _subscriptions.Add(subscription.Id, subscription);
            }

            var disposable = new AsyncDisposable(() =>
            {
                lock (_subscriptions)
                {
                    // Remove returns false, for example after TerminateAsync cleared the
                    // dictionary, and then only a warning is logged.
                    if(!_subscriptions.Remove(subscription.Id))
                    {
                        _logger.Warning("Failed to remove subscription, it may already been removed.");
                    }
                }

                return Task.CompletedTask;
            });

            return Task.FromResult<IAsyncDisposable>(disposable);
        }


        /// <summary>
        /// Called by the states repository for each state; a state that maps to no device or area
        /// is dropped without notifying anyone.
        /// </summary>
        private async Task OnStateModel(StateModel state)
        {
            _logger.Debug($"*** IntrusionVisualProvider: OnStateModel: {state.SourceId}: {state.StateTypeId}={state.State.Value}");
            var visual = await TransformAsync(state);
            if (visual == null)
            {
                _logger.Debug($"OnStateModel: no visual for {state.SourceId}-{state.StateTypeId}");
                // transformation resulted in an empty visual
                return;
            }

            _logger.Debug($"OnStateModel: Visual={visual}");

            await ProcessAsync(visual);

            await NotifyAsync(visual);
        }

        private async Task<SceneNodeVisual> TransformAsync(StateModel state)
        {
            string deviceTypeId;

            // A state type id starting with the area prefix uses the fixed area type id; other
            // states look up the source as a device, then as an area, and give null if neither is
            // cached.
            if (state.StateTypeId.StartsWith(AREA_STATE_TYPEID))
            {
                deviceTypeId = IntrusionConstants.AreaDeviceTypeId;
            }
            else
            {
                var device = await _cache.GetDeviceAsync(state.SourceId);
                if (device != null)
                {
                    deviceTypeId = device.DeviceTypeId;
                }
                else
                {
                    var area = await _cache.GetAreaAsync(state.SourceId);
                    if (area != null)
                    {
                        deviceTypeId = area.AreaTypeId;
                    }
                    else
                    {
                        _logger.Warning($"Failed to resolve the device for state {state.SourceId}");
                        return null;
                    }
                }
            }

            var iconSet = await _iconSetProvider.GetAsync(deviceTypeId);

            // The visual's id is the state's source id, and it carries the state itself.
            return new SceneNodeVisual(state.SourceId, deviceTypeId, IntrusionConstants.ModuleId, iconSet, null, state);
        }

        private async Task ProcessAsync(SceneNodeVisual visual)
        {
            // Processors run in list order on the same visual; one that throws is logged and the
            // rest still run.
            foreach (var processor in _processors)
            {
                try
                {
                    await processor.ProcessAsync(visual);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while processing scene node.");
                }
            }
        }

        private async Task NotifyAsync(SceneNodeVisual visual)
        {
            // Copying under the lock lets callbacks be awaited outside it and lets subscribers
            // unsubscribe during notification without altering the collection being enumerated.
            var snapshot = new List<AsyncSubscription<SceneNodeVisual>>();
            lock (_subscriptions)
            {
                snapshot.AddRange(_subscriptions.Values);
            }

            foreach (var sub in snapshot)
            {
                try
                {
                    // Callbacks are awaited one by one; a failing one is logged and does not stop
                    // the others.
                    await sub.Callback(visual);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error on invoking action");
                }
            }
        }
    }
}
