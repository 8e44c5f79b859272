namespace Marquee.Server.Media;

/// <summary>
/// Why TMDb/images are failing, for the Settings banner. A success records its time and
/// clears that stream's failure, so "failing" means the last attempt failed and nothing
/// has worked since.
/// </summary>
public sealed class MetadataHealth
{
    /// <summary>
    /// One lock covers all four fields, so Snapshot reads them as one consistent set.
    /// </summary>
    private readonly Lock _lock = new();
    private DateTime? _apiOk, _imagesOk;
    private Problem? _api, _images;

    public void ApiOk() { using (_lock.EnterScope()) { _apiOk = DateTime.UtcNow; _api = null; } }
    /// <summary>
    /// A failure leaves the last success time in place, so the banner can show when TMDb last
    /// worked.
    /// </summary>
    public void ApiFailed(string code, string detail) { using (_lock.EnterScope()) _api = new Problem(code, detail, DateTime.UtcNow); }
    public void ImageOk() { using (_lock.EnterScope()) { _imagesOk = DateTime.UtcNow; _images = null; } }
    public void ImageFailed(string code, string detail) { using (_lock.EnterScope()) _images = new Problem(code, detail, DateTime.UtcNow); }

    public (DateTime? apiOk, Problem? api, DateTime? imagesOk, Problem? images) Snapshot()
    { using (_lock.EnterScope()) return (_apiOk, _api, _imagesOk, _images); }

    /// <summary>Collapses an HTTP failure to a code -- timeout / dns / tls, http when a status came back,
    /// otherwise unreachable -- so the banner can explain "DNS failed" more usefully than the exception's prose.</summary>
    public static string Classify(Exception ex) => ex switch
    {
        TaskCanceledException => "timeout",
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "dns",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "tls",
        HttpRequestException { StatusCode: not null } => "http",
        HttpRequestException => "unreachable",
        _ => "error",
    };

    /// <summary>
    /// AtUtc is when the failure was recorded, in UTC.
    /// </summary>
    public sealed record Problem(string Code, string Detail, DateTime AtUtc);
}
