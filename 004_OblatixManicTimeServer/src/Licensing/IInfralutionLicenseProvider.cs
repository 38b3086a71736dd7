using System;

namespace Oblatix.ManicTime.Server.Licensing
{
    /// <summary>Checks a licence's name and key (Infralution licensing).</summary>
    public interface IInfralutionLicenseProvider
    {
        InfralutionLicenseCheckResult CheckLicense(string licenseName, string licenseKey);
    }

    /// <summary>Whether the licence is valid, and then until when it upgrades for free and for how many users.</summary>
    public record InfralutionLicenseCheckResult(bool Success, DateTime? FreeUpgradeExpirationDate, int? Quantity);
}
