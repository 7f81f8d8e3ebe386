/*
 * Maps a device type id to the icon set shown for it, resolving the type through the cache. A
 * fixed table holds one set each for the point, area and panel families plus a "DEVICE" default.
 * Lookup tries the upper-cased type id first, then the type's family. It falls back to the default
 * when the type is unknown or neither key matches.
 */
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapViewer.Intrusion.Caching;
using Ixdalin.MapViewer.Intrusion.Properties;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Provides mapping between device type ids and image sets.
    /// </summary>
    public class IntrusionIconSetProvider : ISceneNodeIconSetProvider
    {
        private static readonly ILogger _logger = Log.ForContext<IntrusionIconSetProvider>();
        /// <summary>
        /// Static and shared by all instances; the family sets hold two bitmaps each, the default
        /// three.
        /// </summary>
        private static readonly IDictionary<string, IconSet> _iconSets = new Dictionary<string, IconSet>
        {
            {IntrusionConstants.PointDeviceFamilyId, new IconSet(new Bitmap[]
                {
                    Resources.IntrusionPanelPoint_24,
                    Resources.IntrusionPanelPoint_48,
                })
            },
            {IntrusionConstants.AreaDeviceFamilyId, new IconSet(new Bitmap[]
                {
                    Resources.IntrusionPanelArea_24,
                    Resources.IntrusionPanelArea_48,
                })
            },
            {IntrusionConstants.PanelDeviceFamilyId, new IconSet(new Bitmap[]
                {
                    Resources.IntrusionPanel_24,
                    Resources.IntrusionPanel_48,
                })
            },

            {"DEVICE",new IconSet(new Bitmap[]
                {
                    Resources.Device_24, // small
                    Resources.Device_32, // medium
                    Resources.Device_48, // large
                })
            }
        };

        private readonly IntrusionCache _cache;


        /// <summary>
        /// Constructor.
        /// </summary>
        public IntrusionIconSetProvider(IntrusionCache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }


        /// <inheritdoc />
        public async Task<IconSet> GetAsync(string deviceTypeId)
        {
            // Null and empty ids both throw ArgumentNullException.
            if(string.IsNullOrEmpty(deviceTypeId))
            {
                throw new ArgumentNullException(nameof(deviceTypeId));
            }

            // get device type description first
            var deviceType = await _cache.GetDeviceTypeAsync(deviceTypeId);
            // An unresolved type is not an error here: it gets the default set.
            if(deviceType == null)
            {
                _logger.Warning($"Failed to retrieve device type {deviceTypeId}, using default...");

                return _iconSets["DEVICE"];
            }

            return GetImagesByIntrusionDeviceType(deviceType);
        }


        private static IconSet GetImagesByIntrusionDeviceType(DeviceType deviceType)
        {
            // Only the type id is upper-cased; the family below is matched as stored, and the
            // dictionary compares keys case-sensitively.
            var deviceTypeId = deviceType.Id.ToUpper();
            if(_iconSets.TryGetValue(deviceTypeId, out var images))
            {
                return images;
            }

            _logger.Verbose($"No specific icon for device type '{deviceType.Id}' / '{deviceType.Name}', using family icon of '{deviceType.DeviceFamily}'");
            if (_iconSets.TryGetValue(deviceType.DeviceFamily, out images))
            {
                return images;
            }

            _logger.Warning($"Device family name '{deviceType.DeviceFamily}' is unknown");
            return _iconSets["DEVICE"];
        }
    }
}
