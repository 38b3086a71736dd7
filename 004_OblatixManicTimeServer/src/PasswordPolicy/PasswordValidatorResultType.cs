/*
 * Outcomes of a password check: Ok, or the rule the password broke.
 */
namespace Oblatix.ManicTime.Server.PasswordPolicy
{
    public enum PasswordValidatorResultType
    {
        Ok,
        TooShort,
        TooLong,
        MissingCharacterGroups,
        ContainsForbiddenPattern,
    }
}
