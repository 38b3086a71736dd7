/*
 * Options type for the ROPCG scheme, adding nothing to the base scheme options.
 */
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    public class RopcgAuthenticationOptions : AuthenticationSchemeOptions
    {
    }
}
