/*
 * Checks that the in-memory server's state and state-type clients keep requesting pages until
 * every item is gathered when the page size is smaller than the data. It also checks that a filter
 * by source id or state type id applies on every page.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Xunit;

namespace Ixdalin.MapViewer.Intrusion.Tests;

public class PagingTests
{
    [Fact]
    public async Task States_are_collected_over_all_pages_with_the_same_filters()
    {
        var site = new SiteData();
        // Three sources times two types gives six states, added source by source.
        foreach (var source in new[] { "A", "B", "C" })
            foreach (var type in new[] { "T1", "T2" })
                site.States.Add(new State(DateTimeOffset.UtcNow, source, null, type, "v"));
        // With a page size of 1 every state is its own page. The source filter must gather four
        // states from four pages, and the type filter three states from three pages.
        var server = new InMemoryMapViewServer(site, pageSize: 1);

        var bySource = await server.States.GetAllAsync(new[] { "A", "C" });
        var byType = await server.States.GetAllAsync(stateTypeIds: new[] { "T2" });

        Assert.Equal(new[] { "A:T1", "A:T2", "C:T1", "C:T2" }, bySource.Select(s => $"{s.SourceId}:{s.TypeId}"));
        Assert.Equal(new[] { "A:T2", "B:T2", "C:T2" }, byType.Select(s => $"{s.SourceId}:{s.TypeId}"));
    }

    [Fact]
    public async Task State_types_are_collected_over_all_pages()
    {
        var site = new SiteData();
        site.StateTypes.AddRange(new[] { "T1", "T2", "T3" }.Select(id => new StateType { Id = id }));
        // Three types with a page size of 2 arrive as a full page and then a page of one, and the
        // short last page must still be included.
        var server = new InMemoryMapViewServer(site, pageSize: 2);

        var stateTypes = await server.StateTypes.GetAllAsync();

        Assert.Equal(new[] { "T1", "T2", "T3" }, stateTypes.Select(t => t.Id));
    }
}
