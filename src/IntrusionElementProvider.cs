/*
 * Builds the flat list of intrusion scene nodes from the cache: devices first, then areas, each
 * group sorted by parent device id and then by name. Each element's device type is looked up in
 * the cache to fill in the type id, name and family; an element whose type cannot be resolved is
 * logged and left out. Parent links come from the cached data, with point devices placed under
 * their area when they have one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Intrusion.Caching;
using Ixdalin.MapViewer.Intrusion.Properties;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Provides information about Intrusion map elements.
    /// </summary>
    public class IntrusionElementProvider : ISceneNodeProvider
    {
        private static readonly ILogger _logger = Log.ForContext<IntrusionElementProvider>();

        private readonly IntrusionModuleContext _context;
        private readonly IntrusionCache _cache;

        /// <summary>
        /// Constructor.
        /// </summary>
        public IntrusionElementProvider(IntrusionModuleContext context, IntrusionCache cache)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
            _cache = cache ?? throw new System.ArgumentNullException(nameof(cache));
        }


        /// <inheritdoc />
        public async Task<IEnumerable<ISceneNode>> GetAllAsync()
        {
            _logger.Verbose("Loading Intrusion elements...");
            // Filled across both loops, so the result is all devices followed by all areas.
            var sceneNodes = new List<SceneNode>();

            // get devices
            var devices = (await _cache.GetDevicesAsync())
                .OrderBy(d => d.ParentDeviceId)
                .ThenBy(d => d.Name)
                .ToList();

            foreach (var device in devices)
            {
                // One cache lookup per device, awaited one at a time.
                var deviceType = await _cache.GetDeviceTypeAsync(device.DeviceTypeId);
                if (deviceType == null)
                {
                    // if device type could not be resolved, dont show the device element
                    _logger.Error("Failed to get device type {deviceType} for device {deviceId}", device.DeviceTypeId, device.Id);
                    continue;
                }

                var parentId = device.ParentDeviceId;
                // Every device counts as a panel unless its type's family is the point family.
                var sceneNodeCategory = SceneNodeCategory.IntrusionPanel;

                if (deviceType.DeviceFamily == IntrusionConstants.PointDeviceFamilyId)
                {
                    // A point hangs under its area when ParentAreaId is set, else under its parent
                    // device: ParentAreaId null and ParentDeviceId "P1" gives parent "P1".
                    parentId = device.ParentAreaId ?? device.ParentDeviceId;
                    sceneNodeCategory = SceneNodeCategory.IntrusionPoint;
                }

                // Nodes are created with an empty command list.
                var sceneNode = new SceneNode(device.Id,
                    parentId,
                    IntrusionConstants.ModuleId,
                    device.Name,
                    deviceType.Id,
                    deviceType.Name,
                    deviceType.DeviceFamily,
                    device.Description,
                    sceneNodeCategory,
                    new CommandDescriptor[0]);

                sceneNodes.Add(sceneNode);
            }

            var areas = (await _cache.GetAreasAsync())
                .OrderBy(d => d.ParentDeviceId)
                .ThenBy(d => d.Name)
                .ToList();

            foreach (var area in areas)
            {
                // Areas resolve their type through the same device type lookup, keyed by
                // AreaTypeId.
                var deviceType = await _cache.GetDeviceTypeAsync(area.AreaTypeId);
                if (deviceType == null)
                {
                    // if device type could not be resolved, dont show the area element
                    _logger.Error("Failed to get device type intrusion area");
                    continue;
                }

                // Areas always get the area category and the resource description, not a
                // description from the cache.
                var sceneNode = new SceneNode(area.Id,
                    area.ParentDeviceId,
                    IntrusionConstants.ModuleId,
                    area.Name,
                    deviceType.Id,
                    deviceType.Name,
                    deviceType.DeviceFamily,
                    Properties.Resources.DescriptionIntrusionArea,
                    SceneNodeCategory.IntrusionArea,
                    new CommandDescriptor[0]);

                sceneNodes.Add(sceneNode);
            }

            _logger.Verbose($"{sceneNodes.Count} Intrusion map elements loaded");

            return sceneNodes;
        }
    }
}
