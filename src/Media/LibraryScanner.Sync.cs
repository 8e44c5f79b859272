using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public sealed partial class LibraryScanner
{
	/// <summary>
	/// Brings the library's file rows in line with its folders: new files are placed under an item (created
	/// as needed), files whose size or time changed are queued for a new probe, sidecar subtitles are kept in
	/// step, and rows for files that are gone are removed together with the items they leave empty. Files
	/// under a folder that cannot be reached are left alone, so an offline share never empties a library.
	/// </summary>
	private async Task<(int added, int changed, int removed, int fileCount, string? error)> SyncFilesAsync(
		MarqueeDb db, Library library, CancellationToken ct)
	{
		var found = new Dictionary<string, FoundFile>(StringComparer.Ordinal);
		var subtitles = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		var reachable = new List<string>();
		string? error = null;
		foreach (var root in library.Folders)
		{
			await shares.EnsureConnectedAsync(root, ct);
			if (!Directory.Exists(root))
			{
				error = $"Folder not found: {root}";
				logger.LogWarning("Library {Library}: folder {Folder} cannot be reached", library.Name, root);
				continue;
			}
			reachable.Add(root);
			Walk(root, root, library.Kind, found, subtitles, ct);
		}

		var rows = await db.Files.Where(f => f.LibraryId == library.Id).ToListAsync(ct);
		var index = new ItemIndex(await db.Items.Where(i => i.LibraryId == library.Id).ToListAsync(ct));
		var known = new HashSet<string>(StringComparer.Ordinal);
		int added = 0, changed = 0;
		var gone = new List<MediaFile>();

		foreach (var row in rows)
		{
			if (!found.TryGetValue(row.Path, out var file))
			{
				if (!library.Folders.Any(r => Under(row.Path, r)) || reachable.Any(r => Under(row.Path, r))) gone.Add(row);
				continue;
			}
			known.Add(row.Path);
			var dirty = false;
			if (row.Size != file.Size || row.ModifiedAtUtc != file.Modified)
			{
				// A rewritten file is read again from scratch.
				row.Size = file.Size;
				row.ModifiedAtUtc = file.Modified;
				row.ProbedAtUtc = null;
				row.ProbeError = null;
				row.OsHash = null;
				row.SegmentsAnalyzedAtUtc = null;
				row.TrickplayAtUtc = null;
				dirty = true;
			}
			var sidecars = FindSidecars(row.Path, subtitles);
			if (!SameSidecars(row.SubtitlesJson, sidecars))
			{
				row.SubtitlesJson = MergeSidecars(row.SubtitlesJson, sidecars);
				dirty = true;
			}
			if (dirty) changed++;
		}

		// Extras go last, so the movie or show they belong to is already in the index.
		foreach (var file in found.Values.Where(f => !known.Contains(f.Path))
					 .OrderBy(f => f.Extra != null).ThenBy(f => f.Path, StringComparer.Ordinal))
		{
			ct.ThrowIfCancellationRequested();
			var item = ResolveItem(db, library, file, index);
			if (item == null) continue;
			var sidecars = FindSidecars(file.Path, subtitles);
			db.Files.Add(new MediaFile
			{
				ItemId = item.Id,
				LibraryId = library.Id,
				Path = file.Path,
				Size = file.Size,
				ModifiedAtUtc = file.Modified,
				SubtitlesJson = sidecars.Count > 0 ? MergeSidecars(null, sidecars) : null
			});
			added++;
		}

		db.Files.RemoveRange(gone);
		await db.SaveChangesAsync(ct);
		db.ChangeTracker.Clear();

		await RemoveEmptyItemsAsync(db, library.Id, ct);
		await UpdateShowDatesAsync(db, library, ct);

		var fileCount = await db.Files.CountAsync(f => f.LibraryId == library.Id, ct);
		return (added, changed, gone.Count, fileCount, error);
	}

	/// <summary>True when <paramref name="path"/> lies below the folder <paramref name="root"/>.</summary>
	private static bool Under(string path, string root)
	{
		var folder = Path.TrimEndingDirectorySeparator(root);
		return path.Length > folder.Length && path.StartsWith(folder, StringComparison.Ordinal)
			&& path[folder.Length] is '/' or '\\';
	}

	/// <summary>
	/// Runs ffprobe on every file not read yet: duration, codecs, audio and embedded subtitle tracks, music tags,
	/// and the OpenSubtitles hash. Photos are read by the picture pass instead. A file ffprobe cannot read keeps
	/// the error, so it is not tried again until it changes.
	/// </summary>
	private async Task ProbeAsync(IServiceProvider sp, Library library, CancellationToken ct)
	{
		var db = sp.GetRequiredService<MarqueeDb>();
		var probe = sp.GetRequiredService<MediaProbe>();
		var ids = await db.Files.Where(f => f.LibraryId == library.Id && f.ProbedAtUtc == null)
			.OrderBy(f => f.Path).Select(f => f.Id).ToListAsync(ct);
		var done = 0;

		foreach (var chunk in ids.Chunk(20))
		{
			var files = await db.Files.Where(f => chunk.Contains(f.Id)).ToListAsync(ct);
			foreach (var file in files)
			{
				ct.ThrowIfCancellationRequested();
				if (!PhotoInfo.IsPhoto(file.Path)) await ProbeFileAsync(db, probe, library, file, ct);
				file.ProbedAtUtc = DateTime.UtcNow;
				Report(library.Id, ScanPhase.Files, ++done, ids.Count);
			}
			await db.SaveChangesAsync(ct);
			db.ChangeTracker.Clear();
		}
	}

	private async Task ProbeFileAsync(MarqueeDb db, MediaProbe probe, Library library, MediaFile file, CancellationToken ct)
	{
		ProbeResult result;
		try
		{
			await shares.EnsureConnectedAsync(file.Path, ct);
			result = await probe.ProbeAsync(file.Path, ct);
		}
		catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			logger.LogInformation("Could not probe {Path}: {Error}", file.Path, e.Message);
			file.ProbeError = e.Message.Length > 500 ? e.Message[..500] : e.Message;
			return;
		}

		file.ProbeError = null;
		file.Container = result.Container;
		file.DurationSeconds = result.Duration;
		file.Bitrate = result.Bitrate;
		file.VideoCodec = result.VideoCodec;
		file.VideoProfile = result.VideoProfile;
		file.Width = result.Width;
		file.Height = result.Height;
		file.BitDepth = result.BitDepth;
		file.DynamicRange = result.DynamicRange;
		file.AudioJson = JsonSerializer.Serialize(result.Audio, Json);
		file.AudioTags = MediaTags.Audio(result.Audio);
		file.TagsJson = result.Music is null ? null : JsonSerializer.Serialize(result.Music, Json);
		// The embedded tracks are replaced; sidecars and downloads stay as stored.
		file.SubtitlesJson = JsonSerializer.Serialize(
			result.Subtitles.Concat(Deserialize(file.SubtitlesJson).Where(s => s.Source != "embedded")).ToList(), Json);

		if (MediaExtensions.Video.Contains(Path.GetExtension(file.Path)))
		{
			try
			{
				await using var stream = File.OpenRead(file.Path);
				file.OsHash = OpenSubtitlesHash.Compute(stream);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { file.OsHash = null; }
		}

		// Home videos carry their own date, place and camera, as photos do.
		if (LibraryKinds.ByFolder(library.Kind) && (result.CreatedAtUtc != null || result.Location != null || result.Camera != null)
			&& await db.Items.FirstOrDefaultAsync(i => i.Id == file.ItemId, ct) is { } item)
		{
			item.TakenAtUtc ??= result.CreatedAtUtc;
			if (PhotoInfo.ParseIso6709(result.Location) is { } at)
				(item.Latitude, item.Longitude) = (at.Lat, at.Lon);
			item.Camera ??= result.Camera;
		}
	}

	/// <summary>
	/// Deletes the library's items that nothing holds any more: file-backed items without a file, then, level
	/// by level, seasons, shows, albums, artists and books without members, and the extras of removed titles.
	/// Progress, watchlist and collection entries of removed items go with them.
	/// </summary>
	public static async Task RemoveEmptyItemsAsync(MarqueeDb db, Guid libraryId, CancellationToken ct)
	{
		ItemType[] leaves =
		[
			ItemType.Movie, ItemType.Episode, ItemType.Extra, ItemType.MusicVideo, ItemType.Video, ItemType.Photo,
			ItemType.Track, ItemType.BookPart
		];
		ItemType[] containers =
			[ItemType.Show, ItemType.Season, ItemType.Album, ItemType.MusicAlbum, ItemType.Artist, ItemType.Audiobook];

		var empty = await db.Items
			.Where(i => i.LibraryId == libraryId && leaves.Contains(i.Type) && !db.Files.Any(f => f.ItemId == i.Id)
						// A movie or show whose main file is gone while its extras stay is still removed.
						&& !db.Items.Any(c => c.ParentId == i.Id))
			.Select(i => i.Id).ToListAsync(ct);
		await DeleteItemsAsync(db, empty, ct);

		while (true)
		{
			var orphans = await db.Items
				.Where(i => i.LibraryId == libraryId
							&& (containers.Contains(i.Type) && !db.Items.Any(c => c.ParentId == i.Id || (c.ShowId == i.Id && c.Type != ItemType.Extra))
								|| i.Type == ItemType.Extra && i.ShowId != null && !db.Items.Any(o => o.Id == i.ShowId)))
				.Select(i => i.Id).ToListAsync(ct);
			if (orphans.Count == 0) break;
			await DeleteItemsAsync(db, orphans, ct);
		}
	}

	private static async Task DeleteItemsAsync(MarqueeDb db, List<Guid> ids, CancellationToken ct)
	{
		if (ids.Count == 0) return;
		await db.Files.Where(f => ids.Contains(f.ItemId)).ExecuteDeleteAsync(ct);
		await db.Progress.Where(p => ids.Contains(p.ItemId)).ExecuteDeleteAsync(ct);
		await db.WatchlistItems.Where(w => ids.Contains(w.ItemId)).ExecuteDeleteAsync(ct);
		await db.CollectionItems.Where(c => ids.Contains(c.ItemId)).ExecuteDeleteAsync(ct);
		await db.Items.Where(i => ids.Contains(i.Id)).ExecuteDeleteAsync(ct);
	}
}
