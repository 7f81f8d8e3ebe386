/*
 * Keeps lazily loaded copies of the intrusion-domain areas, devices, device and area types,
 * command types and state types, fetched through the MapView client of the current session. Each
 * list getter returns cached data at once when it is filled. Otherwise it takes one semaphore that
 * all getters share, checks again, queries the server and stores the result. The single-item
 * getters fill their kind through the list getter, then look the Id up and return null on a miss.
 * RefreshCacheAsync swaps in empty device and area dictionaries so those reload on next use; the
 * other kinds stay as loaded.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Extensions;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Intrusion.Caching
{
    public class IntrusionCache
    {
        private static readonly ILogger _logger = Log.ForContext<IntrusionCache>();

        /// <summary>
        /// Supplies the session provider, which is read again on every load.
        /// </summary>
        private readonly IntrusionModuleContext _context;
        /// <summary>
        /// Areas, devices and device types are keyed by Id. Each load fills a new dictionary and
        /// only then assigns it, and a refresh assigns empty ones, so a dictionary that callers can
        /// see is never changed. Adding an Id twice during a load throws and leaves that cache empty.
        /// </summary>
        private Dictionary<string, Area> _areas;
        private Dictionary<string, Device> _devices;
        private Dictionary<string, DeviceType> _deviceTypes;
        /// <summary>
        /// Unlike the replaced dictionaries, this one list instance is filled in place and handed
        /// back to every caller once it has items.
        /// </summary>
        private readonly List<CommandType> _commandTypes; 
        /// <summary>
        /// Null, not an empty count, marks this kind as not loaded, so an empty server result is
        /// cached as well.
        /// </summary>
        private List<StateType> _stateTypes;
        /// <summary>
        /// Single-permit semaphore guarding every load. It is not reentrant, so code that already
        /// holds it must not call another getter here, or its wait never completes.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public IntrusionCache(IntrusionModuleContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _areas = new Dictionary<string, Area>();
            _devices = new Dictionary<string, Device>();
            _deviceTypes = new Dictionary<string, DeviceType>();
            _commandTypes = new List<CommandType>();  
        }
      
        /// <summary>
        /// Resolved on each access, so a load uses whichever session is current when it runs, not
        /// the one present at construction.
        /// </summary>
        private IMapViewClient MapViewClient => _context.SessionProvider.GetCurrentSession().MapViewClient;

        /// <summary>
        /// Waits for any load in progress before swapping, so a load that finishes under the lock
        /// cannot overwrite the fresh empty dictionaries afterwards. Device types, command types
        /// and state types are left as they are.
        /// </summary>
        public async Task RefreshCacheAsync()
        {
            try
            {
                await _lock.WaitAsync();
                _logger.Verbose("Clearing Intrusion cache...");
                _devices = new Dictionary<string, Device>();
                _areas = new Dictionary<string, Area>();
            }
            finally
            {
                _lock.Release();
            }
        }      

        public async Task<IEnumerable<CommandType>> GetCommandTypesAsync()
        {
            // The count doubles as the loaded flag: if the server returns no command types, the
            // list stays empty and every call queries again.
            if (_commandTypes.Count > 0)
            {
                // cache available, return immediately.
                return _commandTypes;
            }
                                     
            try
            {
                await _lock.WaitAsync();
                // A caller that waited while another caller loaded finds the list filled here and
                // returns without a second query.
                if (_commandTypes.Count > 0)
                {
                    return _commandTypes;
                }

                var commandTypes = await MapViewClient.CommandTypes.QueryAllAsync(IntrusionConstants.DomainId);
                _commandTypes.AddRange(commandTypes);
            }
            finally
            {
                _lock.Release();
            }

            return _commandTypes;      
        }
       
        public async Task<IEnumerable<DeviceType>> GetDeviceTypesAsync()
        {
            if (this._deviceTypes.Count > 0)
            {
                // cache available, return immediately.
                return _deviceTypes.Values;
            }

            try
            {
                await _lock.WaitAsync();
                if (_deviceTypes.Count > 0)
                {
                    return _deviceTypes.Values;
                }

                // Both queries must succeed before anything is assigned; if either throws,
                // _deviceTypes keeps its previous empty dictionary and the next call tries again.
                var results = await MapViewClient.DeviceTypes.QueryAsync(IntrusionConstants.DomainId);
                var areaTypeResults = await MapViewClient.AreaTypes.QueryAsync(IntrusionConstants.DomainId);

                var deviceTypes = new Dictionary<string, DeviceType>();
                results.Results.ToList().ForEach(x => deviceTypes.Add(x.Id, x));

                // Area types are copied field by field into DeviceType objects and stored in the
                // same dictionary, so a type lookup resolves an area type Id as well as a device
                // type Id.
                var areaTypes = areaTypeResults.Results.Select(item => new DeviceType(item.Id, item.DomainId, item.Name, item.Description, item.AreaFamily, item.EventTypeIds, item.StateTypeIds, item.CommandTypeIds, item.Categories, item.Tags, item.Properties));

                foreach (var item in areaTypes)
                {
                    deviceTypes.Add(item.Id, item);
                }

                this._deviceTypes = deviceTypes;
            }
           finally
            {
                _lock.Release();
            }

            return this._deviceTypes.Values;
        }
      
        /// <summary>
        /// Returns null when the Id is unknown or nothing was loaded; a null Id makes TryGetValue
        /// throw ArgumentNullException.
        /// </summary>
        public async Task<DeviceType> GetDeviceTypeAsync(string deviceTypeId)
        {
            if (this._deviceTypes.Count == 0)
            {
                await this.GetDeviceTypesAsync();
            }

            return this._deviceTypes.TryGetValue(deviceTypeId, out var value) ? value : null;
        }

        public async Task<IEnumerable<Device>> GetDevicesAsync()
        {
            if (this._devices.Count > 0)
            {
                // cache available, return immediately.
                return this._devices.Values;
            }

            try
            {
                await _lock.WaitAsync();
                if (this._devices.Count > 0)
                {
                    // cache available, return immediately.
                    return this._devices.Values;
                }

                var items = await MapViewClient.Devices.QueryAllAsync(IntrusionConstants.DomainId);
                var devices = new Dictionary<string, Device>();
                items.ToList().ForEach(x => devices.Add(x.Id, x));
                this._devices = devices;
            }
            finally
            {
                _lock.Release();
            }

            return this._devices.Values;

        }

        public async Task<Device> GetDeviceAsync(string id)
        {
            // An empty string is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            if (_devices.Count == 0)
            {
                    await GetDevicesAsync();
            }

            return _devices.TryGetValue(id, out var device) ? device : null;
        }

        public async Task<IEnumerable<Area>> GetAreasAsync()
        {
            if (_areas.Count > 0)
            {
                // cache available, return immediately.
                return _areas.Values;
            }

            try
            {
                await _lock.WaitAsync();
                if (_areas.Count > 0)
                {
                    // cache available, return immediately.
                    return _areas.Values;
                }

                var items = await MapViewClient.Areas.QueryAllAsync(IntrusionConstants.DomainId);

                var areas = new Dictionary<string, Area>();
                // Entries are added in ascending ParentDeviceId order, with a null parent sorting
                // first under the default string comparer.
                foreach (var item in items.OrderBy(a => a.ParentDeviceId))
                {
                    areas.Add(item.Id, item);
                }  
                _areas = areas;
            }
            finally
            {
                _lock.Release();
            }

            return _areas.Values;
        }

        public async Task<Area> GetAreaAsync(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            if (_areas.Count == 0)
            {
                await GetAreasAsync();
            }

            return _areas.TryGetValue(id, out var area) ? area : null;
        }

        public async Task<IEnumerable<StateType>> GetStateTypesAsync()
        {
            // fast check (concurrency not relevant)
            if (_stateTypes != null)
            {
                // Example: if the first load got zero state types, it stored an empty list, so a
                // second call returns here without a query.
                return _stateTypes;
            }

            try
            {
                await _lock.WaitAsync();

                // check if data was loaded during wait
                if (_stateTypes != null)
                {
                    return _stateTypes;
                }

                var stateTypes = await MapViewClient.StateTypes.GetAllAsync();
                // Materialized once so that every later caller enumerates the same fixed list.
                _stateTypes = stateTypes.ToList();
            }
            finally
            {
                _lock.Release();
            }

            return _stateTypes;
        }
    }
}
