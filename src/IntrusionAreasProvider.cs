/*
 * Serves intrusion areas together with their arming and ready-to-arm states, and pushes later
 * changes of those states to registered handlers. GetAllAsync joins the cached areas and devices
 * with a single query for both state types through the current session's client. Each area
 * defaults to unknown and not ready. InitializeAsync subscribes OnDeviceState to the states
 * repository, and every incoming state passes through NotifyAsync. NotifyAsync filters on the two
 * state type ids, converts the raw value with GetArmingState or GetIsReadyToArmState, and calls
 * each handler added through SubscribeAsync. The handler dictionary is shared by these paths and
 * guarded by a lock on itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Annotations;
using Ixdalin.MapView.Core.Areas;
using Ixdalin.MapView.Core.Desktop.Areas;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapViewer.Intrusion.Caching;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Default implementation of an <see cref="IIntrusionAreasProvider"/>.
    /// </summary>
    public class IntrusionAreasProvider : IIntrusionAreasProvider, IModuleService
    {
        /// <summary>
        ///     Represents an area subscription
        /// </summary>
        public class IntrusionAreaSubscription
        {
            /// <summary>
            /// Takes the two callbacks without null checks, because SubscribeAsync checks them
            /// first. A fresh GUID string becomes Id, which is the key in the provider's
            /// subscription dictionary and what the returned disposable removes.
            /// </summary>
            public IntrusionAreaSubscription(
                Func<string, AreaArmingStates, Task> onArmingStateChanged,
                Func<string, bool, Task> onIsReadyToArmChanged)
            {
                Id = Guid.NewGuid().ToString();
                OnArmingStateChanged = onArmingStateChanged;
                OnIsReadyToArmChanged = onIsReadyToArmChanged;
            }

            /// <summary>
            /// Instance identifier.
            /// </summary>
            [NotNull]
            public string Id { get; }

            /// <summary>
            /// The action to invoke when an arming state has changed.
            /// </summary>
            [NotNull]
            public Func<string, AreaArmingStates, Task> OnArmingStateChanged { get; }

            /// <summary>
            /// The action to invoke when a ready to arm state has changed.
            /// </summary>
            [NotNull]
            public Func<string, bool, Task> OnIsReadyToArmChanged { get; }
        }

        private static readonly ILogger _logger = Log.ForContext<IntrusionAreasProvider>();

        /// <summary>
        /// Default Ixdalin Intrusion area state type identifier.
        /// </summary>
        private const string INTRUSION_AREA_STATE = "INTRUSION_AREA";

        /// <summary>
        /// Default Ixdalin Intrusion area ready to arm state type identifier.
        /// </summary>
        private const string INTRUSION_AREA_STATE_READY_TO_ARM = "INTRUSION_AREA_READY_TO_ARM";

        /// <summary>
        /// Creates an instance of a <see cref="IntrusionAreasProvider"/>.
        /// </summary>
        /// <param name="context">The intrusion module context.</param>
        /// <param name="cache">The intrusion module cache.</param>
        /// <param name="statesRepository">The states repository.</param>
        public IntrusionAreasProvider(IntrusionModuleContext context, IntrusionCache cache, IStatesRepository statesRepository)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));
            _subscriptions = new Dictionary<string, IntrusionAreaSubscription>();
        }

        private readonly IntrusionModuleContext _context;

        private readonly IntrusionCache _cache;

        private readonly IStatesRepository _statesRepository;

        /// <summary>
        /// Handlers are keyed by subscription Id. Every read and write locks this dictionary, so
        /// that registration, removal and the snapshot taken for notification never touch it at the
        /// same time.
        /// </summary>
        private readonly Dictionary<string, IntrusionAreaSubscription> _subscriptions;

        private IAsyncDisposable? _statesSubscription;

        /// <inheritdoc cref="IIntrusionAreasProvider"/>
        public async Task<IEnumerable<IIntrusionArea>?> GetAllAsync()
        {
            // Both cache reads run before the session check, so they happen even when null is
            // returned below. Device ids must be unique, or ToDictionary throws.
            var listAreas = (await _cache.GetAreasAsync()).ToList();
            var dictDevices = (await _cache.GetDevicesAsync()).ToDictionary(x => x.Id);

            var client = _context.SessionProvider?.GetCurrentSession()?.MapViewClient;
            // Without a session or client there is nothing to read states from, and callers get
            // null rather than an empty list.
            if (client == null) return null;

            var ids = new[]
            {
                INTRUSION_AREA_STATE,
                INTRUSION_AREA_STATE_READY_TO_ARM,
            };
            // One query fetches both state types for all sources at once, instead of one query per
            // area.
            var states = await client.States.GetAllAsync(stateTypeIds: ids);

            // Every area starts as unknown and not ready to arm. Areas with no reported state
            // still get a value, and the lookups at the end never miss. Area ids must be unique,
            // since ToDictionary throws on a duplicate key.
            var dictAreaArmingStates = listAreas.ToDictionary(x => x.Id, _ => AreaArmingStates.AREA_STATE_UNKNOWN);
            var dictAreaReadyToArmStates = listAreas.ToDictionary(x => x.Id, _ => false);

            foreach (var state in states)
            {
                switch (state.TypeId)
                {
                    case INTRUSION_AREA_STATE:
                        {
                            var armingState = GetArmingState(state.Value!);
                            // The indexer setter adds a key when the source is not a cached area,
                            // so states from other sources do not throw; they are simply never
                            // read.
                            dictAreaArmingStates[state.SourceId!] = armingState;
                            break;
                        }
                    case INTRUSION_AREA_STATE_READY_TO_ARM:
                        {
                            var readyToArmState = GetIsReadyToArmState(state.Value!);
                            dictAreaReadyToArmStates[state.SourceId!] = readyToArmState;
                            break;
                        }
                }
            }

            // Areas without a parent device are dropped. If the parent is in the device cache, the
            // panel name is that device's name; otherwise it is the localized unknown-parent text.
            // The results are sorted by that panel name.
            return listAreas
                .Where(a => !string.IsNullOrEmpty(a.ParentDeviceId))
                .Select(area =>
                {
                    var panelName = dictDevices.Keys.Contains(area.ParentDeviceId) ? dictDevices[area.ParentDeviceId!]
                        .Name : Properties.Resources.ParentUnknown;
                    return new IntrusionArea(area.Id, area.ParentDeviceId!, panelName, 1, area.Name!,
                        dictAreaArmingStates[area.Id], dictAreaReadyToArmStates[area.Id]);
                })
                .OrderBy(a => a.PanelName)
                .ToList();
        }

        /// <inheritdoc cref="IIntrusionAreasProvider"/>
        public Task<IAsyncDisposable> SubscribeAsync(
            Func<string, AreaArmingStates, Task> onArmingStateChanged,
            Func<string, bool, Task> onIsReadyToArmChanged)
        {
            if (onArmingStateChanged == null) throw new ArgumentNullException(nameof(onArmingStateChanged));
            if (onIsReadyToArmChanged == null) throw new ArgumentNullException(nameof(onIsReadyToArmChanged));

            var subscription = new IntrusionAreaSubscription(onArmingStateChanged, onIsReadyToArmChanged);

            lock (_subscriptions)
            {
                _subscriptions.Add(subscription.Id, subscription);
            }

            // Disposing removes the handler by Id under the same lock. A second dispose finds
            // nothing to remove and only logs a warning instead of throwing.
            IAsyncDisposable? disposable = new AsyncDisposable(() =>
            {
                lock (_subscriptions)
                {
                    var removed = _subscriptions.Remove(subscription.Id);
                    if (!removed) _logger.Warning("Failed to remove area subscription, it may already been removed.");
                    return Task.CompletedTask;
                }
            });

            return Task.FromResult(disposable);
        }

        public async Task InitializeAsync()
        {
            // A repeated call first disposes the earlier repository subscription, so OnDeviceState
            // is not registered twice and each change is delivered once.
            if (_statesSubscription != null)
            {
                await _statesSubscription.DisposeAsync();
            }

            _statesSubscription = await _statesRepository.SubscribeAsync(OnDeviceState);
        }

        public async Task TerminateAsync()
        {
            // Handlers still registered at terminate are logged as a count and dropped, so later
            // notifications find none.
            lock (_subscriptions)
            {
                if (_subscriptions.Count != 0)
                    _logger.Warning($"Area subscriptions not empty on terminate: {_subscriptions.Count}");
                _subscriptions.Clear();
            }

            if (_statesSubscription != null)
            {
                await _statesSubscription.DisposeAsync();
            }
        }

        /// <summary>
        /// Receives every state the repository reports and assumes its State is non-null; filtering
        /// by type happens in NotifyAsync.
        /// </summary>
        private Task OnDeviceState(StateModel stateModel)
        {
            _logger.Debug($"*** IntrusionAreasProvider: Received new state model {stateModel.StateTypeId}={stateModel.State!.Value}");
            return NotifyAsync(stateModel.State);
        }

        private async Task NotifyAsync(State state)
        {
            // Only the two intrusion area state types are handled; any other type is logged at
            // verbose level and ignored.
            if (state.TypeId != INTRUSION_AREA_STATE && state.TypeId != INTRUSION_AREA_STATE_READY_TO_ARM)
            {
                _logger.Verbose("Ignoring state change on " + state.TypeId);
                return;
            }

            // Handlers are copied under the lock and called outside it. A handler can then
            // subscribe, or dispose its own subscription, while notification runs, and no lock is
            // held across awaits.
            var subscriptions = new List<IntrusionAreaSubscription>();

            lock (_subscriptions)
            {
                subscriptions.AddRange(_subscriptions.Values);
            }

            // The state's source id is passed to handlers as the area id, matching the keys used
            // in GetAllAsync.
            var areaId = state.SourceId!;

            if (state.TypeId == INTRUSION_AREA_STATE)
            {
                var newArmingState = GetArmingState(state.Value!);

                foreach (var subscription in subscriptions)
                {
                    // Handlers are awaited one after another in snapshot order. A handler that
                    // throws is logged, and the remaining handlers still run.
                    try
                    {
                        await subscription.OnArmingStateChanged(areaId, newArmingState);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error on invoking action");
                    }
                }
            }
            else if (state.TypeId == INTRUSION_AREA_STATE_READY_TO_ARM)
            {
                // Same pattern for the ready-to-arm flag: the value is converted once, then each
                // handler is awaited in turn with any exception logged.
                var newIsReadyToArm = GetIsReadyToArmState(state.Value!);

                foreach (var subscription in subscriptions)
                {
                    try
                    {
                        await subscription.OnIsReadyToArmChanged(areaId, newIsReadyToArm);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error on invoking action");
                    }
                }
            }
        }

        /// <summary>
        /// Maps a raw arming value to AreaArmingStates; for example "AREA_ON" gives FULLY_ARMED and
        /// "AREA_DISABLED" gives NOT_ARMED. Any value not listed, including null, falls to default,
        /// logs a warning and returns AREA_STATE_UNKNOWN, the same result as an explicit "UNKNOWN".
        /// </summary>
        private static AreaArmingStates GetArmingState(string stateValue)
        {
            var result = AreaArmingStates.AREA_STATE_UNKNOWN;
            switch (stateValue)
            {
                case "ALL_ON_ENTRY_DELAY":
                    result = AreaArmingStates.ALL_ARMED_ENTRY_DELAY;
                    break;
                case "ALL_ON_EXIT_DELAY":
                    result = AreaArmingStates.ALL_ARMED_EXIT_DELAY;
                    break;
                case "ALL_ON_INSTANT_ARMED":
                    result = AreaArmingStates.ALL_ARMED_INSTANT;
                    break;
                case "AREA_DISABLED":
                    result = AreaArmingStates.NOT_ARMED;
                    break;
                case "AREA_ON":
                    result = AreaArmingStates.FULLY_ARMED;
                    break;
                case "AREA_DISARMED":
                    result = AreaArmingStates.DISARMED;
                    break;
                case "PART_ON_DELAY":
                    result = AreaArmingStates.PARTIAL_ARMED_DELAY;
                    break;
                case "PART_ON_ENTRY_DELAY":
                    result = AreaArmingStates.PARTIAL_ARMED_ENTRY_DELAY;
                    break;
                case "PART_ON_EXIT_DELAY":
                    result = AreaArmingStates.PARTIAL_ARMED_EXIT_DELAY;
                    break;
                case "PART_ON_INSTANT":
                    result = AreaArmingStates.PARTIAL_ARMED_INSTANT;
                    break;
                case "NOT_SET":
                    result = AreaArmingStates.AREA_STATE_NOT_SET;
                    break;
                case "UNKNOWN":
                    result = AreaArmingStates.AREA_STATE_UNKNOWN;
                    break;
                default:
                    _logger.Warning("Could not interpret new areas state " + stateValue);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Only "READY" yields true. "NOT_READY" yields false silently, and any other value yields
        /// false with a warning, so an unreadable value reads as not ready.
        /// </summary>
        private static bool GetIsReadyToArmState(string stateValue)
        {
            var result = false;

            switch (stateValue)
            {
                case "READY":
                    result = true;
                    break;
                case "NOT_READY":
                    result = false;
                    break;
                default:
                    _logger.Warning("Could not interpret new ready to arm state " + stateValue);
                    break;
            }

            return result;
        }
    }
}
