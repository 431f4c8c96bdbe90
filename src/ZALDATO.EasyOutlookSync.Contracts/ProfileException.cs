namespace ZALDATO.EasyOutlookSync.Contracts;

public class ProfileException : Exception
{
    public ProfileException(string message) : base(message)
    {
    }
}

/// <summary>Terminal connector rejection of an authoritative write.</summary>
public class WriteRejectedException : Exception
{
    /// <summary>
    /// Not sealed: ConcurrencyException derives from it, so catching this type also catches
    /// concurrency rejections; put subtype catch clauses first.
    /// </summary>
    public WriteRejectedException(string message) : base(message)
    {
    }
}

/// <summary>Retained concurrency subtype for incompatible endpoint revisions.</summary>
public sealed class ConcurrencyException : WriteRejectedException
{
    public ConcurrencyException(string message) : base(message)
    {
    }
}

public sealed class AlreadyRunningException : Exception
{
    public AlreadyRunningException(string message) : base(message)
    {
    }
}
