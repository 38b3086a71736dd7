/*
 * Holds the literal strings for ROPCG request parameter names, error codes, the password grant
 * type and the Bearer token type.
 */
namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    public class RopcgConstants
    {
        public static class Errors
        {
            /// <summary>
            /// A required parameter is missing, or the value is not a valid value.
            /// </summary>
            public const string InvalidRequest = "invalid_request";

            /// <summary>
            /// Each error code is sent as the value of the "error" parameter named in Parameters.
            /// </summary>
            public const string InvalidGrant = "invalid_grant";

            public const string UnsupportedTokenType = "unsupported_token_type";
            public const string UnsupportedGrantType = "unsupported_grant_type";
        }

        public static class GrantTypes
        {
            public const string Password = "password";
        }

        public static class Parameters
        {
            public const string Token = "token";
            public const string Error = "error";
            public const string ErrorDescription = "error_description";
            /// <summary>
            /// The parameter names match the JSON property names in RopcgResponse, so the two must
            /// stay in step.
            /// </summary>
            public const string GrantType = "grant_type";
        }

        public static class TokenTypes
        {
            /// <summary>
            /// RopcgResponseMiddleware compares this exactly against the WWW-Authenticate header,
            /// so case and spacing matter.
            /// </summary>
            public const string Bearer = "Bearer";
        }
    }
}
