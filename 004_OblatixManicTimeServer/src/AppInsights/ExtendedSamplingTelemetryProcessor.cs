/*
 * Marks telemetry that matches a severity or category exclusion by setting its sampling percentage
 * to 100. It then passes every item on to the next processor in the chain. It sits ahead of the
 * sampling processor.
 */
#nullable enable
using System;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[]? _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next,string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            if (telemetry is ISupportSampling supportSampling)
            {
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                {
                    // Only items that support sampling can carry the 100% mark; the others pass
                    // through untouched.
                    supportSampling.SamplingPercentage = 100;
                }
            }
            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel.HasValue)
            {
                if (telemetry is TraceTelemetry traceTelemetry)
                {
                    // A trace with no severity compares as false. With a minimum of Warning, Error
                    // matches and Information does not.
                    return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
                }
            }
            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            // A null or empty exclusion list never matches.
            if(_excludedCategories?.Any()==true)
            {
                if (telemetry is ISupportProperties supportProperties)
                {
                    // Only a non-blank CategoryName property is tested; items without one are not
                    // excluded by category.
                    if (supportProperties.Properties.TryGetValue("CategoryName",out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                    {
                        // This is a case-insensitive prefix match, so "Microsoft" matches
                        // "microsoft.aspnetcore.hosting".
                        return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                    }
                    
                }
            }
            return false;
        }

    }
}
