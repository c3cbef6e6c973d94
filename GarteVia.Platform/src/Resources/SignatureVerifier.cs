using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Resources;

namespace GarteVia.Platform.Resources;

/// <summary>
/// Authenticode through WinVerifyTrust, the check Windows itself makes before it runs a download,
/// and the name of whoever signed the file.
/// </summary>
public sealed partial class SignatureVerifier : ISignatureVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00aac56b-cd44-11d0-8cc2-00c04fc295ee");
    private const uint UiNone = 2, RevokeWholeChain = 1, ChoiceFile = 1, ActionVerify = 1, ActionClose = 2;
    private const uint RevocationCheckChainExcludeRoot = 0x80;

    private struct FileInfo
    {
        public uint Size;
        public nint FilePath, File, KnownSubject;
    }

    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProvFlags, UiContext;
        public nint SignatureSettings;
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint window, in Guid action, ref TrustData data);

    public SignatureCheck Verify(WinPath file)
    {
        var path = Marshal.StringToHGlobalUni(file.Value);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = path }, fileInfo, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = UiNone, RevocationChecks = RevokeWholeChain,
                UnionChoice = ChoiceFile, File = fileInfo, StateAction = ActionVerify, ProvFlags = RevocationCheckChainExcludeRoot,
            };
            var trusted = WinVerifyTrust(-1, GenericVerifyV2, ref data) == 0;
            // The state the check kept is released whatever it found.
            data.StateAction = ActionClose;
            WinVerifyTrust(-1, GenericVerifyV2, ref data);
            return new SignatureCheck(trusted, Signer(file.Value) ?? string.Empty);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(path);
        }
    }

    /// <summary>The signer's name ("NVIDIA Corporation") from the file's embedded signature, or null when it has none.</summary>
    internal static string? Signer(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057 // a signed file's certificate has no loader of its own
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return certificate.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } name ? name : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
