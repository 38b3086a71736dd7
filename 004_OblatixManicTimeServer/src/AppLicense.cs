/// <summary>
/// Holds a license key, an integer license type and an info string as a
/// System.ComponentModel.License. Only the constructor assigns the three fields, and the getters
/// return them unchanged.
/// </summary>
internal class AppLicense : System.ComponentModel.License
{
    private string _licenseKey;

    private int _licenseType;

    private string _licenseInfo;

    public override string LicenseKey
    {
        get
        {
            return _licenseKey;
        }
    }

    public string LicenseInfo { get { return _licenseInfo; } }

    public int LicenseType { get { return _licenseType; } }

    public AppLicense(string licenseKey, int licenseType, string licenseInfo)
    {
        _licenseKey = licenseKey;
        _licenseType = licenseType;
        _licenseInfo = licenseInfo;
    }

    /// <summary>
    /// Holds no resources, so Dispose does nothing.
    /// </summary>
    public override void Dispose()
    {
    }
}
