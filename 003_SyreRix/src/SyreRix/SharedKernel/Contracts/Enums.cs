namespace SyreRix.SharedKernel.Contracts
{
    public enum LocationServicesStatuses
    {
        Unknown,
        Active,
        Unavailable,
        NotSupported,
        NotEnabled,
        NoPermissions,
        NoAlwaysPermissions,
        LocationWhenInUseDenied,
        LocationAlwaysDenied,
        NotGrantedAlways,
        Failed,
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
