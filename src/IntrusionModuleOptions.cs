using Ixdalin.MapView.Core.Desktop;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Connection settings for the module; both values are required before it can connect.
    /// </summary>
    public class IntrusionModuleOptions
    {
        /// <summary>
        /// The BIS Identity Server address (e.g, https://localhost:44333/)
        /// </summary>
        public string? Authority { get; set; }

        /// <summary>
        /// Ixdalin Intrusion API User name
        /// </summary>
        public string? UserName { get; set; }

        /// <summary>
        /// True only when both Authority and UserName are non-empty.
        /// </summary>
        public bool IsComplete()
        {
            return !string.IsNullOrEmpty(Authority) && !string.IsNullOrEmpty(UserName);
        }

        /// <summary>
        /// The host stores each value under its definition's name, and
        /// IntrusionModuleContext.InitializeAsync reads it under that name.
        /// </summary>
        public static OptionDefinition[] GetOptionDefinitions()
        {
            return new[]
            {
                new OptionDefinition
                {
                    Name = "Authority address",
                    Description = "The address to the Ixdalin Identity Server (e.g. https://localhost:44333/)",
                    IsRequired = true,
                    OptionType = OptionType.String
                },
                new OptionDefinition
                {
                    Name = "User name", 
                    Description = "Ixdalin Intrusion API User name.",
                    IsRequired = true,
                    OptionType = OptionType.String
                },
            };
        }
    }
}
