// Stand-in for the SeriousBit.Licensing library, which no package registry serves. It has only the
// members UserLicenseVerifier calls and accepts no key, so the licence check stays in force and the
// program runs as the free edition.
namespace SeriousBit.Licensing;

public sealed class SerialException : Exception
{
    public SerialException(string message) : base(message)
    {
    }
}

public sealed class SerialsManager : IDisposable
{
    public SerialsManager(string developerName, string developerSerial)
    {
    }

    public string PublicKey { get; set; } = "";

    // No key is valid: the real verification cannot be had here.
    public bool IsValid(string serial) => false;

    public bool HasExpirationDate(string serial) => throw new SerialException("Der Lizenzschlüssel ist ungültig.");

    public DateTime GetExpirationDate(string serial) => throw new SerialException("Der Lizenzschlüssel ist ungültig.");

    public void Dispose()
    {
    }
}
