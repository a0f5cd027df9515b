/*
 * Strips nested AggregateException layers by following each layer's first inner exception until it
 * reaches a non-aggregate exception or an aggregate with no inner.
 */
using System;

namespace ObriNo.Core.Extensions
{
    public static class AggregateExceptionExtensions
    {
        public static Exception Unwrap(this AggregateException e)
        {
            Exception exception = e;
            while (exception.InnerException != null && exception is AggregateException)
            {
                exception = exception.InnerException;
            }
            return exception;
        }
    }
}
