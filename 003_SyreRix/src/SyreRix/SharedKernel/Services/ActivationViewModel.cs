/*
 * Carries the Jwt and HomeUrl that activation responses return.
 */
namespace SyreRix.SharedKernel.Services
{
    public class ActivationViewModel
    {
        public string HomeUrl { get; set; }
        public string Jwt     { get; set; }
    }
}
