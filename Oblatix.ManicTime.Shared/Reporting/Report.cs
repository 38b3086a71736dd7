/*
 * Identifies a report by id and publish key, with its owner and subscription position.
 */
namespace Oblatix.ManicTime.Shared.Reporting;

public sealed record Report(int ReportId, string Name, string PublishKey, int OwnerId, RandomSequence SubscriptionPosition);
