/*
 * Times each MVC action as a profiler task named after the action, which closes once next()
 * completes or throws.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Profiling;

public class ActionProfilerFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        using (Profiler.Task(context.ActionDescriptor.DisplayName))
        {
            await next();
        }
    }
}
