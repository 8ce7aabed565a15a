/*
 * Defines the data shapes for a driver's profile and service history, with display labels worked
 * out from the raw fields each time they are read. DriverProfileService and its two response
 * classes hold no logic or state; they only nest the view models. ViewModelServiceHistory builds
 * its labels from the out-of-service and in-service dates and places, the request status code, the
 * reason and the two confirm flags. Setting the raw properties is therefore enough to change what
 * is displayed. The Links and Commands lists carry the navigation and action entries that travel
 * with each model.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.Core.SharedKernel.Extensions;
using SyreRix.SharedKernel.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SharedKernel
{
    public class DriverProfileService
    {
        public DriverProfileService()
        {
        }


        public class DriverServiceHistoryResponse
        {
            public DriverServiceHistoryResponse()
            {
            }

            public class ViewModel
            {
                /// <summary>
                /// ServiceHistories, Links and Commands start as empty lists, so a model built
                /// without them can still be iterated without a null check.
                /// </summary>
                public IList<ViewModelServiceHistory> ServiceHistories { get; set; } = new List<ViewModelServiceHistory>();
                public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
                public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
            }

            public class ViewModelServiceHistory
            {
                /// <summary>
                /// The text comes from the FormatLocal extension and is rebuilt on every read, so
                /// it follows later changes to OutServiceDate.
                /// </summary>
                public string OutServiceDateLabel => OutServiceDate.FormatLocal();

                /// <summary>
                /// Reads Reason.Name directly, so Reason must be set first or the getter throws
                /// NullReferenceException.
                /// </summary>
                public string ReasonLabel => Reason.Name;

                public int RequestStatus { get; set; }
                public string RequestStatusLabel
                {
                    get
                    {
                        // Maps the numeric code to text: 0 is Pending, 1 is Approved and 2 is
                        // Denied; any other value, negatives included, falls through to Unknown.
                        switch (RequestStatus)
                        {
                            case 0: return "Pending";
                            case 1: return "Approved";
                            case 2: return "Denied";
                        }

                        return "Unknown";
                    }
                }


                public string LengthLabel
                {
                    get
                    {
                        List<string> list = new List<string>();

                        // The span runs from OutServiceDate to InServiceDate; only its Days, Hours
                        // and Minutes components are used, and seconds are dropped.
                        var difference = (InServiceDate - OutServiceDate);
                        // A span longer than 365 days is shown as Not Set instead of a length.
                        if (difference.TotalDays > 365)
                        {
                            return "Not Set";
                        }

                        // Each unit is added only when positive, in singular or plural form. For
                        // example, 1 day 2 hours 1 minute gives "1 day, 2 hrs, 1 min", and 90
                        // minutes gives "1 hr, 30 mins". A zero span, or an InServiceDate before
                        // OutServiceDate (all components negative), adds nothing, and the label is
                        // an empty string.
                        if (difference.Days == 1)
                        {
                            list.Add("1 day");
                        }
                        else if (difference.Days > 0)
                        {
                            list.Add($"{difference.Days} days");
                        }

                        if (difference.Hours == 1)
                        {
                            list.Add("1 hr");
                        }
                        else if (difference.Hours > 1)
                        {
                            list.Add($"{difference.Hours} hrs");
                        }



                        if (difference.Minutes == 1)
                        {
                            list.Add("1 min");
                        }
                        else if (difference.Minutes > 1)
                        {
                            list.Add($"{difference.Minutes} mins");
                        }

                        // Parts are joined with a comma and a space; an empty list yields an empty
                        // string.
                        return string.Join(", ", list).Trim();
                    }
                }
                /// <summary>
                /// String concatenation treats null as empty, so a missing city or state still
                /// yields a label such as ", TX".
                /// </summary>
                public string OutServiceLocationLabel => OutServiceCity + ", " + OutServiceState;
                public string InServiceLocationLabel => InServiceCity + ", " + InServiceState;
                public string InServiceDateLabel => InServiceDate.FormatLocal();

                public DateTime OutServiceDate { get; set; }
                public string OutServiceTimezone { get; set; }
                public string OutServiceAddressLine1 { get; set; }
                public string OutServiceCity { get; set; }
                public string OutServiceState { get; set; }
                public string OutServiceCountry { get; set; }
                public float OutServiceLat { get; set; }
                public float OutServiceLng { get; set; }
                public string OutServiceZipCode { get; set; }
                public string OutServiceLocationType { get; set; }
                public DateTime InServiceDate { get; set; }
                public string InServiceTimezone { get; set; }
                public string InServiceAddressLine1 { get; set; }
                public string InServiceCity { get; set; }
                public string InServiceState { get; set; }
                public string InServiceCountry { get; set; }
                public float InServiceLat { get; set; }
                public float InServiceLng { get; set; }
                public string InServiceZipCode { get; set; }
                public string InServiceLocationType { get; set; }
                public DateTime? WarnDate { get; set; }
                public string ServiceReason { get; set; }
                public IDNameViewModel Reason { get; set; }
                public string StatusNote { get; set; }
                public bool IsConfirmed { get; set; }

                /// <summary>
                /// Yes or No text for IsConfirmed; CanDriverConfirmInServiceYesNo below follows the
                /// same rule for its own flag.
                /// </summary>
                public string IsConfirmedYesNo
                {
                    get
                    {
                        if (IsConfirmed == true)
                        {
                            return "Yes";
                        }

                        return "No";
                    }
                }

                public DateTime? ConfirmedAt { get; set; }
                public string ConfirmedBy { get; set; }

                public bool CanDriverConfirmInService { get; set; }

                public string CanDriverConfirmInServiceYesNo
                {
                    get
                    {
                        if (CanDriverConfirmInService == true)
                        {
                            return "Yes";
                        }

                        return "No";
                    }
                }

                public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
                public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
            }
        }



        public class DriverProfileResponse
        {
            public DriverProfileResponse()
            {
            }

            public class ViewModel
            {
                public string DriverNumber { get; set; }

                public string Name { get; set; }

                public VehicleViewModel Vehicle { get; set; }

                /// <summary>
                /// Trailers and Links have no initializer and stay null unless set, unlike
                /// Commands, which starts as an empty list; check them before iterating.
                /// </summary>
                public List<TrailerViewModel> Trailers { get; set; }
                public string Email { get; set; }
                public string Cell { get; set; }



                public ServiceHistoryViewModel ServiceStatus { get; set; }

                public List<SitemapLink> Links { get; set; }

                public List<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
            }

            public class VehicleViewModel
            {
                public int ID { get; set; }
                public string VehicleNumber { get; set; }
                /// <summary>
                /// ManifestID is nullable, so a vehicle can be described without a manifest.
                /// </summary>
                public int? ManifestID { get; set; }
                public string Status { get; set; }
            }

            public class TrailerViewModel
            {
                public int ID { get; set; }
                public string TrailerNumber { get; set; }
                public string Status { get; set; }
            }
        }
    }
}
