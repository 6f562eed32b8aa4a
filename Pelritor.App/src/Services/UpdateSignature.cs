/*
 * Checks that a byte array carries a valid ECDSA signature from a given public key, with both the
 * signature and the key passed as base64 text. It also defines the exception for a download that
 * arrived but failed that check. Verify reports every malformed or failing input as false instead
 * of throwing.
 */
using System;
using System.Security.Cryptography;

namespace Pelritor.App.Services;

/// <summary>
/// Verification of the update bundles themselves, separate from TLS. A TLS hop
/// protects the connection and not the file: a redirect to an attacker's host
/// presents that host's certificate, not the project's, so "downloaded over
/// HTTPS" says nothing about who wrote the installer. A signature does.
/// </summary>
internal static class UpdateSignature
{
    /// <summary>The extension of a signature file.</summary>
    public const string Extension = ".sig";

    /// <summary>ECDSA P-256 over SHA-256, raw r||s — 64 bytes whatever the key size says.</summary>
    public static bool Verify(byte[] data, string signature, string publicKey)
    {
        try
        {
            using ECDsa key = ECDsa.Create();
            // The key is the base64 of a DER SubjectPublicKeyInfo, and surrounding whitespace is
            // trimmed first. Unreadable base64 or an unreadable key throws into the catch below,
            // which returns false.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);

            // Only P-256 keys are accepted; a key on any other curve is rejected
            // before the signature is looked at.
            ECParameters parameters = key.ExportParameters(includePrivateParameters: false);
            if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                return false;

            byte[] bytes = Convert.FromBase64String(signature.Trim());
            // A P-256 fixed-field signature is two 32-byte halves. Any other length after base64
            // decoding is rejected without calling VerifyData.
            return bytes.Length == 64 &&
                   key.VerifyData(data, bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}

/// <summary>
/// A download that reached this machine and then failed to prove where it came
/// from, as opposed to one that did not download at all.
/// </summary>
internal sealed class UpdateVerificationException(string message) : System.IO.IOException(message);
