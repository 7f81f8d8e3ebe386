// Stand-in for the query helpers of the map viewer host's REST client.
using Ixdalin.MapView.Client.Models;

namespace Ixdalin.MapView.Client.Extensions
{
    public static class QueryExtensions
    {
        /// <summary>Queries every page of a domain's items by following the cursor.</summary>
        public static async Task<IList<T>> QueryAllAsync<T>(this IQueryOperations<T> operations, string domainId, CancellationToken cancellationToken = default)
        {
            var items = new List<T>();
            string? cursor = null;
            do
            {
                var page = await operations.QueryAsync(domainId, cursor, cancellationToken).ConfigureAwait(false);
                items.AddRange(page.Results);
                cursor = page.NextCursor;
            } while (cursor != null);
            return items;
        }
    }
}
