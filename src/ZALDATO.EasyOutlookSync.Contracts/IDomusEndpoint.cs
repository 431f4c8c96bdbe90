namespace ZALDATO.EasyOutlookSync.Contracts;

/// <summary>
/// Domus endpoint with an identity probe.
/// </summary>
public interface IDomusEndpoint : ISyncEndpoint, IAsyncDisposable
{
    /// <summary>
    /// Implementations that keep the default ContactLicenseIdentity license contacts under their
    /// plain Identity.
    /// </summary>
    Task<string> ProbeAsync(CancellationToken cancellationToken);

    /// <summary>Exact licensing domain used by identity and quota endpoints.</summary>
    string ContactLicenseIdentity
        => Identity;
}
