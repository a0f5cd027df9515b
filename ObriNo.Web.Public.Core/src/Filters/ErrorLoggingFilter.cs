/*
 * An MVC exception filter that logs an action's exception at error level. It never sets
 * ExceptionHandled, so the exception still goes on to the rest of the error handling.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace ObriNo.Web.Public.Core.Filters
{
    public class ErrorLoggingFilter : IExceptionFilter
    {
        private readonly ILogger<ErrorLoggingFilter> _logger;

        public ErrorLoggingFilter(ILogger<ErrorLoggingFilter> logger)
        {
            _logger = logger;
        }

        public void OnException(ExceptionContext context)
        {
            if (context.Exception != null)
                _logger.LogError(context.Exception, "Unhandled error");
        }
    }
}
