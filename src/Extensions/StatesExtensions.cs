using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Intrusion.Extensions
{
    /// <summary>
    /// Helper function for Client.States operations.
    /// </summary>
    public static class StatesExtensions
    {
        /// <summary>
        /// Queries all states for a given source.
        /// </summary>
        /// <param name='operations'>
        /// The operations group for this extension method.
        /// </param>
        /// <param name='sourceIds'>
        /// sourceIds to filter by.
        /// </param>
        /// <param name='stateTypeIds'>
        /// stateTypeIds to filter by.
        /// </param>
        /// <param name='apiVersion'>
        /// Version of the API to be used with the client request.
        /// </param>
        /// <param name='cancellationToken'>
        /// The cancellation token.
        /// </param>
        /// <returns>A collection of all states</returns>
        public static async Task<IList<State>> GetAllAsync(
            this IStates operations, IEnumerable<string> sourceIds = null, IEnumerable<string> stateTypeIds = null, string apiVersion = default, CancellationToken cancellationToken = default)
        {
            // Follows the paging cursor until the service returns none, so the result holds every
            // page in order. A null sourceIds or stateTypeIds list is passed on as null.
            var states = new List<State>();
            string cursor = null;
            do
            {
                // The filters are copied into fresh lists for every page, so each request carries
                // the same filter and only the cursor changes.
                var stateQuery = new StateQuery(sourceIds: sourceIds?.ToList(), stateTypeIds: stateTypeIds?.ToList(), cursor: cursor);
                var queryResult = await operations.QueryAsync(
                    apiVersion: apiVersion, stateQuery, cancellationToken).ConfigureAwait(false);
                states.AddRange(queryResult.States);
                // A null cursor ends the loop; a service that keeps returning a cursor keeps the
                // loop running.
                cursor = queryResult.NextCursor;
            } while (cursor != null);
            return states;
        }
    }
}
