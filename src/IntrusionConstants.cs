using System;

namespace Ixdalin.MapViewer.Intrusion
{
    /// <summary>
    /// Constants used by the module.
    /// </summary>
    public static class IntrusionConstants
    {
        /// <summary>
        /// The module's fixed identity; ModuleId is derived from it, so changing it changes both.
        /// </summary>
        public static Guid ModuleGuid { get; } = new Guid("6373F1C2-6515-43DA-BA98-98F19490418C");
        public static string ModuleId { get; } = ModuleGuid.ToString();

        /// <summary>
        /// Default value of the name property.
        /// </summary>
        public const string ModuleName = "Intrusion";

        /// <summary>
        /// Domain id passed to the event type, command, device and area queries of this module.
        /// </summary>
        public const string DomainId = "IP";
        public const string PanelDeviceFamilyId = "DeviceFamilies.IPanels";
        public const string PointDeviceFamilyId = "DeviceFamilies.IPoints";
        public const string AreaDeviceFamilyId = "AreaFamilies.IAreas";
        public const string AreaDeviceTypeId = "IArea";
    }
}
