using System.ComponentModel;
using SkiaSharp;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Media;

/// <summary>
/// Artwork the app makes for things nobody else indexed — a thumbnail of a personal photo, a
/// frame from a home video. Keyed by item id, so it is found again without a database round
/// trip; cached under the configured artwork directory like everything else, and told apart from
/// matched artwork by the mq- prefix, so no matching run ever mistakes it for someone else's.
///
/// Photos are scaled with SkiaSharp; FFmpeg stays for video frames and for what SkiaSharp
/// cannot decode.
/// </summary>
public sealed class LocalArtwork(AppPaths paths, FfmpegTools tools, ILogger<LocalArtwork> log)
{
    /// <summary>
    /// Limits on the long edge, in pixels.
    /// </summary>
    public const int ThumbSize = 720, ViewSize = 2560;

    /// <summary>
    /// The thumbnail and the viewing copy share one name; only the folder tells them apart.
    /// </summary>
    public static string FileName(Guid itemId) => $"mq-{itemId:N}.jpg";
    public static bool IsLocal(string file) => file.StartsWith("mq-", StringComparison.Ordinal);

    public string Folder => Path.Combine(paths.Artwork, "local");
    public string ThumbPath(Guid itemId) => Path.Combine(Folder, FileName(itemId));
    private string ViewPath(Guid itemId) => Path.Combine(Folder, "view", FileName(itemId));

    /// <summary>
    /// A thumbnail big enough for the timeline grid: the photo scaled down and turned upright
    /// by its EXIF orientation (most camera JPEGs rely on it). Falls back to FFmpeg for the formats
    /// SkiaSharp cannot decode. Never upscales. Returns false when those fail too.
    /// </summary>
    public async Task<bool> MakePhotoThumbAsync(Guid itemId, string source, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        // PhotoViewAsync reuses any file it finds, so removing it here is what makes the next view
        // rebuild from the new source.
        DeleteIfThere(ViewPath(itemId));     // a re-sync may have changed the orientation

        // Example: a 6000×4000 photo becomes 720×480.
        return Resize(source, ThumbPath(itemId), ThumbSize, quality: 80) || await FfmpegImageAsync(source, ThumbPath(itemId), ThumbSize, null, ct);
    }

    /// <summary>
    /// A large copy for viewing — the same resize as the thumbnail, with more edge and better
    /// quality, in its own folder so the two never contend for a name. Made once and reused.
    /// Null on any failure, so the caller falls back to the thumbnail.
    /// </summary>
    public async Task<string?> PhotoViewAsync(Guid itemId, string source, CancellationToken ct)
    {
        var path = ViewPath(itemId);
        // Once made, a copy is served until Delete or the next thumbnail run removes it.
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        return (Resize(source, path, ViewSize, quality: 85) || await FfmpegImageAsync(source, path, ViewSize, null, ct)) ? path : null;
    }

    /// <summary>A poster-sized frame from the video itself, so the timeline shows footage.</summary>
    public async Task<bool> MakeVideoFrameAsync(Guid itemId, string source, double atSeconds, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        return await FfmpegImageAsync(source, ThumbPath(itemId), 1280, atSeconds, ct);
    }

    public void Delete(Guid itemId) { DeleteIfThere(ThumbPath(itemId)); DeleteIfThere(ViewPath(itemId)); }

    private static void DeleteIfThere(string path) { if (File.Exists(path)) File.Delete(path); }

