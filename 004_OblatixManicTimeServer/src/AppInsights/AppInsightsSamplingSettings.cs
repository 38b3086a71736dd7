/*
 * Holds the sampling options bound from configuration: percentage, excluded telemetry types,
 * category prefixes and a minimum trace severity.
 */
using Microsoft.ApplicationInsights.DataContracts;
using System;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class AppInsightsSamplingSettings
    {
        public Double? Percentage { get; set; }
        public string[] ExcludedTypes { get; set; }
        public string[] ExcludedCategories { get; set; }
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
