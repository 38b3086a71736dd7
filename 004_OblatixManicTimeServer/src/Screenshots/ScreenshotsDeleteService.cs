/*
 * Handles a request to delete screenshots. It lists every capture file in the user's storage over
 * the full date range in ascending key order, then deletes each selected file one at a time with
 * the request's reason. A file is selected when its sequence number is in Sequences or is at or
 * below ToSequence. For example, Sequences [7] with ToSequence 3 deletes 1, 2, 3 and 7. A null
 * Sequences matches nothing, so only the ToSequence test applies.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Screenshots.ScreenshotsDeleteRequestHandling;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Screenshots.Storage;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDeleteService
{
    private readonly ScreenshotCaptureFileService _captureFileService;

    public ScreenshotsDeleteService(ScreenshotCaptureFileService captureFileService)
    {
        _captureFileService = captureFileService;
    }

    public async Task<Unit> HandleAsync(DeleteScreenshotsRequest request, CancellationToken cancellationToken)
    {
        var files = await _captureFileService.GetScreenshotsInRangeAsync(request.UserId, request.StorageId, System.DateTime.MinValue, System.DateTime.MaxValue,
            CaptureFileOrder.KeyAscending, cancellationToken).ConfigureAwait(false);
        foreach (var file in files.Where(a => request.Sequences?.Contains(a.Key.SequenceNumber) == true || a.Key.SequenceNumber <= request.ToSequence))
        {
            await _captureFileService.DeleteCaptureFileAsync(file, request.DeleteReason, cancellationToken).ConfigureAwait(false);
        }

        return Unit.Value;
    }
}
