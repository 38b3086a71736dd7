using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.General
{
    /// <summary>What a new password needs (<c>passwordPolicy.*</c>): its length and how many character groups (lower case, upper case, digit, other).</summary>
    public class PasswordPolicyViewModel
    {
        public int MinPasswordLength { get; set; }
        public int MinPasswordCharacterGroups { get; set; }

        public static PasswordPolicyViewModel CreateFromSettings(IGlobalAppSettingsSnapshot snapshot) => new()
        {
            MinPasswordLength = snapshot.GetPasswordPolicyMinLength(),
            MinPasswordCharacterGroups = snapshot.GetPasswordPolicyMinCharacterGroups(),
        };
    }
}