    private bool Resize(string source, string target, int longEdge, int quality)
    {
        try
        {
            using var codec = SKCodec.Create(source);
            if (codec is null) return false;

            var info = codec.Info;
            // Capped at 1 so small images keep their size: 4032×3024 at 2560 gives 0.635, and
            // 640×480 gives 1.
            var scale = Math.Min(1.0, (double)longEdge / Math.Max(info.Width, info.Height));

            // Decode at the nearest size the codec offers, then resize to the exact size,
            // then turn upright.
            var decodeScale = (float)Math.Max(scale, 1e-4);
            // The codec may offer only certain reduced sizes, so this can differ from the target
            // and the exact resize below is still needed. The floor above keeps the scale
            // positive.
            var decoded = codec.GetScaledDimensions(decodeScale);
            using var native = SKBitmap.Decode(codec, new SKImageInfo(
                decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            if (native is null) return false;

            // At least one pixel: a 100000×10 strip at 720 would otherwise round its height to
            // zero.
            var w = Math.Max(1, (int)Math.Round(info.Width * scale));
            var h = Math.Max(1, (int)Math.Round(info.Height * scale));
            // Copy rather than reuse native, so the two using declarations never dispose the same
            // bitmap twice.
            using var shrunk = native.Width == w && native.Height == h
                ? native.Copy()
                : native.Resize(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
            if (shrunk is null) return false;

            // Turned after shrinking, so the rotation draws the smaller bitmap; a quarter turn
            // swaps width and height but keeps the long edge.
            using var upright = Orient(shrunk, codec.EncodedOrigin);
            using var image = SKImage.FromBitmap(upright);
            using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            if (jpeg is null) return false;

            // Write beside, then move over — a crash must not leave half an image behind.
            var temp = target + ".tmp";
            using (var stream = File.Create(temp)) jpeg.SaveTo(stream);
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            log.LogDebug(ex, "Could not resize {Path}", source);
            return false;   // oversized, unreadable, not an image at all
        }
    }

    /// <summary>
    /// Redraw a bitmap so its origin is the top-left corner — the eight EXIF orientations are
    /// rotations, some of them accompanied by a mirror.
    /// </summary>
    private static SKBitmap Orient(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        // A copy for the same reason as in Resize: the caller disposes the result and the input
        // separately.
        if (origin == SKEncodedOrigin.TopLeft) return bitmap.Copy();

        // Origins 5..8 are stored a quarter turn away, so width and height swap.
        bool quarterTurned = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var w = quarterTurned ? bitmap.Height : bitmap.Width;
        var h = quarterTurned ? bitmap.Width : bitmap.Height;

        var upright = new SKBitmap(w, h, false);
        using var canvas = new SKCanvas(upright);
        // Canvas calls compose so that the last one acts on the bitmap first: the mirror, then the
        // turn, then the shift back into the visible area.
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                canvas.Scale(-1, 1, bitmap.Width / 2f, 0); break;
            case SKEncodedOrigin.BottomRight:
                canvas.RotateDegrees(180, bitmap.Width / 2f, bitmap.Height / 2f); break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Scale(1, -1, 0, bitmap.Height / 2f); break;
            case SKEncodedOrigin.LeftTop:       // mirrored across the diagonal
                canvas.Translate(0, 0); canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop:      // a quarter turn clockwise
                canvas.Translate(upright.Width, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom:   // a quarter turn clockwise, mirrored
                canvas.Translate(upright.Width, upright.Height);
                canvas.RotateDegrees(90); canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.LeftBottom:    // a quarter turn anticlockwise
                canvas.Translate(0, upright.Height); canvas.RotateDegrees(-90); break;
        }
        canvas.DrawBitmap(bitmap, 0, 0);
        return upright;
    }

    private async Task<bool> FfmpegImageAsync(string source, string target, int longEdge,
        double? atSeconds, CancellationToken ct)
    {
        // The .jpg ending lets FFmpeg choose its image output from the name.
        var temp = target + ".tmp.jpg";
        // Only the long edge is capped, never above the source; -2 keeps the aspect with an even
        // length, so 1920×1080 at 1280 gives 1280×720.
        var scale = $"scale='if(gt(iw,ih),min({longEdge},iw),-2)':'if(gt(iw,ih),-2,min({longEdge},ih))'";
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y" };
        // Invariant culture keeps the decimal point a dot, as in 12.5.
        if (atSeconds is { } at)
            args.AddRange(["-ss", at.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)]);
        args.AddRange(["-i", source]);
        // A single frame at a non-keyframe point is usually a smear across grey; thumbnail= picks
        // a representative frame from a window, so ask it to choose among the frames after -ss.
        args.AddRange(["-vf", atSeconds is null ? scale : $"thumbnail=48,{scale}",
                       "-frames:v", "1", "-q:v", "3", temp]);

        try
        {
            var r = await FfmpegTools.RunAsync(tools.FfmpegPath, args, TimeSpan.FromMinutes(1), ct);
            // A zero exit does not prove a picture was written, so the file is checked too.
            if (r.ExitCode != 0 || !File.Exists(temp) || new FileInfo(temp).Length == 0)
            {
                log.LogDebug("No picture from {Path}: {Error}", source, FfmpegTools.LastLine(r.StdErr));
                File.Delete(temp);
                return false;
            }
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            log.LogDebug(ex, "ffmpeg failed for {Path}", source);
            return false;
        }
    }
}
