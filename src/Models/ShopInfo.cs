namespace LorleVo.Models;

/// <summary>Static product/shop identity used in headers, footers, and filenames.</summary>
public static class ShopInfo
{
    public const string ProductName = "ElreMex Desk";
    /// <summary>
    /// Stamped into every job as app_version on create and on each TouchUpdated.
    /// </summary>
    public const string ProductVersion = "3.0.0";
    /// <summary>
    /// Application id for the update packaging.
    /// </summary>
    public const string PackId = "LorleVo";
    public const string ShopName = "ElreMex Solutions";
    public const string ShopLocation = "Lakeside WA";
    public const string Email = "office@tuning-shop.example";
    public const string WebsiteHost = "tuning-shop.example";
    public const string WebsiteUrl = "https://" + WebsiteHost;

    /// <summary>Hosted update feed root.</summary>
    public const string UpdateFeedUrl = "https://tuning-shop.example/app/";

    /// <summary>Must match Velopack pack -r (win-x86).</summary>
    public const string UpdateChannel = "win-x86";

    public const string RoadLoadDisclaimer =
        "Road-load kW is an estimate, not a dyno. Factory vs Modified. " +
        "Not a chassis, hub, or engine dynamometer.";
}
