using SyreRix.Core.Orders.Shared;

namespace SharedKernel.ViewModels
{
    /// <summary>
    /// Container for the reference number types of an order; callers import it with using static.
    /// </summary>
    public class ReferenceNumberViewModels
    {
        /// <summary>
        /// One reference of an order, e.g. type "PO" with number "4500123".
        /// </summary>
        public class ReferenceNumberViewModel
        {
            public IDNameViewModel ReferenceNumberType { get; set; }
            public string ReferenceNumber { get; set; }
        }
    }
}
