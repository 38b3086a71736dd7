namespace Oblatix.ManicTime.Server;

/// <summary>The mailing settings' password, encrypted as <see cref="IE"/> (the SMTP sender) decrypts it.</summary>
public static class Util
{
    public static string Encrypt(string value) => new IE().E(value);
}
