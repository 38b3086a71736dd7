/*
 * Carries the password policy's minimum length and minimum number of character groups, which
 * CreateFromSettings copies from a settings snapshot.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.General
{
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
