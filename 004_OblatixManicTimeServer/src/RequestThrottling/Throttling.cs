/*
 * Holds throttling settings: an overall switch, retry-after bounds, and arrays of default and
 * custom rules. Any nullable value may be left unset.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling;

public class Throttling
{
    public bool? Enabled { get; }

    public int? MinRetryAfter { get; }

    public int? MaxRetryAfter { get; }

    public ThrottlingRule[] DefaultRules { get; }

    public ThrottlingRule[] Rules { get; }

    public Throttling(bool? enabled, int? minRetryAfter, int? maxRetryAfter, ThrottlingRule[] defaultRules, ThrottlingRule[] rules)
    {
        Enabled = enabled;
        MinRetryAfter = minRetryAfter;
        MaxRetryAfter = maxRetryAfter;
        DefaultRules = defaultRules;
        Rules = rules;
    }
}
