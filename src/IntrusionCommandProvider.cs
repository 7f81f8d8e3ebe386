/*
 * Builds the list of commands for a device or area id. GetCommandsByDeviceId resolves the id
 * through the cache, first as a device and then as an area. It looks up the family of the
 * resulting type and asks the matching area or device command endpoint of the current session for
 * that id's command statuses. Each status with an enabled or not-enabled reason becomes a
 * CommandDescriptor through AsCommandDescriptor, which takes name and description from the cached
 * command types. Every failure path logs and returns an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapViewer.Intrusion.Caching;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Provides the context driven commands.
    /// </summary>
    internal class IntrusionCommandProvider : ICommandProvider
    {
        private static readonly ILogger _logger = Log.ForContext<IntrusionCommandProvider>();
        private readonly ISessionProvider _sessionProvider;
        /// <summary>
        /// CommandProvider for the intrusion module.
        /// </summary>
        /// <param name="sessionProvider">The Map View session.</param>
        /// <param name="cache">The cache of the intrusion module.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="sessionProvider">sessionProvider</paramref> is <see langword="null"/>.
        /// </exception>
        public IntrusionCommandProvider(ISessionProvider sessionProvider, IntrusionCache cache)
        {
            _sessionProvider = sessionProvider ?? throw new
            ArgumentNullException(nameof(sessionProvider));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        private readonly IntrusionCache _cache;

        #region Implementation of ICommandProvider

        /// <inheritdoc />
        public async Task<IEnumerable<CommandDescriptor>?> GetCommandsByDeviceId(string deviceId)
        {
            // One empty array is the result of every failure path, so callers get an empty
            // sequence rather than null.
            var emptyArray = Array.Empty<CommandDescriptor>();
            try
            {
                var session = _sessionProvider.GetCurrentSession();
                if (session == null)
                {
                    _logger.Warning("Session not yet active when retrieving command mapping!");
                    return emptyArray;
                }

                // Starts empty and is replaced by the device's type id, or by the area's type id
                // when the id is not a device. The device cache is checked first, so an id present
                // in both caches resolves as a device.
                string? deviceTypeId = string.Empty;

                var device = await _cache.GetDeviceAsync(deviceId);
                if (device != null)
                {
                    deviceTypeId = device.DeviceTypeId;
                }
                else
                {
                    var area = await _cache.GetAreaAsync(deviceId);
                    if (area != null)
                        deviceTypeId = area.AreaTypeId;
                    else
                    {
                        // An id found in neither cache ends here with an empty result.
                        _logger.Warning("The current device is not yet supported");
                        return emptyArray;
                    }
                }

                var commandTypes = await _cache.GetCommandTypesAsync();
                // Command type ids must be unique, or ToDictionary throws and the catch below
                // turns that into an empty result.
                var commandTypesDictionary = commandTypes.ToDictionary(commandType => commandType.Id);

                var deviceType = await _cache.GetDeviceTypeAsync(deviceTypeId);
                if (deviceType == null)
                {
                    _logger.Warning("Could not get device type");
                    return emptyArray;
                }

                // Areas ask the area command endpoint, panels and points the device command
                // endpoint.
                if (deviceType.DeviceFamily == IntrusionConstants.AreaDeviceFamilyId)
                {
                    // A null context throws here, and the catch below logs it and returns the
                    // empty array.
                    var areaCommands = await session.MapViewClient.AreaCommands.QueryContextAsync(IntrusionConstants.DomainId, deviceId);
                    if (areaCommands == null)
                        throw new InvalidOperationException("No context for area " + deviceId);

                    // Only statuses whose reason is Enabled or NotEnabled become descriptors;
                    // statuses with any other reason type are dropped.
                    var commands = areaCommands.Results
                        .Where(c => c.ReasonType == ReasonType.Enabled || c.ReasonType == ReasonType.NotEnabled)
                        .Select(x => AsCommandDescriptor(x, commandTypesDictionary))
                        .ToArray();
                    return new List<CommandDescriptor>(commands);
                }

                if (deviceType.DeviceFamily == IntrusionConstants.PanelDeviceFamilyId
                    || deviceType.DeviceFamily == IntrusionConstants.PointDeviceFamilyId)
                {
                    // As for areas, a null context throws and ends in the catch with an empty
                    // result.
                    var deviceCommands = await session.MapViewClient.DeviceCommands.QueryContextAsync(IntrusionConstants.DomainId, deviceId);
                    if (deviceCommands == null)
                        throw new InvalidOperationException("No context for device " + deviceId);

                    var commands = deviceCommands.Results
                        .Where(c => c.ReasonType == ReasonType.Enabled || c.ReasonType == ReasonType.NotEnabled)
                        .Select(x => AsCommandDescriptor(x, commandTypesDictionary))
                        .ToArray();
                    return new List<CommandDescriptor>(commands);
                }

                // A device type outside the area, panel and point families yields no commands.
                _logger.Warning("Unknown device family " + deviceType.DeviceFamily);
                return emptyArray;
            }
            catch (Exception e)
            {
                // Any exception, including those thrown above and a command type id missing from
                // the dictionary in AsCommandDescriptor, is logged with the id and yields the
                // empty array.
                _logger.Error(e, "Error retrieving commands descriptors for device/area " + deviceId);
            }
            return emptyArray;
        }

        #endregion

        private enum IntrusionPanelCommands
        {
            ActivateBellsCommand,
            SilenceBellsCommand,
            ArmAreasCommand,
            BypassPointsCommand,
            ControlOutputCommand,
            GetPanelTimeCommand,
            ResetSensorsCommand,
            SendReportCommand,
            SetDoorModeCommand,
            SyncPanelTimeCommand,
            UnbypassPointsCommand
        }

        /// <summary>
        /// Copies a status into a descriptor. The status's command type id must be a key in
        /// commandTypes, or the indexer throws KeyNotFoundException. Group falls back to an empty
        /// string when no group is mapped. ReasonText is kept only when the command cannot execute;
        /// for example, CanExecute true gives an empty reason.
        /// </summary>
        private static CommandDescriptor AsCommandDescriptor(
            CommandStatus commandStatus,
            IReadOnlyDictionary<string, CommandType> commandTypes)
        {
            if (!CommandIdToGroupMap.TryGetValue(commandStatus.CommandTypeId, out var group))
            {
                _logger.Warning("Could not get command info (menu group) for " + commandStatus.CommandTypeId);
            }
            return new CommandDescriptor
            {
                Id = commandStatus.CommandTypeId,
                Name = commandTypes[commandStatus.CommandTypeId].Name,
                Description = commandTypes[commandStatus.CommandTypeId].Description,
                Group = !string.IsNullOrEmpty(group) ? group : string.Empty,
                CanExecute = commandStatus.CanExecute,
                ReasonText = commandStatus.CanExecute ? string.Empty : commandStatus.ReasonText
            };
        }

        private static Dictionary<string, string> CommandIdToGroupMap => new Dictionary<string, string>();
    }
}
