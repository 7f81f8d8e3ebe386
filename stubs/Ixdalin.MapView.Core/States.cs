// Stand-in for the map viewer host's state API: state models, state visuals and the host's state
// visual processor.
using System.Windows.Media;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop.SceneNodes;

namespace Ixdalin.MapView.Core.Desktop.States
{
    /// <summary>A state type and value; equal when both are.</summary>
    public record StateDescriptor(string StateKey, string StateValue);

    public enum OverlayStyle
    {
        Icon,
        Background
    }

    public enum OverlayAnchorStyle
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    /// <summary>How a state is drawn: an overlay icon at an anchor, or a background colour.</summary>
    public class StateVisualSpecification
    {
        public StateVisualSpecification(StateDescriptor descriptor, IconSet iconSet, OverlayStyle style, OverlayAnchorStyle anchor)
        {
            Descriptor = descriptor; IconSet = iconSet; Style = style; Anchor = anchor;
        }

        public StateVisualSpecification(StateDescriptor descriptor, Color color, int priority)
        {
            Descriptor = descriptor; Color = color; Priority = priority; Style = OverlayStyle.Background;
        }

        public StateDescriptor Descriptor { get; }
        public IconSet? IconSet { get; }
        public Color? Color { get; }
        public int Priority { get; }
        public OverlayStyle Style { get; }
        public OverlayAnchorStyle Anchor { get; }
        public string? LocalizedName { get; set; }
    }

    public class StateVisual(DateTimeOffset lastChanged, StateVisualSpecification specification)
    {
        public DateTimeOffset LastChanged { get; } = lastChanged;
        public StateVisualSpecification Specification { get; } = specification;
    }

    /// <summary>The latest state of one source and the visuals of its states.</summary>
    public class StateModel(State state)
    {
        public State State { get; set; } = state;
        public string SourceId => State.SourceId!;
        public string StateTypeId => State.TypeId!;
        public List<StateVisual> StateVisuals { get; } = new();
    }

    public interface IStatesRepository
    {
        Task<StateModel?> GetAsync(string sourceId);

        Task<IAsyncDisposable> SubscribeAsync(Func<StateModel, Task> stateCallback);
    }

    public interface IStateVisualMetadataProvider
    {
        Task<StateVisualSpecification> GetSpecificationAsync(StateDescriptor descriptor);
    }

    /// <summary>Attaches the state visuals of the visual's source, from the given visual or the repository.</summary>
    public class StateVisualProcessor(IStatesRepository statesRepository) : ISceneNodeVisualProcessor
    {
        public async Task ProcessAsync(SceneNodeVisual visual)
        {
            var model = visual.State ?? await statesRepository.GetAsync(visual.Id);
            if (model == null) return;
            visual.State = model;
            visual.StateVisuals = model.StateVisuals.ToList();
        }
    }
}
