namespace Oblatix.ManicTime.Server;

public static class Util
{
    /// <summary>
    /// Creates a new IE instance on every call and returns its E of the value.
    /// </summary>
    public static string Encrypt(string value) => new IE().E(value);
}
