namespace SharedKernel.GlobalModels
{
    /// <summary>
    /// Keys of the values the app keeps in storage.
    /// </summary>
    public enum ApplicationProperties
    {
        Jwt,
        HomeUrl,
        FirebaseToken,
        IsTrackingEnabled,
        TrackingInterval,
        TrackingLastUpdated,
        XamarinAuthAccountStoreMigrated,
        CircleMobileAuthentication,
        ExceptionLessDebugging,
        ExceptionLessDebuggingStartTime,
    }

    public class AccountCommandModel
    {
    }
}
