/*
 * Lets the user pick a point icon in a property grid from a fixed list shown in a popup, and
 * writes the chosen icon name back to the edited property. ResolveEditor binds the Value
 * dependency property to the property item, stores the point view model and subscribes to its
 * PropertyChanged event. Picking an entry through SelectedIcon sets Value and one of the view
 * model's state names. ImageSource builds the preview from Value through ValueUriPath and inverts
 * it when the icon background is light. Background changes on the view model re-raise change
 * notifications so the preview refreshes. ResolveEditor must run before SelectedIcon gets a
 * non-null value, because the setter writes to the stored view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixdalin.MapView.Core.Annotations;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.Common;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapViewer.Intrusion.ViewModels;
using Serilog;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapViewer.Intrusion.Properties;
using Resources = Ixdalin.MapView.Core.Desktop.Properties.Resources;

namespace Ixdalin.MapViewer.Intrusion.Editors
{
    /// <summary>
    /// Editor for icons.
    /// </summary>
    /// <remarks>
    /// Used to select an icon for points in the form of a dropdown with icon images.
    /// </remarks>
    /// <see cref="IconSelectorEditorActivator"/>
    public partial class IconSelectorEditor : System.Windows.Controls.UserControl, ITypeEditor, INotifyPropertyChanged
    {
        private static readonly ILogger _logger = Log.ForContext<IconSelectorEditor>();

        /// <summary>
        /// Dependency property of selected icon file.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(IconSelectorEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


        /// <summary>
        /// One dropdown entry. Name is the resource name passed to LoadImage, and Uri and
        /// ImageSource point to the loaded image or to the Unknown fallback. DefaultStateName is
        /// written to the view model when the entry is selected.
        /// </summary>
        public class IconItem
        {
            public string Name { get; set; }

            public ImageSource ImageSource { get; set; }

            public Uri Uri { get; set; }

            public string DefaultStateName { get; set; }
        }

        /// <summary>
        /// Set by ResolveEditor from the property item's instance and null until then, in which
        /// case IconBackgroundColor falls back to the default background.
        /// </summary>
        private IntrusionPointMapItemViewModel _viewModel;

        // Set when this editor is used for IconNameNotSet
        private bool _isIconNameNotSet;

        /// <summary>
        /// List of icons from resource dictionary.
        /// </summary>
        private readonly List<IconItem> _imageList;

        /// <summary>
        /// Backing field for SelectedIcon, assigned only through that setter, so changes to Value
        /// that arrive through the binding do not update it.
        /// </summary>
        private IconItem _selectedItem;

        /// <summary>
        /// Initializes a new instance of the <see cref="IconSelectorEditor"/> class.
        /// </summary>
        public IconSelectorEditor()
        {
            InitializeComponent();

            // Built once per editor from six fixed icon names. LoadImage substitutes the Unknown
            // icon for any name that fails to load, so the list always has six entries.
            _imageList = new List<IconItem>
            {
                // Entities
                LoadImage("Point_PIRIdle"),
                LoadImage("Point_PanicSwitchIdle"),
                LoadImage("Point_SwitchOpen"),
                LoadImage("Point_SmokeDetectorIdle"),
                LoadImage("Point_PushButtonIdle"),
                LoadImage("Point_WindowClosed")
            };
            // The popup's bindings resolve against this editor instance rather than against the
            // property item.
            IconSelectorPopup.DataContext = this;
        }

        public IEnumerable<IconItem> IconList => _imageList;

        public IconItem SelectedIcon
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                if (_selectedItem != null)
                {
                    // Value receives only the text after the last '/': a Name of
                    // "icons/Point_PIRIdle" becomes "Point_PIRIdle", and a name without '/' is
                    // kept as is. The binding then pushes the result to the edited property.
                    Value = RemovePath(_selectedItem.Name);
                    // Decides which state name on the view model receives the icon's default state
                    // name. After ResolveEditor this flag is always true.
                    if (_isIconNameNotSet)
                        _viewModel.StateNameNotSet = _selectedItem.DefaultStateName;
                    else
                        _viewModel.StateNameSet = _selectedItem.DefaultStateName;
                }
                else
                {
                    // Clearing the selection stores an empty string, which ValueUriPath maps to
                    // the invisible icon.
                    Value = string.Empty;
                }
                OnPropertyChanged();
                // ImageSource is computed from Value, so it is announced again whenever the
                // selection changes.
                OnPropertyChanged(nameof(ImageSource));
            }
        }

        /// <summary>
        /// Selected icon file name, or empty if none is selected.
        /// </summary>
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Resource name of value-icon.
        /// </summary>
        public string ValueUriPath
        {
            get
            {
                // An empty or null Value maps to InvisibleIcon. For example, Value
                // "Point_SwitchOpen" gives the assets prefix followed by
                // "Point_SwitchOpen_32.png".
                string iconName = string.IsNullOrEmpty(Value) ? "InvisibleIcon" : Value;
                return IntrusionPointMapItemViewModel.AssetsUriPrefix + iconName + "_32.png";
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                var imageSourceConverter = new ImageSourceConverter();
                ImageSource imageSource = null;
                try
                {
                    // If conversion fails, for example because the resource is missing, the error
                    // is logged and the getter returns null instead of throwing into the binding.
                    imageSource = (ImageSource)imageSourceConverter.ConvertFromString(ValueUriPath);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Could not load image from " + ValueUriPath);
                    return null;
                }

                // Invert the icons on light backgrounds
                if (!IconBackgroundColor.IsDark())
                {
                    // Inversion works on the BitmapSource form of the converted image and yields
                    // the image that is displayed against the light background.
                    imageSource = ((BitmapSource)imageSource).Invert();
                }
                return imageSource;
            }
        }

        public System.Windows.Media.Color IconBackgroundColor
        {
            get
            {
                // Before ResolveEditor there is no view model, so the shared default background is
                // used.
                if (_viewModel == null)
                    return MapItemViewModel.BackgroundDefault;
                return _isIconNameNotSet ? _viewModel.BackgroundColorNotSet : _viewModel.BackgroundColorSet;
            }
        }

        #region ITypeEditor Members

        /// <summary>
        /// Wires the editor to one property-grid row. The Value binding is one-way for read-only
        /// properties and two-way otherwise. The instance must be an IntrusionPointMapItemViewModel
        /// editing IconNameNotSet, otherwise InvalidOperationException is thrown. The binding is
        /// already set when these checks run.
        /// </summary>
        FrameworkElement ITypeEditor.ResolveEditor(PropertyItem propertyItem)
        {
            var binding = new Binding("Value")
            {
                Source = propertyItem,
                Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay
            };
            BindingOperations.SetBinding(this, ValueProperty, binding);
            _viewModel = propertyItem.Instance as IntrusionPointMapItemViewModel;
            if (_viewModel == null)
                throw new InvalidOperationException($"Editor may only be used on {nameof(IntrusionPointMapItemViewModel)}");

            // Only IconNameNotSet is accepted, so _isIconNameNotSet is always true after this check.
            if (propertyItem.PropertyName != "IconNameNotSet")
                throw new InvalidOperationException("Property not supported: " + propertyItem.PropertyName);
            _isIconNameNotSet = propertyItem.PropertyName == "IconNameNotSet";

            // Keeps the preview in step with the background colors. The handler removes this
            // subscription when editing ends.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;

            return this;
        }

        private void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Either background change can alter IconBackgroundColor, and with it whether
            // ImageSource is inverted.
            if (e.PropertyName == "BackgroundColorNotSet" || e.PropertyName == "BackgroundColorSet")
            {
                OnPropertyChanged(nameof(IconBackgroundColor));
                OnPropertyChanged(nameof(ImageSource));
            }

            // Host model doesn't know that we are searching for points/states to use, so make sure we don't have an opened handle when we don't need it anymore
            if (_viewModel != null && e.PropertyName == "InEditMode" && !_viewModel.InEditMode)
            {
                // Unsubscribes once the view model leaves edit mode. A later ResolveEditor call
                // subscribes again.
                _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// PropertyChanged event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChangedEvent.
        /// </summary>
        /// <param name="propertyName">
        /// Name of property that changes.
        /// </param>
        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds an IconItem from the medium-size URI for the resource name. If BitmapFrame.Create
        /// throws, the embedded Unknown bitmap and the Unknown URI are used, while Name keeps the
        /// requested resource name. An empty defaultStateName makes the resource name the default
        /// state name.
        /// </summary>
        private static IconItem LoadImage(string resourceName, string defaultStateName = "")
        {
            var uri = IntrusionPointMapItemViewModel.GetUriByIconNameAndSize(resourceName, IconSize.Medium);
            ImageSource image;
            try
            {
                image = BitmapFrame.Create(uri);
            }
            catch (Exception)
            {
                _logger.Warning($"Could not load image {uri}, using icon 'State_Unknown' instead");
                image = IconSet.BitmapToImageSource(Ixdalin.MapView.Core.Desktop.Properties.Resources.Unknown_32);
                uri = IntrusionPointMapItemViewModel.GetUriByIconNameAndSize("Unknown", IconSize.Medium);
            }
            return new IconItem {
                Name = resourceName,
                ImageSource = image,
                Uri = uri,
                DefaultStateName = string.IsNullOrEmpty(defaultStateName) ? resourceName : defaultStateName
            };
        }

        #endregion

        private static string RemovePath(string uri)
        {
            // An ordinal LastIndexOf finds the final '/'. Null or empty input gives -1 and is
            // returned unchanged.
            int index = string.IsNullOrEmpty(uri) ? -1 : uri.LastIndexOf("/", StringComparison.Ordinal);
            if (index >= 0)
                return uri.Substring(index + 1);
            return uri;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup, so a second click closes it.
            IconSelectorPopup.IsOpen = !IconSelectorPopup.IsOpen;
        }

        private void ListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Any selection change closes the popup.
            IconSelectorPopup.IsOpen = false;
        }

        private void NoIcon_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Choosing no icon clears Value through the SelectedIcon setter and leaves the view
            // model's state names as they were.
            SelectedIcon = null;
            IconSelectorPopup.IsOpen = false;
        }
    }
}
