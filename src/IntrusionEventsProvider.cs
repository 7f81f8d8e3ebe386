/*
 * Lists the event types of the intrusion domain as EventTypeDescriptors, built from each type's
 * id, name and domain id and queried through the current session's client. A null query result
 * becomes an empty array, and any exception is logged and answered with an empty list, so callers
 * never receive null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Extensions;
using Ixdalin.MapView.Core.Events;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Default implementation of an <see cref="IEventsProvider"/> for Ixdalin Intrusion module.
    /// </summary>
    public class IntrusionEventsProvider : IEventsProvider
    {
        private static readonly ILogger Logger = Log.ForContext<IntrusionEventsProvider>();

        /// <summary>
        /// Creates a new instance of a <see cref="IntrusionEventsProvider"/>
        /// </summary>
        /// <param name="context">The context of the intrusion module.</param>
        public IntrusionEventsProvider(IntrusionModuleContext context)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
        }

        private readonly IntrusionModuleContext _context;

        #region Implementation of IEventsProvider

        /// <inheritdoc />
        public async Task<IEnumerable<EventTypeDescriptor>> GetEventTypes()
        {
            try
            {
                var eventTypes = await _context.SessionProvider.GetCurrentSession().MapViewClient.EventTypes.QueryAllAsync(IntrusionConstants.DomainId);
                // Select is deferred, so the descriptors are built when the caller enumerates the
                // result, after this method has returned.
                return eventTypes?.Select(e => new EventTypeDescriptor(e.Id, e.Name, e.DomainId)) ?? new EventTypeDescriptor[] { };
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Could not retrieve intrusion event types");
                return new List<EventTypeDescriptor>();
            }
        }

        #endregion
    }
}
