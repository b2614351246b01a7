/*
 * Defines a sealed exception type for recording analysis failures, carrying a message and
 * optionally its cause.
 */
using System;

namespace Goaheadinator.Services;

public sealed class RecordingAnalysisException : Exception
{
    public RecordingAnalysisException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Passes the cause to the base class, which exposes it as InnerException.
    /// </summary>
    public RecordingAnalysisException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
