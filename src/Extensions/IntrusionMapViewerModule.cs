/*
 * Supplies the intrusion-point module to the map viewer, building its providers in the constructor
 * and activating them in InitializeAsync. One context and one cache are created up front and
 * handed to the providers built on them. InitializeAsync stores the host services, creates the
 * command provider and initializes the context. It then initializes the states repository, the
 * visual provider and the areas provider, in that order. RefreshAsync reuses the stored services
 * to refresh the cache, re-initialize the context and refresh the states. TerminateAsync shuts
 * down the areas, visual and states providers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Events;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapView.Core.Policies;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapView.Core.Utilities;
using Ixdalin.MapViewer.Intrusion.Caching;
using Ixdalin.MapViewer.Intrusion.States;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion.Extensions
{
    public class IntrusionMapViewerModule : IMapViewerModule
    {
        private readonly IntrusionModuleContext _context;

        private readonly IntrusionCache _intrusionCache;

        private readonly StatesRepository _statesRepository;

        private readonly IntrusionVisualProvider _sceneNodeVisualProvider;

        private readonly IntrusionEventsProvider _eventsProvider;

        private IntrusionAreasProvider _areasProvider;

        /// <summary>
        /// Host services captured in InitializeAsync so that RefreshAsync can re-initialize the
        /// context with the same arguments. They are null before InitializeAsync.
        /// </summary>
        private IModuleOptionsProvider _optionsProvider;
        private IMapViewPolicy _policy;
        private IVersionRepository _versionRepository;
        private ISessionProvider _sessionProvider;
        private IDialogService _dialogService;
        private INotificationProxy _notificationProxy;

        public Guid ModuleId { get;  } = IntrusionConstants.ModuleGuid;

        public string ModuleName { get; } = IntrusionConstants.ModuleName;

        public IEnumerable<OptionDefinition> ModuleOptions { get; } = IntrusionModuleOptions.GetOptionDefinitions();

        public IntrusionMapViewerModule(ILogger logger)
        {
            // Construction order matters: the cache needs the context, and the states repository
            // needs the cache and the metadata provider. The visual provider and the view model
            // factory both need the states repository.
            this._context = new IntrusionModuleContext(logger, new IntrusionModuleOptions());
            this._intrusionCache = new IntrusionCache(this._context);
            this.SceneNodeProvider = new IntrusionElementProvider(this._context, this._intrusionCache);
            var stateVisualMetadataProvider = new StateVisualMetadataProvider(this._intrusionCache);
            this._statesRepository = new StatesRepository(this._context, stateVisualMetadataProvider, this._intrusionCache);
            // The single visual processor applies state visuals taken from the states repository.
            var visualProcessors = new ISceneNodeVisualProcessor[] { new Ixdalin.MapView.Core.Desktop.States.StateVisualProcessor(this._statesRepository) };
            var iconSetProvider = new IntrusionIconSetProvider(this._intrusionCache);
            this._sceneNodeVisualProvider = new IntrusionVisualProvider(this._intrusionCache, this._statesRepository, iconSetProvider, visualProcessors);
            this.SceneNodeViewModelFactory = new IntrusionModuleViewModelFactory(this._statesRepository);
            this.CommandBroker = new IntrusionCommandBroker(this._context);
            this._eventsProvider = new IntrusionEventsProvider(this._context);
        }

        public ISceneNodeProvider SceneNodeProvider { get; }

        public ISceneNodeVisualProvider SceneNodeVisualProvider => _sceneNodeVisualProvider;

        public IModuleViewModelFactory SceneNodeViewModelFactory { get; }

        /// <summary>
        /// Null until InitializeAsync, because the command provider needs the session provider
        /// passed there.
        /// </summary>
        public ICommandProvider CommandProvider { get; private set; }

        public ICommandBroker CommandBroker { get; }

        public IEventsProvider EventsProvider => this._eventsProvider;

        /// <summary>
        /// This module offers no access areas.
        /// </summary>
        public Ixdalin.MapView.Core.Areas.IAccessAreasProvider AccessAreasProvider { get { return null; } }

        /// <summary>
        /// Null until InitializeAsync creates the areas provider.
        /// </summary>
        public Ixdalin.MapView.Core.Areas.IIntrusionAreasProvider IntrusionAreasProvider => _areasProvider;

        public async Task<bool> InitializeAsync(IModuleOptionsProvider optionsProvider, IMapViewPolicy policy, IVersionRepository versionRepository, ISessionProvider sessionProvider, IDialogService dialogService, INotificationProxy notificationProxy)
        {
            this._optionsProvider = optionsProvider;
            this._policy = policy;
            this._versionRepository = versionRepository;
            this._sessionProvider = sessionProvider;
            this._dialogService = dialogService;
            this._notificationProxy = notificationProxy;

            this.CommandProvider = new IntrusionCommandProvider(this._sessionProvider, this._intrusionCache);
            // The context's result is what InitializeAsync returns, but the remaining
            // initialization runs even when that result is false.
            var initialized = await this._context.InitializeAsync(optionsProvider, policy, versionRepository, sessionProvider, dialogService, notificationProxy);

            await this._statesRepository.InitializeAsync();
            await this._sceneNodeVisualProvider.InitializeAsync();


            // Created only on the first InitializeAsync, so repeated calls reuse the same areas
            // provider and only initialize it again.
            if (this._areasProvider == null)
            {
                this._areasProvider = new IntrusionAreasProvider(_context, this._intrusionCache, this._statesRepository);
            }

            await this._areasProvider.InitializeAsync();

            return initialized;
        }

        public async Task RefreshAsync()
        {
            // Requires an earlier InitializeAsync, since the stored host services are passed to
            // the context again. The context's result is discarded here.
            await this._intrusionCache.RefreshCacheAsync();
            await this._context.InitializeAsync(this._optionsProvider, this._policy, this._versionRepository, this._sessionProvider, this._dialogService, this._notificationProxy);
            await this._statesRepository.RefreshAsync();
        }

        public async Task TerminateAsync()
        {
            // The areas provider exists only after InitializeAsync, so terminating before
            // initialization skips it. The visual provider and states repository are terminated in
            // either case.
            if (this._areasProvider != null)
                await this._areasProvider.TerminateAsync();
            await this._sceneNodeVisualProvider.TerminateAsync();
            await this._statesRepository.TerminateAsync();
        }
    }
}
