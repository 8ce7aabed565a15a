using System;
using System.Collections.Generic;
using SyreRix.SharedKernel.DataAccessServices;
using SharedKernel.ViewModels;

namespace SyreRix.Core.Orders.Shared
{
    /// <summary>
    /// Container for the response of a manifest stop's "GetStop" link; callers import it with using
    /// static.
    /// </summary>
    public class GetOrderStop
    {
        /// <summary>
        /// One stop of an order, with its bills of lading.
        /// </summary>
        public class ViewModel
        {
            public int OrderNumber { get; set; }
            public StopViewModel Stop { get; set; } = new StopViewModel();
            public IList<BillOfLadingViewModel> BOL { get; set; } = new List<BillOfLadingViewModel>();
            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();

            /// <summary>
            /// Contact is null when the stop has no contact.
            /// </summary>
            public class StopViewModel
            {
                public AddressViewModel Address { get; set; }
                public CustomerContact Contact { get; set; }
                public DateTime? Earliest { get; set; }
                public DateTime? Latest { get; set; }
                public IList<NotesResponse.Note> Notes { get; set; } = new List<NotesResponse.Note>();
            }

            /// <summary>
            /// Values are stored in metric units (meters, kilograms) and converted with the unit IDs
            /// for display; the Actual values are the ones recorded at pick-up.
            /// </summary>
            public class BillOfLadingViewModel
            {
                public string BOLReferenceNumber { get; set; }
                public bool IsPickedUp { get; set; }
                public float Pieces { get; set; }
                public float ActualPieces { get; set; }
                public IDNameViewModel PieceType { get; set; }
                public float Weight { get; set; }
                public float ActualWeight { get; set; }
                public IDNameViewModel WeightUnit { get; set; }
                public float Length { get; set; }
                public float Width { get; set; }
                public float Height { get; set; }
                public float ActualLength { get; set; }
                public float ActualWidth { get; set; }
                public float ActualHeight { get; set; }
                public IDNameViewModel DimensionUnit { get; set; }
            }
        }
    }
}

