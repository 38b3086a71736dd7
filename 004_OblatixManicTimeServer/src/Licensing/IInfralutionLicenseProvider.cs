/*
 * Declares a license check by name and key, returning success, an optional free-upgrade expiry
 * date and an optional quantity.
 */
using System;

namespace Oblatix.ManicTime.Server.Licensing
{
    public interface IInfralutionLicenseProvider
    {
        InfralutionLicenseCheckResult CheckLicense(string licenseName, string licenseKey);
    }

    public record InfralutionLicenseCheckResult(bool Success, DateTime? FreeUpgradeExpirationDate, int? Quantity);
}
