/*
 * Gives a synchronous Authenticode verdict for a file through WinVerifyTrust, plus a publisher
 * name read from the signing certificate. Check copies a file-info struct into unmanaged memory,
 * points the trust data at it, runs a verify action and then a close action, and frees that memory
 * in a finally block. It maps the returned HRESULT to Signed, Unsigned, Unknown or Invalid.
 * ProcessCatalog's background worker is its caller.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace WeldaDor.Monitoring;

/// Synchronous Authenticode verdict via WinVerifyTrust. Call only off the
/// render path, it does disk I/O.
static partial class Signature
{
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    const uint UiNone = 2, ChoiceFile = 1, ActionVerify = 1, ActionClose = 2;
    // Cache-only revocation: no CRL/OCSP network I/O.
    const uint RevocationCheckNone = 0x10, CacheOnlyUrlRetrieval = 0x1000;

    /// <summary>
    /// Sequential layout whose field order and widths must match the native trust-data struct,
    /// since Size tells the API which version it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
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
    /// <summary>
    /// Unicode CharSet makes Path marshal as a wide string, which StructureToPtr allocates
    /// natively.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TrustFileInfo { public uint Size; public string Path; public nint File, KnownSubject; }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    public static (SignatureStatus Status, string? Publisher) Check(string path)
    {
        var fi = new TrustFileInfo { Size = (uint)Marshal.SizeOf<TrustFileInfo>(), Path = path };
        nint pFi = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
        // The native copy of Path created here is why DestroyStructure must run before
        // FreeHGlobal.
        Marshal.StructureToPtr(fi, pFi, false);

        var td = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = UiNone, UnionChoice = ChoiceFile,
            File = pFi, StateAction = ActionVerify,
            ProvFlags = RevocationCheckNone | CacheOnlyUrlRetrieval,
        };
        // A local copy, because the static readonly Guid can't be passed by ref.
        var action = GenericVerifyV2;
        try
        {
            uint hr = (uint)WinVerifyTrust(nint.Zero, ref action, ref td);
            // The close call releases state the verify call kept, before the result is mapped.
            td.StateAction = ActionClose;
            WinVerifyTrust(nint.Zero, ref action, ref td);

            // For example, 0x80070005 masked with 0xFFFF0000 gives 0x80070000, so it becomes
            // Unknown, not Invalid.
            return hr switch
            {
                0 => (SignatureStatus.Signed, Publisher(path)),
                0x800B0100 or 0x800B0001 or 0x800B0003 => (SignatureStatus.Unsigned, null),
                0x80092003 => (SignatureStatus.Unknown, null),   // CRYPT_E_FILE_ERROR: couldn't read the file
                _ when (hr & 0xFFFF0000) == 0x80070000 => (SignatureStatus.Unknown, null), // Win32 error
                _ => (SignatureStatus.Invalid, Publisher(path)),
            };
        }
        finally
        {
            Marshal.DestroyStructure<TrustFileInfo>(pFi);
            Marshal.FreeHGlobal(pFi);
        }
    }

    /// CN extraction from the cert subject. Best-effort display text.
    static string? Publisher(string path)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            // Captures a quoted CN or everything up to the next comma; otherwise the full subject
            // is returned.
            var m = CommonName().Match(cert.Subject);
            return m.Success ? m.Groups[1].Value.Trim('"') : cert.Subject;
        }
        catch { return null; }
    }

    [System.Text.RegularExpressions.GeneratedRegex("CN=(\"[^\"]+\"|[^,]+)")]
    private static partial System.Text.RegularExpressions.Regex CommonName();
}
