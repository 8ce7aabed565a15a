/*
 * Options for FetchHome; Force bypasses the five-minute cached home data.
 */
namespace SyreRix.SharedKernel.Services
{
    public class FetchHomeOptions
    {
        public bool Force { get; set; }
        public bool ShowErrorDialog { get; set; } = true;
    }
}
