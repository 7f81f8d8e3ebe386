using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.Manager;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapView.Core.Policies;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Intrusion.Editors;
using Serilog;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace Ixdalin.MapViewer.Intrusion.ViewModels;

/// <summary>
/// Represents the device <c>MapItemViewModel</c> for <see cref="IntrusionPointEntity"/>.
/// </summary>
public class IntrusionPointMapItemViewModel : DeviceMapItemViewModel
{
    /// <summary>
    /// One logger is shared by all instances and tagged with this type, so the image-load warnings
    /// can be traced to intrusion points.
    /// </summary>
    private static readonly ILogger _logger = Log.ForContext<IntrusionPointMapItemViewModel>();

    private string? _iconNameNotSet;
    private string? _iconNameSet;
    private IconSet? _iconSetValueSet;
    private IconSet? _iconSetValueNotSet;
    /// <summary>
    /// Set by UpdateVisual to the Set or NotSet background colour once the state is known. It is
    /// cleared to null at the start of each update.
    /// </summary>
    private Color? _backgroundColorOverride;
    private Color _backgroundColorNotSet;
    private Color _backgroundColorSet;
    private string? _stateNameSet;
    private string? _stateNameNotSet;

    private readonly IStatesRepository _statesRepository;
    /// <summary>
    /// True only when the intrusion point's visual reports the state value "NORMAL". A missing
    /// state or a missing visual leaves it false, so the NotSet icon and colour are shown.
    /// </summary>
    private bool _valueIsSet;
    private DateTimeOffset? _dateLastChange;

    /// <summary>
    /// Initializes the <see cref="IntrusionPointMapItemViewModel"/> class.
    /// </summary>
    static IntrusionPointMapItemViewModel()
    {
        // These are registered once per type. They give the constructor's GetProperty calls a
        // value for element types that have no saved defaults.
        DefaultPropertiesManager.SetDefault(nameof(BackgroundColorNotSet), BackgroundDefault);
        DefaultPropertiesManager.SetDefault(nameof(BackgroundColorSet), BackgroundDefault);
        DefaultPropertiesManager.SetDefault(nameof(IconNameNotSet), string.Empty);
        DefaultPropertiesManager.SetDefault(nameof(IconNameSet), string.Empty);
        DefaultPropertiesManager.SetDefault(nameof(StateNameNotSet), string.Empty);
        DefaultPropertiesManager.SetDefault(nameof(StateNameSet), string.Empty);
    }

