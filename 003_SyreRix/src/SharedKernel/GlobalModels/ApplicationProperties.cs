namespace SharedKernel.GlobalModels
{
    /// <summary>
    /// Keys of the values the app keeps in storage.
    /// </summary>
    public enum ApplicationProperties
    {
        Jwt,
        HomeUrl,
        ApiToken,
        FirebaseToken,
        IsTrackingEnabled,
        TrackingInterval,
        TrackingLastUpdated,
        PositionUpdateInterval,
        PositionUpdateLastTime,
        XamarinAuthAccountStoreMigrated,
        CircleMobileAuthentication,
        ExceptionLessDebugging,
        ExceptionLessDebuggingStartTime,
        HostServerUrl,
        LocationApiUrl,
        ApiUrlOverride,
    }

    public class AccountCommandModel
    {
    }
}
