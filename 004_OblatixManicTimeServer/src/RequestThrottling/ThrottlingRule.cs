/*
 * An immutable throttling rule with a set of filters plus optional concurrency and queue limits.
 * ThrottledRuleRequestCount treats a null concurrency limit as unlimited.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRule
{
    public bool? Enabled { get; }

    public ThrottlingRuleFilter[] Filters { get; }

    public int? MaxConcurrency { get; }

    public int? MaxConcurrencyPerUser { get; }

    public int? MaxConcurrencyPerIp { get; }

    public int? MaxQueueLength { get; }

    public ThrottlingRule(bool? enabled, ThrottlingRuleFilter[] filters, int? maxConcurrency, int? maxConcurrencyPerUser, int? maxConcurrencyPerIp, int? maxQueueLength)
    {
        Enabled = enabled;
        Filters = filters;
        MaxConcurrency = maxConcurrency;
        MaxConcurrencyPerUser = maxConcurrencyPerUser;
        MaxConcurrencyPerIp = maxConcurrencyPerIp;
        MaxQueueLength = maxQueueLength;
    }

    /// <summary>
    /// Returns a copy with the same limits and the given filters, leaving the original unchanged.
    /// </summary>
    public ThrottlingRule WithFilters(ThrottlingRuleFilter[] filters)
    {
        return new ThrottlingRule(Enabled, filters, MaxConcurrency, MaxConcurrencyPerUser, MaxConcurrencyPerIp, MaxQueueLength);
    }

    /// <summary>
    /// Ignores Enabled and Filters, and returns true only when all four limits are null.
    /// </summary>
    public bool HasNoLimits()
    {
        return MaxConcurrency == null && MaxConcurrencyPerUser == null && MaxConcurrencyPerIp == null && MaxQueueLength == null;
    }
}
