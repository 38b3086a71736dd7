/*
 * Reads and saves the server's work-free dates under ui-api/workFreeDays, and both actions assert
 * EditWorktimeSettings. The dates travel as one string: WorkFreeDayService produces it for GET and
 * parses it on save.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.WorkFreeDays;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/workFreeDays")]
public class WorkFreeDaysController : Controller
{
    private readonly WorkFreeDayService _workFreeDayService;
    private readonly IAuthorizer _authorizer;
    public WorkFreeDaysController(WorkFreeDayService workFreeDayService, IAuthorizer authorizer)
    {
        _workFreeDayService = workFreeDayService;
        _authorizer = authorizer;
    }


    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings).ConfigureAwait(false);
        return new WorkFreeDaysViewModel
        {
            WorkFreeDays = await _workFreeDayService.GetWorkFreeDatesAsContentAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    [Authorize]
    [HttpPost("saveWorkFreeDays")]
    public async Task<IActionResult> SaveWorkFreeDays(string dates)
    {
        // Callers holding ModifyNotAllowed get false back and nothing is saved. A successful save
        // returns true.
        bool modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed).ConfigureAwait(false);
        if(modifyNotAllowed)
        {
            return new ObjectResult(false);
        }
        
        await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings).ConfigureAwait(false);
        try
        {
            await _workFreeDayService.SaveWorkFreeDatesAsync(dates).ConfigureAwait(false);
        }
        catch (FormatException)
        {
            return new StatusCodeResult(400);
        }


        return new ObjectResult(true);
    }
}
