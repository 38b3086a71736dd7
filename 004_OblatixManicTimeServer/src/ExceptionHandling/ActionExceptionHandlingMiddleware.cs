/*
 * Wraps the rest of the request pipeline and turns known exception types into HTTP error
 * responses, as long as the response has not started yet. The caught exception is first unwrapped
 * from any TargetInvocationException layers and then matched by type to a status code. Error-code
 * exceptions get an ErrorResponse object body, while security, validation, not-found and
 * concurrency exceptions get their message as plain text. Any other exception is rethrown, and
 * each handled one is logged at info level with its resulting status code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ExceptionHandling
{
    public class ActionExceptionHandlingMiddleware
    {
        private readonly RequestDelegate _next;

        public ActionExceptionHandlingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            
            try
            {
                await _next(context);
            }
            catch (Exception e) when (!context.Response.HasStarted)
            {
                string errorCodeText = null;
                Exception actualException = FindActualException(e);

                if (actualException is ErrorCodeException errorCodeException)
                {
                    // The subtype checks come before the fallback: OperationValidationException
                    // maps to 403, ConcurrencyValidationException maps to 409, and any other
                    // ErrorCodeException maps to 400.
                    if (errorCodeException is OperationValidationException)
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    }
                    else if (errorCodeException is ConcurrencyValidationException)
                    {
                        context.Response.StatusCode = StatusCodes.Status409Conflict;
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    }

                    // The error-code body is written only when the message is non-empty; otherwise
                    // the response carries just the status code set above.
                    if (!String.IsNullOrEmpty(actualException.Message))
                    {
                        // The ObjectResult has no status code of its own, so the status chosen
                        // above is kept.
                        await context.WriteResultAsync(new ObjectResult(new ErrorResponse(errorCodeException.ErrorCode)));
                    }
                    // Adds the error code to the log line below; for example, code X becomes "
                    // (X)".
                    errorCodeText = " (" + errorCodeException.ErrorCode + ")";
                }
                else if (actualException is SecurityException securityException)
                {
                    await WriteContentResultAsync(context, securityException.Message, StatusCodes.Status403Forbidden);
                }
                else if (actualException is ValidationException validationException)
                {
                    await WriteContentResultAsync(context, validationException.Message, StatusCodes.Status400BadRequest);
                }
                else if (actualException is NotFoundException notFoundException)
                {
                    await WriteContentResultAsync(context, notFoundException.Message, StatusCodes.Status404NotFound);
                }
                else if (actualException is ConcurrencyException concurrencyException)
                {
                    await WriteContentResultAsync(context, concurrencyException.Message, StatusCodes.Status409Conflict);
                }
                else
                {
                    // Rethrows the original caught exception, not the unwrapped one, and keeps its
                    // stack trace for outer handlers.
                    throw;
                }
                ApplicationLog.WriteInfo($"Error status code {context.Response.StatusCode} response returned for exception '{actualException.GetType().Name}'{errorCodeText}: {actualException.Message}");
            }
        }

        /// <summary>
        /// Strips nested TargetInvocationException wrappers, so TIE(TIE(NotFoundException)) yields
        /// the NotFoundException. If a wrapper has no inner exception, the loop ends on null and
        /// the original exception is returned instead.
        /// </summary>
        private Exception FindActualException(Exception exception)
        {
            Exception actualException = exception;
            while (actualException is TargetInvocationException)
            {
                actualException = actualException.InnerException;
            }
            return actualException ?? exception;
        }

        /// <summary>
        /// The status code is placed on the ContentResult itself, so it is applied together with
        /// the text/plain body when the result executes.
        /// </summary>
        private Task WriteContentResultAsync(HttpContext context, string content, int statusCode)
        {
            return context.WriteResultAsync(new ContentResult()
            {
                Content = content,
                ContentType = "text/plain",
                StatusCode = statusCode,
            });
        }
    }
}
