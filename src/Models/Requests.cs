namespace GalveBex.Models;

/// <summary>
/// Body of a POST /print request. Mirrors the old /api/receipt shape but is
/// format-aware: the caller either supplies a base64 PNG (if it rendered
/// client-side) or an HTML/bodyHtml the service rasterises itself.
/// </summary>
public sealed record PrintRequest
{
    /// <summary>"terminal" | "regular" | "greeting". Drives binding lookup and render size.</summary>
    public string Role { get; init; } = "terminal";

    /// <summary>"png" | "html" | "text".</summary>
    public string Format { get; init; } = "png";

    /// <summary>base64 of either a PNG bytes or a UTF-8 HTML doc — auto-detected.</summary>
    public string DataBase64 { get; init; } = "";

    /// <summary>
    /// Unset, Copies stays 1 while booleans and the width fall back to false and 0.
    /// </summary>
    public int Copies { get; init; } = 1;
    public bool OpenDrawer { get; init; }
    public double SourceWidthCssPx { get; init; }
    public bool Trim { get; init; } = true;
    /// <summary>Paper size for plain (unbound) printer queues — "A4" | "Letter" | "Label". Ignored
    /// when the role is bound to a specific printer/size (the binding decides then).</summary>
    public string PageSize { get; init; } = "A4";
    /// <summary>Portrait vs landscape for plain printer queues.</summary>
    public bool Landscape { get; init; } = false;
}

/// <summary>
/// Error stays null unless Fail supplied it.
/// </summary>
public sealed record ApiResult(bool Ok, string? Error = null)
{
    /// <summary>
    /// One shared instance: the record is immutable, so every success can return the same object.
    /// </summary>
    public static readonly ApiResult Success = new(true);
    public static ApiResult Fail(string error) => new(false, error);
}
