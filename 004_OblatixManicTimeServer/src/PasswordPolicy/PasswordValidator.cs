/*
 * Checks a candidate password against a policy read from global settings and returns a result with
 * a pass or fail flag, a message and a result type. The checks run in a fixed order:
 * forbidden-pattern arguments, minimum length, a fixed maximum length, character group count, then
 * forbidden substrings. The first failing check decides the result, and only a password that
 * passes every check gets Ok.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.PasswordPolicy
{
    public class PasswordValidator
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly int _maxPasswordLength;

        public PasswordValidator(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
            // The upper bound is fixed here, not read from settings.
            _maxPasswordLength = 128;
        }

        public PasswordValidatorResult Validate(string password, params string[] forbiddenPatterns)
        {
            // At least one non-empty pattern must be passed; null or empty entries may appear
            // alongside it and are skipped in the substring check below.
            if (forbiddenPatterns == null || forbiddenPatterns.Length == 0
                                          || forbiddenPatterns.All(string.IsNullOrEmpty))
            {
                throw new ArgumentException("At least one non empty forbidden pattern is required.");
            }
            
            // A snapshot is fetched on every call rather than stored in the constructor.
            var settings = _globalAppSettings.GetSnapshot(null, false);

            var minLength = settings.GetPasswordPolicyMinLength();
            var minCharacterGroups = settings.GetPasswordPolicyMinCharacterGroups();

            // A null password is reported as too short instead of throwing.
            if (password == null || password.Length < minLength)
            {
                return new PasswordValidatorResult(false, GetDefaultPasswordLengthMessage(minLength),
                    PasswordValidatorResultType.TooShort);
            }

            if (password.Length > _maxPasswordLength)
            {
                return new PasswordValidatorResult(false, GetDefaultPasswordTooLongMessage(),
                    PasswordValidatorResultType.TooLong);
            }

            // Four groups are counted, each at most once: lowercase, uppercase, non-alphanumeric
            // (including spaces) and digit. For example, "abc1!" has lowercase, special and digit,
            // which gives 3.
            var characterGroupCount = 0;
            if (password.Any(char.IsLower))
            {
                characterGroupCount++;
            }

            if (password.Any(char.IsUpper))
            {
                characterGroupCount++;
            }

            if (password.Any(a => !char.IsLetterOrDigit(a)))
            {
                characterGroupCount++;
            }

            if (password.Any(char.IsDigit))
            {
                characterGroupCount++;
            }

            if (characterGroupCount < minCharacterGroups)
            {
                return new PasswordValidatorResult(false, GetDefaultMissingCharacterGroupsMessage(minCharacterGroups),
                    PasswordValidatorResultType.MissingCharacterGroups);
            }

            // Each pattern is matched as a case-insensitive ordinal substring, so the pattern
            // "Bob" rejects "xbobx123".
            if (forbiddenPatterns.Where(a => !string.IsNullOrEmpty(a)).Any(a =>
                password.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return new PasswordValidatorResult(false, GetDefaultForbiddenPatternMessage(),
                    PasswordValidatorResultType.ContainsForbiddenPattern);
            }

            return new PasswordValidatorResult(true, GetDefaultOkMessage(), PasswordValidatorResultType.Ok);
        }
        
        private string GetDefaultPasswordTooLongMessage() =>
            $"Password must not be longer than {_maxPasswordLength} characters.";
        
        private string GetDefaultOkMessage() => "OK.";

        private string GetDefaultPasswordLengthMessage(int requiredMinLength) => 
            $"Password must be at least {requiredMinLength} characters long.";
        

        private string GetDefaultMissingCharacterGroupsMessage(int minCharacterGroups)
        {
            // A minimum of 4 produces "all"; for example, a minimum of 3 produces "at least 3".
            return "Password must contain "
                   + (minCharacterGroups == 4 ? "all " : $"at least {minCharacterGroups} ")
                   + "of the following character groups: lowercase, uppercase, number, special character.";
        }

        /// <summary>
        /// The text names only the username, whatever patterns were passed.
        /// </summary>
        private string GetDefaultForbiddenPatternMessage() =>
            $"Password must not contain username.";
    }
}
