/*
 * Relays map command requests to the intrusion web service through the current session's MapView
 * client and converts each reply into the core CommandResult type. The single and bulk paths run
 * the same steps in the same order. They validate the arguments, require a current session, and
 * copy the optional core context into a client context. They then call the client and map the
 * reply. Bad input or no session gives a failed result with code 400, a null reply gives 501, and
 * a cancellation gives a null result; other exceptions reach the caller.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop.Authorization;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Provides a command broker for intrusion commands, relaying command calls to this module's web service.
    /// </summary>
    public class IntrusionCommandBroker : ICommandBroker
    {
        private readonly Serilog.ILogger _logger;
        private readonly IntrusionModuleContext _context;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="context"></param>
        public IntrusionCommandBroker(IntrusionModuleContext context)
        {
            _logger = Log.ForContext<IntrusionCommandBroker>();

            // A null context throws here, so later calls read _context.SessionProvider without a
            // check.
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <inheritdoc />
        public Task<CommandResult> ExecuteAsync(string commandId, string elementId)
            => ExecuteAsync(commandId, elementId, null);

        /// <inheritdoc />
        public async Task<CommandResult> ExecuteAsync(string commandId, string elementId, CommandContext context)
        {
            // Empty strings count as missing: a commandId with an empty elementId returns code 400
            // without calling the service.
            if (string.IsNullOrEmpty(commandId) || string.IsNullOrEmpty(elementId))
            {
                return new CommandResult
                {
                    Success = false,
                    Error = new Error(400, "Incomplete parameter."),
                };
            }

            // The session is checked through the static Session.Current, while the client below
            // comes from the module context's session provider.
            if (Session.Current == null)
            {
                return new CommandResult
                {
                    Success = false,
                    Error = new Error(400, "No session"),
                };
            }

            try
            {
                var client = _context.SessionProvider.GetCurrentSession().MapViewClient;

                // With no caller context an empty client context is sent, so the service always
                // receives a context object.
                var ctx = context != null ? AsIntrusionCommandContext(context) : new Ixdalin.MapView.Client.Models.CommandContext();

                var commandResult = await client.Commands.ExecuteAsync(commandId, elementId, null, ctx);

                if (commandResult != null)
                {
                    // Logs "OK" whenever the reply has no error or its error has no message,
                    // regardless of Success.
                    _logger.Debug("Command " + commandId + " executed for " + elementId + ", response=" + (commandResult.Error?.Message ?? "OK"));

                    return AsCommandResult(commandResult);
                }
                else
                {
                    return new CommandResult
                    {
                        Success = false,
                        Error = new Error(501, "Not implemented")
                    };
                }

            }
            catch (TaskCanceledException)
            {
                _logger.Warning("Task was canceled, but will be ignored for now.");

                // The task completes with a null CommandResult, so callers must handle null as
                // well as failed results.
                return null;
            }
        }



        /// <inheritdoc />
        public Task<CommandResult> ExecuteBulkAsync(string commandId, string[] elementIds, CommandContext context)
        {
            // Every element id is checked: ["a", ""] fails with 400, while an empty array passes
            // and is sent with no ids.
            if (string.IsNullOrEmpty(commandId) || elementIds == null || elementIds.Any(e => string.IsNullOrEmpty(e)))
            {
                return Task.FromResult(new CommandResult
                {
                    Success = false,
                    Error = new Error(400, "Incomplete parameter."),
                });
            }

            if (Session.Current == null)
            {
                return Task.FromResult(new CommandResult
                {
                    Success = false,
                    Error = new Error(400, "No session"),
                });
            }

            try
            {
                var client = _context.SessionProvider.GetCurrentSession().MapViewClient;

                var commandCtx = context != null ? AsIntrusionCommandContext(context) : new Ixdalin.MapView.Client.Models.CommandContext();
                // Only the Parameters of the converted context go into the bulk context, next to
                // the element id array.
                var bulkCtx = new Ixdalin.MapView.Client.Models.BulkCommandContext(elementIds, commandCtx.Parameters);

                // This call is synchronous and blocks the caller; its result is wrapped in an
                // already completed task.
                var commandResult = client.Commands.ExecuteBulk(commandId, null, bulkCtx);

                if (commandResult != null)
                {
                    _logger.Debug($"Command {commandId} executed for {elementIds.Length} elements, response={commandResult.Error?.Message ?? "OK"}");

                    return Task.FromResult(AsCommandResult(commandResult));
                }
                else
                {
                    return Task.FromResult(new CommandResult
                    {
                        Success = false,
                        Error = new Error(501, "Not implemented")
                    });
                }
            }
            catch (TaskCanceledException)
            {
                _logger.Warning("Task was canceled, but will be ignored for now.");

                return Task.FromResult<CommandResult>(null);
            }
        }

        /// <summary>
        /// Copies the core parameters into a new dictionary so the client context does not share
        /// the caller's collection; null Parameters give an empty dictionary.
        /// </summary>
        private Ixdalin.MapView.Client.Models.CommandContext AsIntrusionCommandContext(CommandContext commandContext)
        {
            var parameters = new Dictionary<string, string>();
            if (commandContext.Parameters != null)
            {
                foreach (var kvp in commandContext.Parameters)
                {
                    // Add throws on a repeated key.
                    parameters.Add(kvp.Key, kvp.Value);
                }
            }

            return new Ixdalin.MapView.Client.Models.CommandContext
            {
                Parameters = parameters,
            };
        }

        /// <summary>
        /// Maps the reply field by field; a null Error stays null, otherwise its code and message
        /// are kept.
        /// </summary>
        private static CommandResult AsCommandResult(Ixdalin.MapView.Client.Models.CommandResult commandResult)
        {
            return new CommandResult
            {
                Success = commandResult.Success,
                Error = commandResult.Error != null ? new Error(commandResult.Error.Code, commandResult.Error.Message) : null
            };
        }
    }
}
