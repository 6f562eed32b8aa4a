namespace Pelritor.Platform.Windows;

/// <summary>The publisher behind a trusted Authenticode signature.</summary>
/// <param name="Subject">The signing certificate's subject.</param>
/// <param name="Issuer">The issuing CA's subject.</param>
/// <param name="KeySha256">The SHA-256 of the signer's public key, the stable publisher fingerprint.</param>
public sealed record AuthenticodeSigner(string Subject, string Issuer, string KeySha256)
{
    /// <summary>Whether <paramref name="other" /> was made by the same publishing identity.</summary>
    public bool SamePublisher(AuthenticodeSigner other) => Subject == other.Subject && Issuer == other.Issuer;
}
