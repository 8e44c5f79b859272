using System.Globalization;
using System.Text.RegularExpressions;
using Marquee.Server.Photos;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace Marquee.Server.Media;

/// <summary>
/// Helpers for what a photo's metadata carries: when it was taken, what made it, and where.
/// </summary>
public static partial class PhotoInfo
{
    /// <summary>
    /// The still-image container extensions that are worth asking about.
    /// </summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".heic", ".heif", ".tif", ".tiff", ".bmp" };

    /// <summary>
    /// Goes by the extension alone, compared without regard to case; the file itself is never
    /// opened.
    /// </summary>
    public static bool IsPhoto(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>EXIF tag 0x9011, the zone offset of DateTimeOriginal ("+02:00").</summary>
    private const int OffsetTimeOriginal = 0x9011;

    /// <summary>
    /// Reads when, where and with what a photo was taken, and its pixel size, from its EXIF. Null when the
    /// file carries no readable metadata.
    /// </summary>
    public static PhotoMetadata? Read(string path)
    {
        IReadOnlyList<MetadataExtractor.Directory> dirs;
        try { dirs = ImageMetadataReader.ReadMetadata(path); }
        catch (Exception e) when (e is ImageProcessingException or IOException or UnauthorizedAccessException) { return null; }

        var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
        var sub = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        DateTime? taken = null;
        if (sub is not null && (sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var local)
                                || sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out local)))
            taken = ToUtc(local, sub.GetString(OffsetTimeOriginal));
        else if (ifd0 is not null && ifd0.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var changed))
            taken = ToUtc(changed, null);

        var gps = dirs.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
        // The null (0, 0) island is what a phone writes without a fix.
        if (gps is { } g && (g.IsZero || Math.Abs(g.Latitude) > 90 || Math.Abs(g.Longitude) > 180)) gps = null;

        var camera = CameraName(ifd0?.GetString(ExifDirectoryBase.TagMake), ifd0?.GetString(ExifDirectoryBase.TagModel));

        int? width = null, height = null;
        var jpeg = dirs.OfType<JpegDirectory>().FirstOrDefault();
        if (jpeg is not null && jpeg.TryGetInt32(JpegDirectory.TagImageWidth, out var jw) && jpeg.TryGetInt32(JpegDirectory.TagImageHeight, out var jh))
            (width, height) = (jw, jh);
        else if (sub is not null && sub.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out var ew) && sub.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out var eh))
            (width, height) = (ew, eh);

        if (taken is null && gps is null && camera is null && width is null) return null;
        return new PhotoMetadata(taken, gps?.Latitude, gps?.Longitude, camera, width, height);
    }

    // A camera EXIF date is local wall-clock time with no zone: the matching EXIF OffsetTime
    // turns it into UTC, and without one the server's own zone is assumed. Values before 1900
    // are the camera's "no time" sentinel, not a date.
    private static DateTime? ToUtc(DateTime local, string? offset)
    {
        if (local.Year < 1900) return null;
        if (offset is not null && TimeSpan.TryParseExact(offset.TrimStart('+', '-'), @"hh\:mm",
            CultureInfo.InvariantCulture, out var off))
        {
            // The sign was trimmed off before parsing, so it is put back here.
            if (offset.StartsWith('-')) off = -off;
            // The offset is the zone's lead on UTC, so it is subtracted: 14:00 at "+02:00" is
            // 12:00 UTC, and at "-05:00" it is 19:00 UTC.
            return DateTime.SpecifyKind(local - off, DateTimeKind.Utc);
        }
        return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>
    /// A display name for what made the photo: the make, with the model spoken once — "Nikon Z 50",
    /// not "Nikon NIKON Z 50". Some cameras already put the make in the model field. Null when
    /// there is nothing worth saying; never longer than the column allows.
    /// </summary>
    public static string? CameraName(string? make, string? model)
    {
        // Fixed-width EXIF text fields can end in NUL padding.
        make = make?.Trim().TrimEnd('\0');
        model = model?.Trim().TrimEnd('\0');
        if (string.IsNullOrEmpty(model)) return string.IsNullOrEmpty(make) ? null : make;
        if (string.IsNullOrEmpty(make)) return model;

        // The maker's trade spelling ("Nikon"). A maker's own name within the
        // model is the same maker, whatever form it came in.
        var first = make.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        first = first.Equals("NIKON", StringComparison.OrdinalIgnoreCase) ? "Nikon" : first;
        // Example: "Canon" with "Canon EOS R6" keeps the model as is; "SONY" with "ILCE-7M3" gives
        // "SONY ILCE-7M3".
        var name = model.StartsWith(first, StringComparison.OrdinalIgnoreCase) ? model : $"{first} {model}";
        return name.Length <= 200 ? name : name[..200];
    }

    /// <summary>
    /// An ISO 6709 location from a QuickTime atom or a Matroska tag: signed decimal degrees — lat
    /// ±90, lon ±180, which is why the axes can't be the other way round — with an altitude that
    /// the match simply leaves out. Null on a malformed string or the null (0, 0) island.
    /// </summary>
    public static (double Lat, double Lon)? ParseIso6709(string? value)
    {
        if (value is null) return null;
        // Only the start is anchored, so "+48.8577+002.2950+035.000/" yields (48.8577, 2.295) and
        // the altitude and slash are ignored.
        var m = Iso6709().Match(value);
        if (!m.Success
            || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            || Math.Abs(lat) > 90 || Math.Abs(lon) > 180
            || (lat == 0 && lon == 0)) return null;
        return (lat, lon);
    }

    [GeneratedRegex(@"^([+-]\d+(?:\.\d+)?)([+-]\d+(?:\.\d+)?)")]
    private static partial Regex Iso6709();
}
