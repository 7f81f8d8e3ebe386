/*
 * View model for an intrusion panel placed on a map, built on the device map item base. Its
 * overrides for saving defaults, property definitions, and getting and setting properties all hand
 * straight to the base class. The tooltip override always returns an empty string.
 */
using System;
using System.Collections.Generic;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapView.Core.Policies;
using Ixdalin.MapView.Core.SceneNodes;
using Serilog;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace Ixdalin.MapViewer.Intrusion.ViewModels
{
    public class IntPanelMapItemViewModel : DeviceMapItemViewModel
    {
        /// <summary>
        /// WPF pack URI prefix for resources in this assembly's Assets folder; appending a file
        /// name addresses one asset.
        /// </summary>
        public static string AssetsUriPrefix => "pack://application:,,,/Ixdalin.MapViewer.Intrusion;component/Assets/";

        private static readonly Serilog.ILogger _logger = Log.ForContext<IntPanelMapItemViewModel>();
        private readonly IStatesRepository _statesRepository;

        /// <summary>
        /// The scene node is passed on with an as cast, so a node that is not a MapElement reaches
        /// the base constructor as null. The states repository is required and checked below.
        /// </summary>
        public IntPanelMapItemViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, IStatesRepository statesRepository, IMapViewPolicy policy,
         MapRenderContext? renderContext, ISceneNode? mapElement) : base(sceneNodeVisualRepository, policy, renderContext, mapElement as MapElement)
        {
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));
        }

        public override void SavePropertiesAsDefault()
        {
            base.SavePropertiesAsDefault();
        }

        public override string ToolTipMapItem => string.Empty;

        #region Property Editor

        protected override PropertyDefinitionCollection CreatePropertyDefinitions()
        {
            return base.CreatePropertyDefinitions();
        }

        public override IDictionary<string, string> GetProperties()
        {
            return base.GetProperties();
        }

        public override void SetProperties(IDictionary<string, string> properties)
        {
            base.SetProperties(properties);
        }
        #endregion

    }
}
