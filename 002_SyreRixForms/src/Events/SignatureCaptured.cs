/*
 * Pairs a captured signature's raw image bytes with its proof-of-delivery string.
 */
namespace SyreRix.Forms.Events
{
    public class SignatureCaptured
    {
        public string ProofOfDelivery { get; set; }

        public byte[] ImageBytes { get; set; }
    }
}
