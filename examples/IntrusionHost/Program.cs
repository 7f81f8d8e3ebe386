// A console host that does the map viewer host's part: it loads the intrusion module on a site file held
// by the in-memory server, runs its jobs and prints what the module answers.
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapView.Core.Utilities;
using Ixdalin.MapViewer.Intrusion.Extensions;
using Serilog;
using CommandContext = Ixdalin.MapView.Core.Commands.CommandContext;
using CommandResult = Ixdalin.MapView.Core.Commands.CommandResult;

if (args.Length == 0)
{
    Console.WriteLine("usage: IntrusionHost <site file> [execute <commandId> <elementId> [key=value ...] | bulk <commandId> <id,id,...> | state <sourceId> <typeId> <value>] ...");
    return 1;
}

Log.Logger = new LoggerConfiguration().MinimumLevel.Warning().WriteTo.Console().CreateLogger();

// 1. The site file feeds the server; its "options" section holds the host's stored option values.
var server = InMemoryMapViewServer.Load(args[0]);
var sessions = new SessionProvider(server);
sessions.Open();
var notifications = new NotificationProxy();
var policy = new MapViewPolicy();

// 2. The module, as the host creates and initializes it.
var module = new IntrusionMapViewerModule(Log.Logger);
Console.WriteLine($"Module {module.ModuleId} \"{module.ModuleName}\"");
foreach (var option in module.ModuleOptions)
    Console.WriteLine($"  option \"{option.Name}\" ({option.OptionType}{(option.IsRequired ? ", required" : "")}): {option.Description}");

await Step("initialize", async () => Console.WriteLine($"  initialized: {await module.InitializeAsync(new ModuleOptionsProvider(server.Site.Options), policy, null!, sessions, null!, notifications)}"));
await Step("connect notifications", notifications.ConnectAsync);

// 3. What the module provides.
var subscriptions = new List<IAsyncDisposable>();
// Held by their base type: off Windows, Main can't load the map item types, which reach WPF.
var viewModels = new Dictionary<string, BaseEditorViewModel>();
await Step("subscribe to visuals", async () => subscriptions.Add(await module.SceneNodeVisualProvider.SubscribeAsync(visual =>
{
    Console.WriteLine($"  visual delivered: {visual}");
    // The host updates the map item of the element whose visual changed.
    if (viewModels.TryGetValue(visual.Id, out var item) && item is DeviceMapItemViewModel viewModel)
    {
        viewModel.OnVisualChanged();
        Console.WriteLine($"  view model of {visual.Id} updated: {viewModel.ToolTipMapItem}, background {Background(viewModel)}");
    }
    return Task.CompletedTask;
})));
await Step("subscribe to areas", async () => subscriptions.Add(await module.IntrusionAreasProvider.SubscribeAsync(
    (id, armingState) => Print($"  area {id} arming state: {armingState}"),
    (id, ready) => Print($"  area {id} ready to arm: {ready}"))));

