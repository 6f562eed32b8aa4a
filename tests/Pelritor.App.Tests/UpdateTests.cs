/*
 * Checks two parts of updating: a download's signature is accepted only against the public key
 * that made it, and release notes are gathered for the versions after the installed one up to the
 * offered one, newest first, along with the strictest update level among them.
 */
using System.Security.Cryptography;
using Pelritor.App.Services;
using Xunit;

namespace Pelritor.App.Tests;

public class UpdateTests
{
    [Fact]
    public void A_download_signed_with_another_key_is_refused()
    {
        var data = "setup"u8.ToArray();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Convert.ToBase64String(other.SignData(data, HashAlgorithmName.SHA256));

        Assert.False(UpdateSignature.Verify(data, forged, UpdateService.PublicKey));
        // Given the signing key's own public half, as base64 of its SubjectPublicKeyInfo, the same
        // signature verifies, so the refusal above comes from the key and not from the encoding.
        Assert.True(UpdateSignature.Verify(data, forged, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
    }

    [Fact]
    public void The_strictest_level_of_the_skipped_releases_is_read_from_their_notes()
    {
        var notes = ReleaseNotes.Between(
        [
            ("v1.1.0", "Fixes\n<!-- update\nlevel: required\nen: Safer downloads\n-->"),
            ("v1.2.0", "<!-- update\nlevel: optional\n-->"),
            ("v2.0.0", "<!-- update\nlevel: required\n-->"),
        ], "1.0.0", "1.2.0");

        // Versions lose their leading v; v2.0.0 lies past the offered 1.2.0 and is left out, so
        // Required comes from v1.1.0 alone.
        Assert.Equal(["1.2.0", "1.1.0"], notes.Select(n => n.Version));
        Assert.Equal(UpdateLevel.Required, ReleaseNotes.Highest(notes));
        Assert.Equal(["Safer downloads"], notes[1].In("en"));
    }
}
