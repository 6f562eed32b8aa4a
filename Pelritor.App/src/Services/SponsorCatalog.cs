using Pelritor.Core;

namespace Pelritor.App.Services;

/// <summary>
/// One possible support destination.
/// </summary>
public sealed record SponsorLink(string Id, string Name, string Url, string Icon, string Color);

/// <summary>
/// Korean routes to the Korean platform first and then retains the established
/// global platforms in their original order.
/// </summary>
public static class SponsorLinks
{
    public const string GitHubSponsorsUrl = "https://github.com/sponsors/SolvaTor";
    public const string FairyUrl = "https://fairy.hada.io/@pelritor";
    public const string PatreonUrl = "https://patreon.com/SolvaTor";
    public const string KoFiUrl = "https://ko-fi.com/solvator";
    public const string PayPalUrl = "https://paypal.me/solvator";

    /// <summary>
    /// Korean leads with Fairy, then GitHub Sponsors and the rest; every other language leads
    /// with GitHub Sponsors and ends with Fairy.
    /// </summary>
    public static IReadOnlyList<SponsorLink> For(string language)
        => language == "ko"
            ? [Fairy, GitHub, Patreon, KoFi, PayPal]
            : [GitHub, Patreon, KoFi, PayPal, Fairy];

    private static readonly SponsorLink GitHub = new("github", "GitHub Sponsors", GitHubSponsorsUrl, "Brand.GitHubSponsors", "#BF3989");
    private static readonly SponsorLink Fairy = new("fairy", "Fairy", FairyUrl, "Icon.Heart", "#2E9E6B");
    private static readonly SponsorLink Patreon = new("patreon", "Patreon", PatreonUrl, "Brand.Patreon", "#141518");
    private static readonly SponsorLink KoFi = new("kofi", "Ko-fi", KoFiUrl, "Brand.KoFi", "#FF5E5B");
    private static readonly SponsorLink PayPal = new("paypal", "PayPal", PayPalUrl, "Brand.PayPal", "#003087");
}
