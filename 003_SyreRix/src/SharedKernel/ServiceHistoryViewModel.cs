using System;

namespace SharedKernel
{
    /// <summary>
    /// The driver's current service status: out of service or not, and when and where it changes.
    /// </summary>
    public class ServiceHistoryViewModel
    {
        public bool? OutService { get; set; }
        public bool IsFuture { get; set; }
        public bool IsConfirmed { get; set; }
        public DateTime OutServiceDate { get; set; }
        public string OutServiceCity { get; set; }
        public string OutServiceState { get; set; }
        public DateTime InServiceDate { get; set; }
        public string InServiceCity { get; set; }
        public string InServiceState { get; set; }
    }
}
