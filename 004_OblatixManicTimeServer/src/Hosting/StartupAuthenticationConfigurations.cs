/*
 * Registers authentication and authorization services in one of two setups.
 * AddManicTimeAuthentication makes cookies the default scheme for authentication and challenge. It
 * sets a default policy that needs a user authenticated by either the OAuth or the cookie scheme,
 * and it wires cookie events to a CookieValidator built by the supplied factory.
 * AddWindowsAuthentication instead sets a default scheme named "Windows". Both define an
 * "IsNotCloud" policy whose assertion always passes.
 */
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Authentication.OAuth;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Oblatix.ManicTime.Server.Hosting
{
    public static class StartupAuthenticationConfigurations
    {
        public static void AddManicTimeAuthentication(this IServiceCollection services, Func<CookieValidator> createCookieValidator)
        {
            services.AddAuthorization(a =>
            {
                a.AddPolicy("IsNotCloud", f =>
                {
                    f.RequireAssertion(c =>
                    {
                        return true;
                    });
                });

                // Listing both schemes makes the default policy authenticate with each, so a user
                // signed in through either OAuth or a cookie satisfies RequireAuthenticatedUser.
                var defaultPolicyBuilder = new AuthorizationPolicyBuilder();
                defaultPolicyBuilder.AuthenticationSchemes.Add(ServerAuthenticationSchemes.OAuth);
                defaultPolicyBuilder.AuthenticationSchemes.Add(ServerAuthenticationSchemes.Cookies);
                defaultPolicyBuilder.RequireAuthenticatedUser();
                a.DefaultPolicy = defaultPolicyBuilder.Build();
            });

            services.AddAuthentication(a =>
                {
                    // Unauthenticated requests are challenged by the cookie handler, which reaches
                    // /login through the validator's redirect handler below.
                    a.DefaultScheme = ServerAuthenticationSchemes.Cookies;                    
                    a.DefaultAuthenticateScheme = ServerAuthenticationSchemes.Cookies;
                    a.DefaultChallengeScheme = ServerAuthenticationSchemes.Cookies;                    
                })
                .AddCookie(a =>
                {
                    // The factory runs when the cookie options are first built, not at
                    // registration. The validator's three methods replace the default principal
                    // validation, login redirect and access-denied redirect.
                    CookieValidator cookieValidator = createCookieValidator();
                    a.LoginPath = "/login";
                    a.Events = new CookieAuthenticationEvents()
                    {
                        OnValidatePrincipal = cookieValidator.ValidateAsync,
                        OnRedirectToLogin = cookieValidator.RedirectToLoginAsync,
                        OnRedirectToAccessDenied = cookieValidator.RedirectToAccessDeniedAsync,
                    };
                    // With sliding expiration, a request made past half of the cookie's lifetime
                    // renews the cookie.
                    a.SlidingExpiration = true;
                })
                .AddRopcgAuthentication(a =>
                {
                });
        }

        public static void AddWindowsAuthentication(this IServiceCollection services)
        {
            services.AddAuthorization(a =>
            {
                a.AddPolicy("IsNotCloud", d =>
                {
                    d.RequireAssertion(c =>
                    {
                        return true;
                    });
                });
            });

            // "Windows" becomes the default scheme, so it serves both authenticate and challenge.
            services.AddAuthentication("Windows");
        }
    }
}
