using System.Diagnostics;
using Marquee.Server.Media;

namespace Marquee.Server.Playback;

/// <summary>
/// Streaming parameters for one transcode: the input file, the chosen audio track, an optional subtitle to
/// burn in, the start position and the source's size and bit rate (null when unknown).
/// </summary>
public sealed record StreamRequest(string InputPath, int? AudioIndex, SubtitleStream? BurnSubtitle, double StartSeconds,
									int? SourceWidth, int? SourceHeight, long? SourceBitrate, PlaybackPlan Plan, EncoderOptions Encoder,
									string? VideoCodec = null, LevellingFilter? Levelling = null,
									// Audio channel count of the output.
									int AudioChannels = 2);

/// <summary>
/// An active transcoding run for one user and one file. The directory holds the transcode's output, and
/// <see cref="Progress" /> tracks the running process.
/// </summary>
public sealed class StreamSession
{
	public required Guid Id { get; init; }
	public required Guid UserId { get; init; }
	public required Guid ItemId { get; init; }
	public required Guid FileId { get; init; }
	public required string Directory { get; init; }
	/// <summary>
	/// Fixed when the session is constructed. LastAccessUtc starts at that same moment and changes
	/// only through its setter.
	/// </summary>
	public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
	public DateTime LastAccessUtc { get; set; } = DateTime.UtcNow;

	/// <summary>
	/// Starts at -1 so that no segment counts as requested until the first request sets it.
	/// </summary>
	public int LastRequestedSegment { get; set; } = -1;

	public required PlaybackMethod Method { get; init; }
	public required double StartSeconds { get; init; }
	public required string Device { get; init; }

	public FfmpegProgress Progress { get; } = new();
	public required Process Process { get; init; }
	public bool Suspended { get; set; }
	public string? Error { get; set; }

	// the request the process was started from
	public StreamRequest Request { get; init; }

	/// <summary>
	/// Read live from the process on every access, so this can turn true while Error is still null.
	/// </summary>
	public bool Exited { get => Process.HasExited; }
}
