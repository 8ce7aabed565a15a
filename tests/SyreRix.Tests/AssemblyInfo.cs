using Xunit;

// Job tests share static state (DependencyService, MessagingCenter, the device stand-in), so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
