using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pelritor.Platform.Windows;

public static partial class Elevation
{
    /// <summary>TOKEN_QUERY.</summary>
    private const uint TokenQuery = 0x0008;

    /// <summary>TOKEN_INFORMATION_CLASS values: TokenElevation and TokenIntegrityLevel.</summary>
    private const int TokenElevation = 20, TokenIntegrityLevel = 25;

    /// <summary>The integrity level of a process, read from its token's mandatory label, and whether the token is elevated.</summary>
    [SupportedOSPlatform("windows")]
    private static unsafe IntegrityLevel LevelOfProcess(nint process, out bool elevated)
    {
        elevated = false;
        if (!NativeMethods.OpenProcessToken(process, TokenQuery, out var token))
        {
            return IntegrityLevel.Unknown;
        }

        try
        {
            uint elevation = 0;
            if (NativeMethods.GetTokenInformation(token, TokenElevation, (nint)(&elevation), sizeof(uint), out _))
            {
                elevated = elevation != 0;
            }

            _ = NativeMethods.GetTokenInformation(token, TokenIntegrityLevel, 0, 0, out var length);
            if (length == 0)
            {
                return IntegrityLevel.Unknown;
            }

            var label = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!NativeMethods.GetTokenInformation(token, TokenIntegrityLevel, label, length, out _))
                {
                    return IntegrityLevel.Unknown;
                }

                // TOKEN_MANDATORY_LABEL starts with the SID pointer; the level is the SID's last sub-authority.
                var sid = Marshal.ReadIntPtr(label);
                var count = *NativeMethods.GetSidSubAuthorityCount(sid);
                var rid = *NativeMethods.GetSidSubAuthority(sid, (uint)(count - 1));
                return rid switch
                {
                    < 0x1000 => IntegrityLevel.Untrusted,
                    < 0x2000 => IntegrityLevel.Low,
                    < 0x3000 => IntegrityLevel.Medium,
                    < 0x4000 => IntegrityLevel.High,
                    _ => IntegrityLevel.System,
                };
            }
            finally
            {
                Marshal.FreeHGlobal(label);
            }
        }
        finally
        {
            _ = NativeMethods.CloseHandle(token);
        }
    }
}
