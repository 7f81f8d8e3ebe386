/*
 * Supplies the visual treatment for an entity state, either a corner icon overlay or a color with
 * a priority, by looking up the state key and value in one static table. Before its first lookup,
 * each instance loads state types from IntrusionCache and indexes their value types by state type
 * Id and value Id. It then copies the Name of each matching value type into the LocalizedName of
 * the table entry. The table is static, so names written through one instance are seen through all
 * of them. A descriptor missing from the table, or a table entry with no value type, only logs a
 * warning.
 */
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop.Extensions;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapViewer.Intrusion.Caching;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Ixdalin.MapViewer.Intrusion.States
{
    public class StateVisualMetadataProvider : IStateVisualMetadataProvider
    {
        private static readonly ILogger _logger = Log.ForContext<StateVisualMetadataProvider>();

        private readonly IntrusionCache _cache;
        /// <summary>
        /// Stays null until initialization finishes and serves as its done flag.
        /// </summary>
        private Dictionary<StateDescriptor, StateValueType> _stateValueTypes;

        public StateVisualMetadataProvider(IntrusionCache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// The initializer runs BuildMap once for the class, so every instance shares the same
        /// specification objects, including their LocalizedName.
        /// </summary>
        private static IDictionary<StateDescriptor, StateVisualSpecification> Map { get; } = BuildMap();

        public async Task<StateVisualSpecification> GetSpecificationAsync(StateDescriptor descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException(nameof(descriptor));
            }

            // Runs first so that a returned specification already carries its LocalizedName when
            // the server has a matching value type.
            await EnsureInitializedAsync();

            // On a miss, TryGetValue leaves specification at its default, and that default is
            // returned after the warning instead of an exception.
            if (!Map.TryGetValue(descriptor, out var specification))
            {
                _logger.Warning($"No mapping for state [{descriptor.StateKey}, {descriptor.StateValue}]");
            }

            return specification;
        }

        /// <summary>
        /// Builds two kinds of entries: icon overlays anchored to a corner, and color entries with
        /// priority 0 for the INTRUSION_AREA and INTRUSION_AREA_READY_TO_ARM states. Several values
        /// share one icon or color; for example, POWER_BAT with ALERT and with MISSING both use the
        /// battery icon.
        /// </summary>
        private static IDictionary<StateDescriptor, StateVisualSpecification> BuildMap()
        {
            var ixdalin100 = Color.FromRgb(0x00, 0x56, 0x91);
            var ixdalin500 = Color.FromRgb(0x00, 0x62, 0x49);
            var ixdalin900 = Color.FromRgb(0xFC, 0xAF, 0x17);
            var special600 = Color.FromRgb(0xBF, 0x66, 0x68);

            var entries = new List<StateVisualSpecification>
            {
                new StateVisualSpecification(
                    new StateDescriptor("CONNECTION", "OFFLINE"),
                    new IconSet(Properties.Resources.State_Connection_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.BottomRight),

                new StateVisualSpecification(
                    new StateDescriptor("POWER_AC", "ALERT"),
                    new IconSet(Properties.Resources.State_Power_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.TopRight),

                new StateVisualSpecification(
                    new StateDescriptor("POWER_BAT", "ALERT"),
                    new IconSet(Properties.Resources.State_Battery_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.TopRight),

                new StateVisualSpecification(
                    new StateDescriptor("POWER_BAT", "MISSING"),
                    new IconSet(Properties.Resources.State_Battery_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.TopRight),

                new StateVisualSpecification(
                    new StateDescriptor("EVENTLOG", "ALERT"),
                    new IconSet(Properties.Resources.State_Problem_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.TopRight),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "AREA_DISABLED"),
                    special600, 
                    0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "AREA_DISARMED"),
                    ixdalin100, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "AREA_ON"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "PART_ON_INSTANT"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "PART_ON_DELAY"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "ALL_ON_ENTRY_DELAY"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "PART_ON_ENTRY_DELAY"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "ALL_ON_EXIT_DELAY"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "PART_ON_EXIT_DELAY"),
                    ixdalin900,
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA", "ALL_ON_INSTANT_ARMED"),
                    ixdalin900, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA_READY_TO_ARM", "READY"),
                    ixdalin500, 
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_AREA_READY_TO_ARM", "NOT_READY"),
                    ixdalin100,
                    priority: 0),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_POINT", "OPEN"),
                    new IconSet(Properties.Resources.State_TamperAlarm_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.TopRight),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_POINT", "SHORT"),
                    new IconSet(Properties.Resources.State_TamperAlarm_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.TopRight),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_POINT_FAULTED", "BYPASSED"),
                    new IconSet(Properties.Resources.State_Bypassed_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.BottomRight),

                new StateVisualSpecification(
                    new StateDescriptor("INTRUSION_POINT_FAULTED", "FAULTED"),
                    new IconSet(Properties.Resources.State_Problem_16),
                    OverlayStyle.Icon,
                    OverlayAnchorStyle.BottomRight)

            };

            // A repeated descriptor makes ToDictionary throw. Because this runs in a static
            // initializer, that failure surfaces as a TypeInitializationException on first use of
            // Map.
            return entries.ToDictionary(e => e.Descriptor);
        }

        /// <summary>
        /// The body runs until it succeeds once for an instance; later calls return at the null
        /// check.
        /// </summary>
        private async Task EnsureInitializedAsync()
        {
            if (_stateValueTypes != null)
            {
                return;
            }

            var stateTypes = (await _cache.GetStateTypesAsync()).ToList();

            // Example: a value type with StateTypeId "POWER_BAT" and Id "MISSING" becomes the
            // descriptor ("POWER_BAT", "MISSING") and matches that table entry. A repeated pair
            // throws before the assignment, which leaves the field null so the next call retries.
            _stateValueTypes = stateTypes.SelectMany(e => e.StateValueTypes)
                .ToDictionary(e => new StateDescriptor(e.StateTypeId, e.Id));

            // Walks the table rather than the server data, so value types without a table entry
            // are ignored. If the cache returned no state types, every entry warns and keeps its
            // LocalizedName unset.
            foreach (var specification in Map)
            {
                var descriptor = specification.Key;
                var visualSpecification = specification.Value;

                if (!_stateValueTypes.TryGetValue(descriptor, out var stateValueType))
                {
                    _logger.Warning($"No state value type for state [{descriptor.StateKey}, {descriptor.StateValue}]");
                    continue;
                }

                // Writes into the shared static specification, so a later initialization in
                // another instance overwrites it with the name current at that time.
                visualSpecification.LocalizedName = stateValueType.Name;
            }
        }
    }
}
