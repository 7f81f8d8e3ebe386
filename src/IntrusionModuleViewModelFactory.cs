/*
 * Chooses the map view model for a scene node by its device family. Panels and points each get
 * their own view model built with the shared states repository. Any other family yields a
 * completed task with null.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.ViewModels;
using Ixdalin.MapView.Core.Policies;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Intrusion.ViewModels;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Provides factory methods for Intrusion view models.
    /// </summary>
    internal class IntrusionModuleViewModelFactory : IModuleViewModelFactory
    {
        private readonly States.StatesRepository _statesRepository;

        /// <summary>
        /// Constructor.
        /// </summary>
        public IntrusionModuleViewModelFactory(States.StatesRepository statesRepository)
        {
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));
        }

        /// <inheritdoc />
        public Task<BaseEditorViewModel> CreateMapViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, ISceneNode sceneNode, MapRenderContext renderContext, IMapViewPolicy policy)
        {
            // A null node throws rather than yielding null.
            if (sceneNode == null)
            {
                throw new ArgumentNullException(nameof(sceneNode));
            }


            if (sceneNode.DeviceFamily == IntrusionConstants.PanelDeviceFamilyId)
            {
                return Task.FromResult<BaseEditorViewModel>(new IntPanelMapItemViewModel(sceneNodeVisualRepository, _statesRepository, policy, renderContext, sceneNode));
            }

            else if (sceneNode.DeviceFamily == IntrusionConstants.PointDeviceFamilyId)
            {
                return Task.FromResult<BaseEditorViewModel>(new IntrusionPointMapItemViewModel(sceneNodeVisualRepository, _statesRepository, policy, renderContext, sceneNode));
            }

            else
            {
                // Areas and any unlisted family end here; callers get null, not an exception.
                return Task.FromResult<BaseEditorViewModel>(null);
            }
        }
    }
}
