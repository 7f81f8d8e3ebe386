// Stand-in for the map viewer host's view-model bases and property helpers, with plain behaviour.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Ixdalin.MapView.Core.Desktop.Common;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Policies;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace Ixdalin.MapView.Core.Desktop.ViewModels
{
    /// <summary>A view model whose properties the host's property grid edits and the host saves.</summary>
    public abstract class BaseEditorViewModel : INotifyPropertyChanged
    {
        private bool _inEditMode;
        private PropertyDefinitionCollection? _propertyDefinitions;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool InEditMode
        {
            get => _inEditMode;
            set => SetProperty(ref _inEditMode, value);
        }

        /// <summary>The rows of the property grid.</summary>
        public PropertyDefinitionCollection PropertyDefinitions => _propertyDefinitions ??= CreatePropertyDefinitions();

        protected virtual PropertyDefinitionCollection CreatePropertyDefinitions() => new();

        public virtual IDictionary<string, string> GetProperties() => new Dictionary<string, string>();

        public virtual void SetProperties(IDictionary<string, string> properties) { }

        public virtual void SavePropertiesAsDefault() { }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public abstract class MapItemViewModel : BaseEditorViewModel
    {
        public static Color BackgroundDefault { get; } = Colors.DimGray;

        public virtual Color BackgroundColor => BackgroundDefault;

        public bool IsDarkBackground => BackgroundColor.IsDark();

        public IconSize IconSize { get; set; } = IconSize.Medium;

        public double IconWidth => IconSize switch { IconSize.Small => 24, IconSize.Medium => 32, _ => 48 };

        public virtual ImageSource? ImageSource => null;

        public virtual string ToolTipMapItem => string.Empty;

        protected virtual void UpdateVisual() { }
    }

    public abstract class DeviceMapItemViewModel : MapItemViewModel
    {
        protected DeviceMapItemViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, IMapViewPolicy policy,
            MapRenderContext? renderContext, MapElement? mapElement)
        {
            SceneNodeVisualRepository = sceneNodeVisualRepository ?? throw new ArgumentNullException(nameof(sceneNodeVisualRepository));
            Policy = policy ?? throw new ArgumentNullException(nameof(policy));
            RenderContext = renderContext ?? throw new ArgumentNullException(nameof(renderContext));
            MapElement = mapElement ?? throw new ArgumentNullException(nameof(mapElement));
        }

        public ISceneNodeVisualRepository SceneNodeVisualRepository { get; }
        public IMapViewPolicy Policy { get; }
        public MapRenderContext RenderContext { get; }
        public MapElement MapElement { get; }

        public override string ToolTipMapItem => MapElement.Name;

        /// <summary>The host calls this when the element's visual changed, such as by a new state.</summary>
        public void OnVisualChanged() => UpdateVisual();
    }

    public static class PropertiesHelper
    {
        /// <summary>The colour stored under the key, or the default when it is missing or no colour.</summary>
        public static Color GetColor(IDictionary<string, string> properties, string key, Color defaultValue)
        {
            try
            {
                return properties.TryGetValue(key, out var text) && ColorConverter.ConvertFromString(text) is Color color ? color : defaultValue;
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }
}

namespace Ixdalin.MapView.Core.Desktop.Manager
{
    /// <summary>Default property values: for all element types, and saved per element type.</summary>
    public static class DefaultPropertiesManager
    {
        private static readonly Dictionary<string, object?> Defaults = new();

        public static void SetDefault(string propertyName, object? value) => Defaults[propertyName] = value;

        public static void SetDefault(string typeId, string propertyName, object? value) => Defaults[typeId + "/" + propertyName] = value;

        public static T GetProperty<T>(string typeId, string propertyName)
            => Defaults.TryGetValue(typeId + "/" + propertyName, out var value) || Defaults.TryGetValue(propertyName, out value) ? (T)value! : default!;
    }
}
