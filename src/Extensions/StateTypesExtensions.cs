using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Intrusion.Extensions
{
    /// <summary>
    /// Helper function for Client.StateTypes operations.
    /// </summary>
    public static class StateTypesExtensions
    {
        /// <summary>
        /// Queries all state types.
        /// </summary>
        /// <param name='operations'>
        /// The operations group for this extension method.
        /// </param>
        /// <param name='apiVersion'>
        /// Version of the API to be used with the client request.
        /// </param>
        /// <param name='cancellationToken'>
        /// The cancellation token.
        /// </param>
        /// <returns>A collection of all state types</returns>
        public static async Task<IList<StateType>> GetAllAsync(
            this IStateTypes operations, string apiVersion = default, CancellationToken cancellationToken = default)
        {
            // Collects every page of state types by following the cursor until the service returns
            // none.
            var stateTypes = new List<StateType>();
            string cursor = null;
            do
            {
                var queryResult = await operations.QueryAsync(
                    apiVersion: apiVersion, cursor: cursor, cancellationToken: cancellationToken).ConfigureAwait(false);
                stateTypes.AddRange(queryResult.StateTypes);
                // A null cursor ends the loop; every earlier page has already been added to the
                // result.
                cursor = queryResult.NextCursor;
            } while (cursor != null);
            return stateTypes;
        }
    }
}
