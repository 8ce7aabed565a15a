/*
 * Declares status and result codes shared across services, such as position update outcomes and
 * location service states.
 */
namespace SyreRix.SharedKernel.Contracts
{
    public enum LocationServicesStatuses
    {
        Unknown,
        Active,
        NotSupported,
        NotEnabled,
        NoPermissions,
        NoAlwaysPermissions,
        /// <summary>
        /// These aliases reuse other members' values, so Unavailable equals Active and Failed
        /// equals Unknown; a switch cannot tell them apart, and Enum.ToString may print either
        /// name.
        /// </summary>
        Unavailable = Active,
        LocationWhenInUseDenied = NoPermissions,
        LocationAlwaysDenied = NotEnabled,
        NotGrantedAlways = NoAlwaysPermissions,
        Failed = Unknown,
    }

    public enum SendPositionUpdateResult
    {
        Success,
        Failure,
        CommandUnavailable,
        NotDue,
        NotRegistered,
        PositionUnavailable,
        NoManifest,
        TrackingDisabled,
    }

    public enum DeviceType
    {
        Android,
        iOS,
    }

    public enum BearerTokenTypes
    {
        Driver = 1,
    }
}
