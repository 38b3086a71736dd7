using System;

namespace Oblatix.ManicTime.Server;

/// <summary>What the request names does not exist; the web API answers 404.</summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
