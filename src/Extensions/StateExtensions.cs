using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop.States;

namespace Ixdalin.MapViewer.Intrusion.Extensions
{
    /// <summary>
    /// Helper functions for client states.
    /// </summary>
    public static class StateExtensions
    {
        /// <summary>
        /// The descriptor of a state: its type id and its value.
        /// </summary>
        public static StateDescriptor GetDescriptor(this State state)
        {
            return new StateDescriptor(state.TypeId!, state.Value!);
        }
    }
}