    /// <summary>
    /// Initializes the <see cref="IntrusionPointMapItemViewModel"/> class.
    /// </summary>
    /// <param name="sceneNodeVisualRepository">An instance of type <see cref="ISceneNodeVisualRepository"/>.</param>
    /// <param name="statesRepository">An instance of type <see cref="IStatesRepository"/>.</param>
    /// <param name="policy">An instance of type <see cref="IMapViewPolicy"/>.</param>
    /// <param name="renderContext">Information about how the current scene is being rendered.</param>
    /// <param name="mapElement">An instance of type <see cref="ISceneNode"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="statesRepository"/> is <b>null</b>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="sceneNodeVisualRepository"/> is <b>null</b>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="mapElement"/> is <b>null</b>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="policy"/> is <b>null</b>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="renderContext"/> is <b>null</b>.</exception>
    public IntrusionPointMapItemViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, IStatesRepository statesRepository, IMapViewPolicy policy, MapRenderContext renderContext, ISceneNode mapElement)
        : base(sceneNodeVisualRepository, policy, renderContext, mapElement as MapElement)
    {
        // The other arguments are checked by the base constructor. The base gets mapElement cast
        // to MapElement, so any other ISceneNode reaches it as null.
        _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));

        // Each setter below calls UpdateVisual, so building the object starts several overlapping
        // state reads.
        BackgroundColorNotSet = DefaultPropertiesManager.GetProperty<Color>(mapElement.TypeId, nameof(BackgroundColorNotSet));
        BackgroundColorSet = DefaultPropertiesManager.GetProperty<Color>(mapElement.TypeId, nameof(BackgroundColorSet));
        IconNameNotSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(IconNameNotSet));
        IconNameSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(IconNameSet));
        StateNameNotSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(StateNameNotSet));
        StateNameSet = DefaultPropertiesManager.GetProperty<string>(mapElement.TypeId, nameof(StateNameSet));
    }

    /// <summary>
    /// Brief description of the icon that is used on the screen to display devices of its kind.
    /// </summary>
    [Editor(typeof(IconSelectorEditor), typeof(IconSelectorEditor))]
    public string? IconNameNotSet
    {
        get => _iconNameNotSet;
        set
        {
            SetProperty(ref _iconNameNotSet, value);
            // Dropping the cached icon makes the next UpdateVisual reload it from the new name.
            // Without this the old image would stay on screen.
            _iconSetValueNotSet = null;
            UpdateVisual();
        }
    }

    /// <summary>
    /// Brief description of the icon that is used on the screen to display devices of its kind.
    /// </summary>
    [Editor(typeof(IconSelectorEditor), typeof(IconSelectorEditor))]
    public string? IconNameSet
    {
        get => _iconNameSet;
        set
        {
            SetProperty(ref _iconNameSet, value);
            _iconSetValueSet = null;
            UpdateVisual();
        }
    }

    /// <summary>
    /// Defines the background colors.
    /// </summary>
    /// <returns>The <c>Color</c> if the entity is not set.</returns>
    public Color BackgroundColorNotSet
    {
        get => _backgroundColorNotSet;
        set
        {
            SetProperty(ref _backgroundColorNotSet, value);
            UpdateVisual();
            // The foreground is derived from the background, so bindings to it must refresh too.
            OnPropertyChanged("ForegroundColor");
        }
    }

    /// <summary>
    /// Defines the background colors.
    /// </summary>
    /// <returns>The <c>Color</c> if the entity is set.</returns>
    public Color BackgroundColorSet
    {
        get => _backgroundColorSet;
        set
        {
            SetProperty(ref _backgroundColorSet, value);
            UpdateVisual();
            OnPropertyChanged("ForegroundColor");
        }
    }

    /// <summary>
    /// Gets or set the <c>StateNameNotSet </c> which correspond to the name of the state to display 
    /// when a state does not apply on this entity.
    /// </summary>
    public string? StateNameNotSet
    {
        get => _stateNameNotSet;
        set
        {
            SetProperty(ref _stateNameNotSet, value);
            UpdateVisual();
            OnPropertyChanged("ForegroundColor");
        }
    }

    /// <summary>
    /// Gets or set the <c>StateNameSet</c> which correspond to the name of the state to display 
    /// when a state does apply on this entity.
    /// </summary>
    public string? StateNameSet
    {
        get => _stateNameSet;
        set
        {
            SetProperty(ref _stateNameSet, value);
            UpdateVisual();
            OnPropertyChanged("ForegroundColor");
        }
    }

    /// <summary>
    /// Gets the <c>ImageSource</c> that depends on the visual state.
    /// </summary>
    public override ImageSource? ImageSource
    {
        get
        { 
            // A missing icon for the current state falls back to the base image, not to the other
            // state's icon.
            if (_valueIsSet) 
            {
                return _iconSetValueSet != null ? _iconSetValueSet.GetImageSource(IconWidth, !IsDarkBackground) : base.ImageSource;
            }
            else
            {
                return _iconSetValueNotSet != null ? _iconSetValueNotSet.GetImageSource(IconWidth, !IsDarkBackground) : base.ImageSource;
            }
        }
    }

    /// <summary>
    /// Gets the background colour of the state that UpdateVisual found, else the base colour.
    /// </summary>
    public override Color BackgroundColor => _backgroundColorOverride ?? base.BackgroundColor;

    /// <summary>
    /// Gets the base tooltip, the name of the state that applies and the time of its last change when known.
    /// </summary>
    public override string ToolTipMapItem => base.ToolTipMapItem + Environment.NewLine + (_valueIsSet ? StateNameSet : StateNameNotSet)
        + (_dateLastChange.HasValue ? Environment.NewLine + _dateLastChange.Value.LocalDateTime : string.Empty);

    /// <summary>
    /// Saves the current properties as application default.
    /// </summary>
    public override void SavePropertiesAsDefault()
    {
        base.SavePropertiesAsDefault();
        // These are stored per element TypeId. The constructor reads them back for new items of
        // the same type.
        DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(BackgroundColorNotSet), BackgroundColorNotSet);
        DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(BackgroundColorSet), BackgroundColorSet);
        DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(IconNameNotSet), IconNameNotSet);
        DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(IconNameSet), IconNameSet);
        DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(StateNameNotSet), StateNameNotSet);
        DefaultPropertiesManager.SetDefault(MapElement.TypeId, nameof(StateNameSet), StateNameSet);
    }

    /// <summary>
    /// Creates the PropertyDefinitions for the entity.
    /// </summary>
    /// <returns>The new property definition collection.</returns>
    protected override PropertyDefinitionCollection CreatePropertyDefinitions()
    {
        var propertyDefinitionCollection = base.CreatePropertyDefinitions();
        // Added rows are numbered after the base rows. With 5 base definitions, the first one
        // added here gets DisplayOrder 6.
        var propertyDefinitionDisplayOrder = propertyDefinitionCollection.Count + 1;

        _ = propertyDefinitionCollection.Add(new PropertyDefinition
        {
            TargetProperties = new List<string> { nameof(IconNameNotSet) },
            DisplayName = MapView.Core.Desktop.Properties.Resources.Property_IconName,
            DisplayOrder = propertyDefinitionDisplayOrder++
        });

        return propertyDefinitionCollection;
    }

    /// <summary>
    /// Gets the serialized properties defined on the <c>ViewModel</c>.
    /// </summary>
    /// <returns>The dictionary of serialized properties.</returns>
    public override IDictionary<string, string> GetProperties()
    {
        var properties = base.GetProperties();
        // Add throws if the base already wrote the same key, so these names must not clash with
        // base property names.
        properties.Add(nameof(IconNameNotSet), IconNameNotSet);
        properties.Add(nameof(IconNameSet), IconNameSet);
        // Colors are written as Color.ToString() text, which PropertiesHelper.GetColor parses back
        // in SetProperties.
        properties.Add(nameof(BackgroundColorSet), BackgroundColorSet.ToString());
        properties.Add(nameof(BackgroundColorNotSet), BackgroundColorNotSet.ToString());
        properties.Add(nameof(StateNameNotSet), StateNameNotSet);
        properties.Add(nameof(StateNameSet), StateNameSet);
        return properties;
    }

    /// <summary>
    /// Sets the specified serialized properties on the <c>ViewModel</c>.
    /// </summary>
    /// <param name="properties">The dictionary of serialized properties.</param>
    public override void SetProperties(IDictionary<string, string> properties)
    {
        // Only keys that are present are applied, so older saved data keeps the values already
        // loaded from defaults. Each assignment triggers its own UpdateVisual.
        base.SetProperties(properties);

        if (properties.ContainsKey(nameof(IconNameNotSet)))
        {
            IconNameNotSet = properties[nameof(IconNameNotSet)];
        }

        if (properties.ContainsKey(nameof(IconNameSet)))
        {
            IconNameSet = properties[nameof(IconNameSet)];
        }
        
        if (properties.ContainsKey(nameof(BackgroundColorSet)))
        {
            // BackgroundDefault is used when the stored text cannot be turned into a colour.
            BackgroundColorSet = MapView.Core.Desktop.ViewModels.PropertiesHelper.GetColor(properties, nameof(BackgroundColorSet), BackgroundDefault);
        }

        if (properties.ContainsKey(nameof(BackgroundColorNotSet)))
        {
            BackgroundColorNotSet = MapView.Core.Desktop.ViewModels.PropertiesHelper.GetColor(properties, nameof(BackgroundColorNotSet), BackgroundDefault);
        }

        if (properties.ContainsKey(nameof(StateNameNotSet)))
        {
            StateNameNotSet = properties[nameof(StateNameNotSet)];
        }

        if (properties.ContainsKey(nameof(StateNameSet)))
        {
            StateNameSet = properties[nameof(StateNameSet)];
        }
    }

    /// <summary>
    /// Updates the visual from the intrusion point state of the map element.
    /// </summary>
    protected override async void UpdateVisual()
    {
        // This method is async void, so callers cannot await it and exceptions after the await are
        // not returned to them. Resetting the fields before the await means a read during the wait
        // sees no override and no change date.
        base.UpdateVisual();
        _backgroundColorOverride = null;     
        _dateLastChange = null;
        var stateModel = await _statesRepository.GetAsync(MapElement.Id);
        // Only the visual keyed "INTRUSION_POINT" drives this item. Visuals for other state keys
        // on the same element are ignored.
        var intrusionPointVisual = stateModel?.StateVisuals.FirstOrDefault(v => v.Specification.Descriptor.StateKey == "INTRUSION_POINT");

        if (intrusionPointVisual != null)
        {
            _dateLastChange = intrusionPointVisual.LastChanged;
        }
        
        _valueIsSet = intrusionPointVisual?.Specification.Descriptor.StateValue == "NORMAL";

        // Icons are loaded lazily and cached until the matching name setter clears them.
        if (_iconSetValueSet == null && !string.IsNullOrEmpty(IconNameSet))
        {
            // Load the select icon using the provided file path
            _iconSetValueSet = new IconSet(LoadImage(GetUriByIconNameAndSize(IconNameSet!, IconSize)));
        }

        if (_iconSetValueNotSet == null && !string.IsNullOrEmpty(IconNameNotSet))
        {
            // Load the select icon using the provided file path
            _iconSetValueNotSet = new IconSet(LoadImage(GetUriByIconNameAndSize(IconNameNotSet!, IconSize)));
        }

        // This must be set before the notifications below, so bindings read the colour for the new
        // state.
        _backgroundColorOverride = _valueIsSet ? BackgroundColorSet : BackgroundColorNotSet;

        OnPropertyChanged(nameof(ImageSource));
        OnPropertyChanged(nameof(BackgroundColor));
        OnPropertyChanged(nameof(ToolTipMapItem));
    }

    /// <summary>
    /// Loads the image for the specified uri.
    /// </summary>
    /// <param name="uri">Path of the uri for image.</param>
    /// <returns>An instance of type <see cref="BitmapImage"/>.</returns>
    private BitmapImage LoadImage(Uri uri)
    {
        try
        {
            // The pack URI is resolved when the image is created, so a missing asset fails here
            // and is caught.
            return new BitmapImage(uri);
        }
        catch
        {
            _logger.Warning($"Loading image from uri {uri} failed, using 'State_Unknown'");
            // The fallback always uses the Medium "Unknown" asset, whatever IconSize the item has.
            return new BitmapImage(GetUriByIconNameAndSize("Unknown", IconSize.Medium));
        }
    }

    public static string AssetsUriPrefix => "pack://application:,,,/Ixdalin.MapViewer.Intrusion;component/Assets/";

    internal static Uri GetUriByIconNameAndSize(string iconName, IconSize iconSize)
    {
        if (string.IsNullOrEmpty(iconName))
        {
            // Empty names are rejected here because they would build a URI like
            // "…/Assets/_32.png".
            throw new ArgumentNullException(nameof(iconName));
        }

        // Small maps to the _24 suffix, Medium to _32, and any other size to _48. For example,
        // "icons/Door" with Small gives AssetsUriPrefix + "Door_24.png".
        return iconSize switch
        {
            IconSize.Small => new Uri(AssetsUriPrefix + RemovePath(iconName) + "_24.png"),
            IconSize.Medium => new Uri(AssetsUriPrefix + RemovePath(iconName) + "_32.png"),
            _ => new Uri(AssetsUriPrefix + RemovePath(iconName) + "_48.png"),
        };
    }

    private static string RemovePath(string uri)
    {
        // Only the part after the last '/' is kept, so "a/b/Door" becomes "Door". A name with no
        // '/' is returned as it is.
        var i = string.IsNullOrEmpty(uri) ? -1 : uri.LastIndexOf("/", StringComparison.Ordinal);
        if (i < 0)
        {
            return uri;
        }

        return uri.Substring(i + 1);
    }
}
