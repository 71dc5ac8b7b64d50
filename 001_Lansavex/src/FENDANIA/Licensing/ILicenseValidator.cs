/*
 * Declares three overloads for checking a License object and returning a bool; the fullest one
 * also takes a product id, a product option id, a version string and an installation id, and
 * reports the reason for a failure through an out string.
 */
using com.garravan.Client.Licensing;

namespace FENDANIA.Licensing
{
    internal interface ILicenseValidator
    {
        bool ValidateLicense(License license, int productId, int productOptionId, string version, string installationId, out string errorMessage);

        bool ValidateLicense(License license, out string errorMessage);

        bool ValidateLicense(License license);
    }
}
