/*
 * Exception for a requested item that does not exist, with an optional inner exception that
 * defaults to null.
 */
using System;

namespace Oblatix.ManicTime.Server;

public class NotFoundException : Exception
{
    public NotFoundException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
