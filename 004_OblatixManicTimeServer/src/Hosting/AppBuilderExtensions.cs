/*
 * Adds two pipeline helpers. The first is a conditional branch that sends matching requests
 * through a separately built sub-pipeline, which then rejoins the main one. The second sets up
 * forwarded headers for running behind a reverse proxy. Proxy addresses and CIDR networks come as
 * string lists, where "*" clears the matching framework list, including its default entries.
 */
using System;
using System.Linq;
using System.Net;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;

namespace Oblatix.ManicTime.Server.Hosting
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// The branch ends by calling the rest of the main pipeline, so matching requests pass
        /// through the branch middleware and then continue, instead of stopping inside the branch.
        /// </summary>
        public static IApplicationBuilder UseWhen(this IApplicationBuilder app, Func<HttpContext, bool> condition, Action<IApplicationBuilder> configuration)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // The branch is configured once at registration, and its terminal step is attached
            // inside Use, once the next delegate is known.
            var builder = app.New();
            configuration(builder);

            return app.Use(main =>
            {
                // Running main as the branch's terminal is what makes matched requests rejoin the
                // main pipeline.
                builder.Run(main);
                var branch = builder.Build();
                // The condition is evaluated on every request.
                return context => condition(context) ? branch(context) : main(context);
            });
        }

        public static IApplicationBuilder UseReverseProxy(this IApplicationBuilder app, string[] knownProxies, string[] knownNetworks)
        {
            // Only the X-Forwarded-For, -Host and -Proto headers are applied. With symmetry off,
            // these headers may carry different numbers of values.
            var options = new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor |
                                   ForwardedHeaders.XForwardedHost |
                                   ForwardedHeaders.XForwardedProto,
                RequireHeaderSymmetry = false
            };

            if (knownProxies != null &&  knownProxies.Any())
            {
                foreach (var knownProxy in knownProxies)
                {
                    // "*" empties the list and ends the loop, so addresses added before it are
                    // discarded too, and entries after it are never read.
                    if (knownProxy == "*")
                    {
                        options.KnownProxies.Clear();
                        ApplicationLog.WriteInfo("Known proxies cleared.");

                        break;
                    }

                    // A malformed address throws here, whereas a bad network entry is logged and
                    // skipped.
                    var ip = IPAddress.Parse(knownProxy);
                    options.KnownProxies.Add(ip);

                    ApplicationLog.WriteInfo($"Known proxy '{ip}' added.");
                }
            }

            if (knownNetworks != null && knownNetworks.Any())
            {
                foreach (var network in knownNetworks)
                {
                    if (network == "*")
                    {
                        options.KnownNetworks.Clear();
                        ApplicationLog.WriteInfo("Known networks cleared.");

                        break;
                    }

                    // Null means the entry could not be parsed, and it is logged below rather than
                    // stopping startup.
                    var ipNetwork = TryParseNetwork(network);

                    if (ipNetwork == null)
                    {
                        ApplicationLog.WriteError("Invalid network format: " + network);
                        continue;
                    }

                    options.KnownNetworks.Add(ipNetwork);

                    ApplicationLog.WriteInfo($"Known network '{ipNetwork.Prefix}/{ipNetwork.PrefixLength}' added.");
                }
            }

            return app.UseForwardedHeaders(options);
        }

        private static IPNetwork TryParseNetwork(string network)
        {
            try
            {
                if (network == null)
                {
                    return null;
                }

                var split = network.SplitLast("/");

                var prefix = IPAddress.Parse(split.Item1);
                var length = Convert.ToInt32(split.Item2);

                return new IPNetwork(prefix, length);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }
    }
}
