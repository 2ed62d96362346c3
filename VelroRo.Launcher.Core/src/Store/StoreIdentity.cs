namespace VelroRo.Launcher.Core.Store;

/// <summary>
/// Who the launcher is talking to, and what it is allowed to see. The viewer never
/// decides their own access — the store decides, from the access token.
/// </summary>
public sealed class StoreIdentity
{
    /// <summary>How the viewer was identified, e.g. anonymous, token or unknown.</summary>
    public string Kind { get; set; } = "anonymous";
    /// <summary>
    /// Set by the store. For a folder store without me.json, this and CanSeePrivate follow whether
    /// a token is configured.
    /// </summary>
    public bool Authenticated { get; set; }
    public string? Name { get; set; }
    public bool CanSeePrivate { get; set; }
    /// <summary>
    /// Empty by default, never null unless the JSON sets it so.
    /// </summary>
    public string[] Entitlements { get; set; } = Array.Empty<string>();
}
