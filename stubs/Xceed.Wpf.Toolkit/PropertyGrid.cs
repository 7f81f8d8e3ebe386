// Stand-in for the PropertyGrid types of Extended.Wpf.Toolkit (Xceed) that the module uses.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>A row of the property grid for the named properties.</summary>
    public class PropertyDefinition
    {
        public IList? TargetProperties { get; set; }
        public string? DisplayName { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class PropertyDefinitionCollection : Collection<PropertyDefinition>
    {
        /// <summary>Adds the definition and returns its index.</summary>
        public new int Add(PropertyDefinition item)
        {
            base.Add(item);
            return Count - 1;
        }
    }

    /// <summary>The property of an object that an editor edits.</summary>
    public class PropertyItem
    {
        public object? Instance { get; set; }
        public string? PropertyName { get; set; }
        public bool IsReadOnly { get; set; }
        public object? Value { get; set; }
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }
}
