using System;
using System.Threading.Tasks;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapView.Core.Policies;
using Serilog;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    ///     Provides critical information to the core application for responding to messages.
    /// </summary>
    public class IntrusionModuleContext
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Creates a context instance.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="options">Initial options.</param>
        public IntrusionModuleContext(ILogger logger, IntrusionModuleOptions options)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }
        
        /// <summary>
        /// The same instance is kept for the context's lifetime; InitializeAsync overwrites its
        /// values in place.
        /// </summary>
        public IntrusionModuleOptions Options { get; }

        /// <summary>
        /// The current policy instance
        /// </summary>
        /// <remarks>
        /// This field will only be present after the InitializeAsync method has been called on the module.
        /// </remarks>
        public IMapViewPolicy? Policy { get; private set; }

        /// <summary>
        /// Instance of the version repository.
        /// </summary>
        /// <remarks>
        /// This field will only be present after the InitializeAsync method has been called on the module.
        /// </remarks>
        public IVersionRepository? VersionRepository { get; set; }

        /// <summary>
        /// The session provider instance.
        /// </summary>
        public ISessionProvider? SessionProvider { get; private set; }

        /// <summary>
        /// The dialog service instance.
        /// </summary>
        public IDialogService? DialogService { get; private set; }

        /// <summary>
        /// The instance of the notification proxy.
        /// </summary>
        public INotificationProxy? NotificationProxy { get; set; }

        /// <summary>
        /// Initializes a context instance.
        /// </summary>
        /// <param name="provider">The option provider.</param>
        /// <param name="policy">The policy.</param>
        /// <param name="versionRepository">The version repository.</param>
        /// <param name="sessionProvider">The session provider.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="notificationProxy">The notification proxy.</param>
        public Task<bool> InitializeAsync(
            IModuleOptionsProvider provider, 
            IMapViewPolicy policy, 
            IVersionRepository versionRepository,
            ISessionProvider sessionProvider, 
            IDialogService dialogService, 
            INotificationProxy notificationProxy)
        {
            // Stored option values override the initial options only when non-empty, so an empty
            // stored value keeps the value passed to the constructor.
            var userName = provider.GetOptionValue("User name");
            if (!string.IsNullOrEmpty(userName)) Options.UserName = userName;

            var authority = provider.GetOptionValue("Authority address");
            if (!string.IsNullOrEmpty(authority)) Options.Authority = authority;

            // These references are null until this method runs; callers such as the event and area
            // providers read them afterwards.
            Policy = policy;
            VersionRepository = versionRepository;
            SessionProvider = sessionProvider;
            DialogService = dialogService;
            NotificationProxy = notificationProxy;

            // Completes synchronously and always reports success.
            return Task.FromResult(true);
        }
    }
}
