using System.Collections.Generic;
using SyreRix.Core.Orders.Shared;
using SharedKernel.ViewModels;

namespace SharedKernel.DataAccessServices
{
    /// <summary>
    /// Container for the responses of a manifest rate's GetSettlementLineItems and GetDeductions
    /// links; callers import it with using static.
    /// </summary>
    public class ManifestRateModels
    {
        public class PayLineItemsResponse
        {
            public IList<LineItemViewModel> PayItems { get; set; } = new List<LineItemViewModel>();

            /// <summary>
            /// Currency is the currency code, e.g. "USD"; the line amount is Quantity × Rate.
            /// </summary>
            public class LineItemViewModel
            {
                public IDNameViewModel RateCode { get; set; }
                public string AlternativeDescription { get; set; }
                public decimal Quantity { get; set; }
                public decimal Rate { get; set; }
                public string Currency { get; set; }
            }
        }

        public class DeductionLineItemsResponse
        {
            public IList<DeductionViewModel> Deductions { get; set; } = new List<DeductionViewModel>();

            public class DeductionViewModel
            {
                public string DeductionType { get; set; }
                public CurrencyAmountViewModel Amount { get; set; }
                public string Currency { get; set; }
            }
        }
    }
}
