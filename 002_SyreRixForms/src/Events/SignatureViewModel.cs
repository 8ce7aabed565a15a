/*
 * Plain holder for customer, customer address and proof-of-delivery strings.
 */
namespace SyreRix.Forms.Events
{
    public class SignatureViewModel
    {
        /// <summary>
        /// Leaves every property null until assigned.
        /// </summary>
        public SignatureViewModel()
        {
        }

        public string Customer { get; set; }

        public string CustomerAddress { get; set; }

        public string ProofOfDelivery { get; set; }
    }
}
