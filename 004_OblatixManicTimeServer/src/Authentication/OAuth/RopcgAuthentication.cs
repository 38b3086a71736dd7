/*
 * Registers the ROPCG authentication handler with ASP.NET Core under the OAuth scheme name.
 */
using System;
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    public static class RopcgAuthentication
    {
        public static AuthenticationBuilder AddRopcgAuthentication(this AuthenticationBuilder builder,
            Action<RopcgAuthenticationOptions> configureOptions)
        {
            // AddScheme pairs RopcgAuthenticationHandler with RopcgAuthenticationOptions, and
            // configureOptions runs when those options are built.
            return builder.AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(
                ServerAuthenticationSchemes.OAuth, configureOptions);
        }
    }
}
