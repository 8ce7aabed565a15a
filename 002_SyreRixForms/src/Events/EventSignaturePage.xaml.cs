/*
 * Captures a customer signature. The pad shows the customer name, formatted address and an
 * editable proof text. Done saves the drawing as PNG bytes, sends them with the proof text to the
 * delivery page and closes this page.
 */
using SyreRix.Core.Orders.Shared;
using SharedKernel.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

#nullable enable
namespace SyreRix.Forms.Events
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventSignaturePage : ContentPage
    {
        public EventSignaturePage(string proofOfDelivery, string customerName, AddressViewModel address)
        {
            InitializeComponent();

            Title = "Signature";

            ToolbarItems.Add(new ToolbarItem("Done", null, async () =>
            {
                using var stream = await Signature.GetImageStreamAsync(SignaturePad.Forms.SignatureImageFormat.Png);

                // The message name and sender type must match the subscription in
                // DeliveredEventPage, or the signature is never received.
                MessagingCenter.Send(this, "SignatureCaptured", new SignatureCaptured
                {
                    ProofOfDelivery = ProofOfDelivery.Text,
                    ImageBytes = stream.ToByteArray()
                });

                // The page pops only after the message is sent, so the delivery page already has
                // the signature when it reappears.
                await Navigation.PopAsync();
            })
            {
                Order = ToolbarItemOrder.Default,
                Priority = 0
            });

            BindingContext = new SignatureViewModel
            {
                Customer = customerName,

                CustomerAddress = address.Formatted(),
                ProofOfDelivery = proofOfDelivery
            };
        }
    }
}