var elements = new List<Ixdalin.MapView.Core.SceneNodes.ISceneNode>();
await Step("map elements", async () =>
{
    elements.AddRange(await module.SceneNodeProvider.GetAllAsync());
    foreach (var e in elements)
        Console.WriteLine($"  {e.Id} \"{e.Name}\" {e.Category} parent={e.ParentId ?? "-"} type={e.TypeId} ({e.TypeName}) family={e.DeviceFamily}");
});
foreach (var element in elements)
{
    await Step($"visual of {element.Id}", async () =>
    {
        var visual = await module.SceneNodeVisualProvider.GetAsync(element);
        Console.WriteLine($"  icon set: {visual.IconSet}");
    });
}
foreach (var element in elements)
{
    await Step($"view model of {element.Id}", async () =>
    {
        // The host hands the module its scene node as a map element.
        var mapElement = new MapElement(element.Id, element.ParentId, element.ModuleId, element.Name, element.TypeId, element.TypeName,
            element.DeviceFamily, element.Description, element.Category, element.Commands);
        var created = await module.SceneNodeViewModelFactory.CreateMapViewModel(new SceneNodeVisualRepository(), mapElement, new MapRenderContext(), policy);
        if (created is not DeviceMapItemViewModel viewModel)
        {
            Console.WriteLine("  none");
            return;
        }
        viewModels[element.Id] = viewModel;
        Console.WriteLine($"  {viewModel.GetType().Name}: tooltip \"{viewModel.ToolTipMapItem}\", background {Background(viewModel)}");
    });
}
await Step("intrusion areas", async () =>
{
    foreach (var area in (await module.IntrusionAreasProvider.GetAllAsync())!)
        Console.WriteLine($"  panel \"{area.PanelName}\" area \"{area.Name}\": {area.ArmingState}, ready to arm: {area.IsReadyToArm}");
});
foreach (var element in elements)
{
    await Step($"commands of {element.Id}", async () =>
    {
        foreach (var command in (await module.CommandProvider.GetCommandsByDeviceId(element.Id))!)
            Console.WriteLine($"  {command.Id} \"{command.Name}\" can execute: {command.CanExecute}{(string.IsNullOrEmpty(command.ReasonText) ? "" : $" ({command.ReasonText})")}");
    });
}
await Step("event types", async () =>
{
    foreach (var eventType in await module.EventsProvider.GetEventTypes())
        Console.WriteLine($"  {eventType.Id} \"{eventType.Name}\" ({eventType.DomainId})");
});

// 4. The actions given after the site file.
for (var i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "execute" when i + 2 < args.Length:
            var (commandId, elementId) = (args[++i], args[++i]);
            var parameters = new Dictionary<string, string>();
            while (i + 1 < args.Length && args[i + 1].Contains('='))
            {
                var pair = args[++i].Split('=', 2);
                parameters[pair[0]] = pair[1];
            }
            await Step($"execute {commandId} on \"{elementId}\"", async () => PrintResult(
                await module.CommandBroker.ExecuteAsync(commandId, elementId, new CommandContext { Parameters = parameters })));
            break;
        case "bulk" when i + 2 < args.Length:
            var (bulkCommandId, ids) = (args[++i], args[++i].Split(','));
            await Step($"bulk {bulkCommandId} on {string.Join(",", ids)}", async () => PrintResult(
                await module.CommandBroker.ExecuteBulkAsync(bulkCommandId, ids, null!)));
            break;
        case "state" when i + 3 < args.Length:
            var state = new State(DateTimeOffset.Now, args[++i], null, args[++i], args[++i]);
            await Step($"state {state.SourceId} {state.TypeId}={state.Value}", () => notifications.PublishAsync(state));
            break;
        default:
            Console.WriteLine($"unknown or incomplete action at \"{args[i]}\"");
            return 1;
    }
}
foreach (var executed in server.ExecutedCommands)
    Console.WriteLine($"server executed {executed.CommandId} on {executed.ElementId} {string.Join(" ", executed.Parameters?.Select(p => $"{p.Key}={p.Value}") ?? [])}");

// 5. Refresh and terminate.
await Step("refresh", module.RefreshAsync);
foreach (var subscription in subscriptions) await subscription.DisposeAsync();
await Step("terminate", module.TerminateAsync);
return 0;

static async Task Step(string title, Func<Task> action)
{
    Console.WriteLine($"# {title}");
    try
    {
        await action();
    }
    catch (Exception ex)
    {
        var error = ex.GetBaseException();
        Console.WriteLine($"  failed: {error.GetType().Name}: {error.Message.Trim()}");
    }
}

static Task Print(string line)
{
    Console.WriteLine(line);
    return Task.CompletedTask;
}

// Read late: off Windows the example is built without WPF, whose Color type this property has.
static object Background(MapItemViewModel item) => ((dynamic)item).BackgroundColor;

static void PrintResult(CommandResult result)
    => Console.WriteLine(result.Success ? "  success" : $"  failed: {result.Error?.Code} {result.Error?.Message}");
