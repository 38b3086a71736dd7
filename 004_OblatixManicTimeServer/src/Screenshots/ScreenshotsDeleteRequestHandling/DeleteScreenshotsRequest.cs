/*
 * Mediator request, answering with Unit, to delete one user's screenshots in a storage by sequence
 * numbers, with an optional upper sequence and a delete reason.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

namespace Oblatix.ManicTime.Server.Screenshots.ScreenshotsDeleteRequestHandling;

public record DeleteScreenshotsRequest(
    int UserId,
    string StorageId,
    long[] Sequences,
    long? ToSequence,
    ScreenshotDeleteReason DeleteReason) : IRequest<Unit>;
