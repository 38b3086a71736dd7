namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// A report that follows a timeline's change log (the "Activity" report of a publish key): the changes up to
/// <see cref="SubscriptionPosition"/> (null before the first) are in its tables.
/// </summary>
public sealed record Report(int ReportId, string Name, string PublishKey, int OwnerId, RandomSequence SubscriptionPosition);
