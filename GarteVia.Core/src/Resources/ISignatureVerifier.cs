using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Resources;

/// <summary>Checks a downloaded file's signature and publisher, so a tampered update can never be launched.</summary>
public interface ISignatureVerifier
{
    /// <remarks>A bad signature is a <see cref="SignatureCheck"/> the caller must read.</remarks>
    SignatureCheck Verify(WinPath file);
}
