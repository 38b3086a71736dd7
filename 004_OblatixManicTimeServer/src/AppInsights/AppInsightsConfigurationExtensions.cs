/*
 * Configures Application Insights sampling from the bound sampling options and applies it to the
 * default telemetry sink's processor chain. When the options give a valid percentage, an optional
 * exclusion processor is placed ahead of the sampling processor, and the chain is rebuilt. The
 * chosen settings are then logged.
 */
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {

        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var samplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null Percentage fails both comparisons, so sampling is left as it was; 25 is
            // applied, while 150 or -1 is skipped.
            if(samplingSettings.Percentage>=0 && samplingSettings.Percentage<=100)
            {
                var customSamplingDefaultChain = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;
                // This is added only when there is something to exclude, and it is added before
                // sampling so that it can mark items first.
                if (samplingSettings.ExcludedCategories!=null || samplingSettings.ExcludedMinSeverityLevel.HasValue)
                    customSamplingDefaultChain.Use(a=>new ExtendedSamplingTelemetryProcessor(a,samplingSettings.ExcludedCategories,samplingSettings.ExcludedMinSeverityLevel));
                // The type names are joined into the comma list that UseSampling takes, for
                // example ["Request","Exception"] becomes "Request,Exception"; null stays null.
                string excludedTypes = samplingSettings.ExcludedTypes == null ? null : string.Join(",", samplingSettings.ExcludedTypes);
                customSamplingDefaultChain.UseSampling(samplingSettings.Percentage.Value, excludedTypes);
                // Without Build the added processors are not put into use.
                customSamplingDefaultChain.Build();
                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
                logger.LogInformation("Sampling enabled: "+samplingSettings.ToJson());
            }
            return app;
        }

    }
}
