using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pelritor.Platform.Windows;

public static partial class Authenticode
{
    /// <summary>Asks WinVerifyTrust about the file's embedded signature and, when it is trusted, reads the signer's certificate from the verified chain.</summary>
    private static AuthenticodeSigner? Verify(string path, bool checkRevocation)
    {
        var action = GenericVerifyV2;
        var filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
            }, fileInfo, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = checkRevocation ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT : 0,
            };
            var result = WinVerifyTrust(InvalidWindow, ref action, ref data);
            try
            {
                if (result != 0)
                {
                    return null;
                }

                var provider = WTHelperProvDataFromStateData(data.hWVTStateData);
                var signer = provider == 0 ? 0 : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                var certificate = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer, 0);
                if (certificate == 0)
                {
                    return null;
                }

                // CRYPT_PROVIDER_CERT: a DWORD size, then (pointer-aligned) the certificate context.
                using var signing = new X509Certificate2(Marshal.ReadIntPtr(certificate, IntPtr.Size));
                return new AuthenticodeSigner(signing.Subject, signing.Issuer,
                    Convert.ToHexString(SHA256.HashData(signing.PublicKey.ExportSubjectPublicKeyInfo())));
            }
            finally
            {
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                _ = WinVerifyTrust(InvalidWindow, ref action, ref data);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }
}
