/*
 * Declares the WinTrust interop needed to check a file's Authenticode signature: the option
 * constants, the two marshalled structures and the WinVerifyTrust and WTHelper entry points.
 * TrustedSigner is the public entry, and a null result means no verdict. It returns null on other
 * operating systems, and also when the verification call throws a missing-DLL, missing-entry-point
 * or cryptographic exception. Any other exception reaches the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Pelritor.Core.Platform;

namespace Pelritor.Platform.Windows;

/// <summary>
///     Checks an executable's Authenticode signature against the running machine's trust store.
/// </summary>
public static partial class Authenticode
{
    private const nint InvalidWindow = -1;

    // Certificate and signature verification: WINTRUST.H.
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>WINTRUST_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        /// <summary>
        /// Fields are marshalled in declaration order, so their order and widths must match the
        /// native structure exactly, and cbStruct must carry the structure's size.
        /// </summary>
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        /// <summary>
        /// Selects which union member pFile is read as; with WTD_CHOICE_FILE it points to a
        /// WINTRUST_FILE_INFO.
        /// </summary>
        public uint dwUnionChoice;
        public nint pFile;
        /// <summary>
        /// A WTD_STATEACTION_VERIFY call leaves provider state in hWVTStateData, which has to be
        /// released by a second call with WTD_STATEACTION_CLOSE.
        /// </summary>
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Same layout rule as WINTRUST_DATA: sequential fields, with cbStruct set to this
        /// structure's size.
        /// </summary>
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary><c>WinVerifyTrust</c>.</summary>
    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary><c>WTHelperProvDataFromStateData</c>.</summary>
    [LibraryImport("wintrust.dll")]
    private static partial nint WTHelperProvDataFromStateData(nint stateData);

    /// <summary><c>WTHelperGetProvSignerFromChain</c>.</summary>
    [LibraryImport("wintrust.dll")]
    private static partial nint WTHelperGetProvSignerFromChain(nint providerData, uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    /// <summary><c>WTHelperGetProvCertFromChain</c>.</summary>
    [LibraryImport("wintrust.dll")]
    private static partial nint WTHelperGetProvCertFromChain(nint signer, uint certificateIndex);

    /// <summary>The signer if the executable's signature chains to a certificate the machine trusts.</summary>
    [SuppressMessage("Reliability", "CA1031",
        Justification = "wintrust.dll may be absent or reject the file; either way there is no verdict, not an error.")]
    public static AuthenticodeSigner? TrustedSigner(string path, bool checkRevocation)
    {
        // Off Windows there is no trust store to ask, so there is no signer.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return Verify(path, checkRevocation);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
