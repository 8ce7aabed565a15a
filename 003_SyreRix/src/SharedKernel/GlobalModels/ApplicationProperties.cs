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
        XamarinAuthAccountStoreMigrated,
        CircleMobileAuthentication,
        ExceptionLessDebugging,
        ExceptionLessDebuggingStartTime,
    }

    public class AccountCommandModel
    {
    }
}
