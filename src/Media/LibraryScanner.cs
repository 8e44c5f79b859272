using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Marquee.Server.Collections;
using Marquee.Server.Data;
using Marquee.Server.Listen;
using Marquee.Server.Music;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Walks a library's paths, turns files into movies or show episodes, then asks the metadata
/// service to fill the rest in. One scan runs at a time across the whole server.
/// </summary>
public sealed partial class LibraryScanner(
	IServiceScopeFactory scopes,
	NetworkShareConnector shares,
	ILogger<LibraryScanner> logger) : BackgroundService
{
	private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>();
	private readonly ConcurrentDictionary<Guid, ScanStatus> _status = [];
	private readonly ConcurrentDictionary<Guid, byte> _queued = [];

	/// <summary>
	/// Subtitle lists are stored and read with these options, so both sides must keep the same
	/// ones.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// The most recent scan of a library. Idle carries the previous scan's results so the UI
	/// can keep showing them while the next one runs.
	/// </summary>
	public ScanStatus GetStatus(Guid libraryId) =>
		_status.TryGetValue(libraryId, out var status) ? status : new(ScanPhase.Idle, 0, 0, null, null, null);

	/// <summary>True while any library is being scanned, sorted or enriched.</summary>
	public bool IsBusy => _status.Values.Any(s => s.Phase != ScanPhase.Idle);

	/// <summary>Queues a scan. Repeated requests for a library already queued are dropped.</summary>
	public void Enqueue(Guid libraryId)
	{
		// The key stays in _queued until the scan ends (see the finally below), so a request that
		// arrives while the same library is queued or still scanning is dropped rather than run
		// again afterwards.
		if (_queued.TryAdd(libraryId, 0))
		{
			var last = GetStatus(libraryId).Last;
			_status[libraryId] = new(ScanPhase.Queued, 0, 0, null, null, last);
			_queue.Writer.TryWrite(libraryId);
		}
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_ = ScheduleLoopAsync(stoppingToken);

		// A single reader handles the queue, so libraries are scanned strictly one after another.
		await foreach (var id in _queue.Reader.ReadAllAsync(stoppingToken))
		{
			try
			{
				await ScanAsync(id, stoppingToken);
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				// Only shutdown ends the loop. Any other cancellation is reported below as a
				// failed scan.
				return;
			}
			catch (Exception e)
			{
				logger.LogError(e, "Scan of library {Library} failed", id);
				// A failed scan goes back to Idle, with the error and an all-zero summary.
				Report(id, ScanPhase.Idle, 0, 0, e.Message,
					new(DateTime.UtcNow, 0, 0, 0, 0, e.Message));
			}
			finally
			{
				// Removed even when the scan fails or is cancelled; otherwise that library could
				// never be queued again.
				_queued.TryRemove(id, out _);
			}
		}
	}

	/// <summary>
	/// Re-scans any library whose last scan finished longer ago than its setting says.
	/// </summary>
	private async Task ScheduleLoopAsync(CancellationToken ct)
	{
		try
		{
			// Let the rest of startup finish first.
			await Task.Delay(TimeSpan.FromSeconds(20), ct);
			while (!ct.IsCancellationRequested)
			{
				await using (var scope = scopes.CreateAsyncScope())
				{
					var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
					var settings = await scope.ServiceProvider
						.GetRequiredService<Settings.SettingsService>()
						.GetAsync<MetadataSettings>(ct);
					if (settings.ScanIntervalHours > 0)
					{
						// For example, with a 24-hour interval at 12:00, libraries last scanned
						// before 12:00 the day before, or never scanned, are due.
						var due = DateTime.UtcNow.AddHours(-settings.ScanIntervalHours);
						var ids = await db.Libraries.AsNoTracking()
							.Where(l => l.LastScanAtUtc == null || l.LastScanAtUtc < due)
							.Select(l => l.Id)
							.ToListAsync(ct);
						// Libraries already queued are dropped by Enqueue, so the repeated checks
						// do not pile up.
						foreach (var id in ids) Enqueue(id);
					}
				}

				await Task.Delay(TimeSpan.FromMinutes(5), ct);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception e)
		{
			// After any other error the scheduler does not restart; only manual scans run from
			// then on.
			logger.LogError(e, "Scan scheduler stopped");
		}
	}

	private void Report(Guid id, ScanPhase phase, int done, int total, string? error = null, ScanSummary? last = null)
	{
		var c = GetStatus(id);
		// StartedAtUtc is set by the first report after Enqueue, whose Queued status has none, and
		// kept through every later phase. It is cleared when the phase returns to Idle. Last is
		// replaced only when a new summary is passed.
		_status[id] = new(phase, done, total, phase == ScanPhase.Idle ? null : c.StartedAtUtc ?? DateTime.UtcNow, error, last ?? c.Last);
	}

	private async Task ScanAsync(Guid libraryId, CancellationToken ct)
	{
		await using var scope = scopes.CreateAsyncScope();
		var sp = scope.ServiceProvider;
		var db = sp.GetRequiredService<MarqueeDb>();

		var library = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == libraryId, ct);
		// The library was deleted while its scan was waiting.
		if (library == null) { _status.TryRemove(libraryId, out _); return; }

		Report(libraryId, ScanPhase.Files, 0, 0);

		logger.LogInformation("Scanning {Library}", library.Name);

		// Podcast libraries do not scan the disk: feeds are the content. Reuse the same queue
		// and status the UI already follows.
		if (library.Kind == LibraryKind.Podcasts)
		{
			var (newEpisodes, podcastError) = await sp.GetRequiredService<Listen.PodcastService>()
				.RefreshLibraryAsync(library,
					(done, total) => Report(libraryId, ScanPhase.Metadata, done, total), ct);

			// Stamped like a file scan so the scheduler's interval applies to podcasts too.
			await db.Libraries.Where(l => l.Id == libraryId).ExecuteUpdateAsync(u => u
				.SetProperty(l => l.LastScanAtUtc, DateTime.UtcNow), ct);

			Report(libraryId, ScanPhase.Idle, 0, 0, podcastError,
				new(DateTime.UtcNow, newEpisodes, 0, 0, 0, podcastError));

			return;
		}

		var (added, changed, removed, fileCount, error) = await SyncFilesAsync(db, library, ct);

		// Read duration, codecs and tracks of new files before anything else looks at them.
		await ProbeAsync(sp, library, ct);

		// These libraries take everything they show from the files themselves.
		var local = library.Kind is
			LibraryKind.Photos or LibraryKind.MusicVideos or LibraryKind.Music or LibraryKind.Audiobooks
			or LibraryKind.OtherVideos;

		if (library.Kind == LibraryKind.Music)
		{
			// Artwork and tags that live beside the files, taken before metadata.
			await sp.GetRequiredService<MusicOrganizer>()
				.OrganizeAsync(library, (done, total) => Report(libraryId, ScanPhase.Pictures, done, total), ct);
		}
		else if (library.Kind == LibraryKind.Audiobooks)
		{
			// Same job for audiobooks.
			await sp.GetRequiredService<Listen.AudiobookOrganizer>()
				.OrganizeAsync(library, (done, total) => Report(libraryId, ScanPhase.Pictures, done, total), ct);
		}
		else
		{
			await sp.GetRequiredService<LocalMediaService>()
				.ProcessAsync(library, (done, total) => Report(libraryId, ScanPhase.Pictures, done, total), ct);
		}

		// Libraries read from the files alone have nothing to match on the internet.
		if (library.FetchMetadata && !local)
		{
			var metadata = sp.GetRequiredService<MetadataService>();
			await metadata.ProcessPendingAsync(library.Id,
				(done, total) => Report(libraryId, ScanPhase.Metadata, done, total), ct);

			// Film series collections pick up new movies straight away.
			if (library.Kind == LibraryKind.Movies)
			{
				// A failure here is logged and the scan goes on; cancellation still stops the
				// scan.
				try
				{
					await sp.GetRequiredService<Collections.CollectionService>()
						.SyncSagasAsync(library.Id, ct, 300);
				}
				catch (Exception e) when (e is not OperationCanceledException)
				{
					logger.LogWarning(e, "Film series collections could not be updated");
				}
			}
		}

		if (library.FetchSubtitles && !local)
		{
			var subtitles = sp.GetRequiredService<SubtitleService>();
			await subtitles.ProcessPendingAsync(library.Id,
				(done, total) => Report(libraryId, ScanPhase.Subtitles, done, total), ct);
		}

		// Someone who follows shows gets told when a new episode lands. Only for libraries
		// that found something, so an empty scan does not even ask the database.
		if (library.Kind == LibraryKind.Shows && added > 0)
		{
			// Notification errors do not fail the scan.
			try
			{
				await sp.GetRequiredService<Notifications.NotificationService>()
					.AnnounceNewEpisodesAsync(ct);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				logger.LogWarning(e, "New-episode notifications failed");
			}
		}

		// New media usually carries the title a request was waiting for, so re-check the
		// open ones rather than waiting for someone to need the page.
		if (library.Kind is LibraryKind.Movies or LibraryKind.Shows && added > 0)
		{
			try
			{
				await sp.GetRequiredService<Requests.RequestService>().CheckAvailableAsync(ct);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				logger.LogWarning(e, "Checking requests failed");
			}
		}

		// Stamped only after every step succeeds. A scan that throws leaves the old time, so the
		// scheduler queues it again once due.
		await db.Libraries.Where(l => l.Id == libraryId).ExecuteUpdateAsync(u => u
			.SetProperty(l => l.LastScanAtUtc, DateTime.UtcNow), ct);

		Report(libraryId, ScanPhase.Idle, 0, 0, error,
			new(DateTime.UtcNow, added, changed, removed, fileCount, error));

		// New or changed files get their intro and credits looked for now, not after the detector's idle hour.
		if (added > 0 || changed > 0) sp.GetRequiredService<SegmentDetector>().Wake();

		logger.LogInformation("Scanned {Library}: {Added} added, {Changed} changed, {Removed} removed",
			library.Name, added, changed, removed);
	}

	/// <summary>
	/// Collects the media and subtitle files below <paramref name="dir"/>. Folders named as extras
	/// mark everything beneath them as extras of the folder that holds them.
	/// </summary>
	internal static void Walk(string root, string dir, LibraryKind kind, Dictionary<string, FoundFile> found,
		Dictionary<string, List<string>> subtitles, CancellationToken ct)
	{
		var options = new EnumerationOptions
		{
			IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
			RecurseSubdirectories = false
		};
		// An explicit stack replaces recursion so each folder can carry the extra it inherits.
		// This is why RecurseSubdirectories is off.
		var stack = new Stack<(string Dir, FoundExtra? Extra)>();
		stack.Push((dir, null));

		while (stack.Count > 0)
		{
			ct.ThrowIfCancellationRequested();
			var (current, extra) = stack.Pop();

			IEnumerable<FileSystemInfo> entries;
			try
			{
				// ToList forces the enumeration inside the try, so an error while listing is
				// caught there too and the whole folder is skipped.
				entries = new DirectoryInfo(current).EnumerateFileSystemInfos("*", options).ToList();
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				continue;
			}

			foreach (var entry in entries)
			{
				if (entry is DirectoryInfo sub)
				{
					if (MediaExtensions.IgnoredFolders.Contains(sub.Name) || sub.Name.StartsWith('.')) continue;

					// Inside an extras folder, nested folders keep the outer extra instead of
					// starting a new one. The owner folder is the one that holds the extras
					// folder.
					var folderKind = extra != null ? null : LocalExtras.FolderKind(sub.Name, kind);
					stack.Push((sub.FullName, extra ?? (folderKind is { } k ? new FoundExtra(k, current, null) : null)));
					continue;
				}

				var ext = Path.GetExtension(entry.Name);
				if (kind is LibraryKind.Music or LibraryKind.Audiobooks)
				{
					if (MediaExtensions.Audio.Contains(ext))
					{
						var file = (FileInfo)entry;
						found[file.FullName] = new FoundFile(file.FullName, file.Length, file.LastWriteTimeUtc, root);
					}
				}
				else if (kind == LibraryKind.Photos && PhotoInfo.Extensions.Contains(ext))
				{
					var file = (FileInfo)entry;
					found[file.FullName] = new FoundFile(file.FullName, file.Length, file.LastWriteTimeUtc, root);
				}
				else if (MediaExtensions.Video.Contains(ext))
				{
					var file = (FileInfo)entry;
					var name = Path.GetFileNameWithoutExtension(file.Name);
					// Skips "x-sample.mkv" and "sample.mkv", in any case.
					if (name.EndsWith("-sample", StringComparison.OrdinalIgnoreCase) ||
						name.Equals("sample", StringComparison.OrdinalIgnoreCase))
						continue;

					var fileExtra = extra;
					// Extras named by file suffix exist only in movie and show libraries. In the
					// other video libraries a "-trailer" file is not indexed at all.
					if (fileExtra == null && kind is LibraryKind.Movies or LibraryKind.Shows &&
						LocalExtras.FromFileName(name) is { } named)
						fileExtra = new FoundExtra(named.Item1, current, named.Item2);
					else if (fileExtra == null &&
						kind is LibraryKind.Photos or LibraryKind.MusicVideos or LibraryKind.OtherVideos &&
						name.EndsWith("-trailer", StringComparison.OrdinalIgnoreCase))
						continue;

					found[file.FullName] = new FoundFile(file.FullName, file.Length, file.LastWriteTimeUtc, root, fileExtra);
				}
				else if (MediaExtensions.Subtitle.Contains(ext))
				{
					// Keyed by the same directory form that FindSidecars derives from the video
					// path.
					var folder = Path.GetDirectoryName(entry.FullName)!;
					if (!subtitles.TryGetValue(folder, out var list))
						subtitles[folder] = list = [];
					list.Add(entry.FullName);
				}
			}
		}
	}

	/// <summary>
	/// Finds or creates the item a new file belongs to, or null when the file cannot be placed.
	/// </summary>
	private MediaItem? ResolveItem(MarqueeDb db, Library library, FoundFile file, ItemIndex index)
	{
		if (file.Extra is { } extra)
		{
			var owner = ExtraOwner(library, file, extra, index);
			if (owner == null)
			{
				logger.LogInformation("Extra {Path} does not belong to a movie or show we know", file.Path);
				return null;
			}

			// A folder extra takes its title from the file, and a named extra from its kind.
			var title = extra.OwnerName == null ? LocalExtras.Title(file.Path) : LocalExtras.KindTitle(extra.Kind);
			var item = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.Extra,
				ShowId = owner.Id,
				ExtraKind = extra.Kind,
				Title = title,
				SortTitle = FilenameParser.SortTitle(title),
				MetadataState = MetadataState.Locked,
				FolderPath = Path.GetDirectoryName(file.Path)
			};
			db.Items.Add(item);
			return item;
		}

		if (library.Kind == LibraryKind.MusicVideos)
		{
			var parsed = MusicVideoName.Parse(file.Path, file.Root);
			var item = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.MusicVideo,
				Title = parsed.Title,
				SortTitle = FilenameParser.SortTitle(parsed.Artist + " " + parsed.Title),
				Artist = parsed.Artist,
				Year = parsed.Year,
				MinAge = library.MinAge,
				MetadataState = MetadataState.Locked,
				FolderPath = Path.GetDirectoryName(file.Path)
			};
			db.Items.Add(item);
			return item;
		}

		if (library.Kind == LibraryKind.Music)
		{
			var guess = MusicOrganizer.GuessFromPath(file.Path, file.Root);
			var item = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.Track,
				Title = guess.Title,
				SortTitle = FilenameParser.SortTitle(guess.Title),
				Artist = guess.Artist,
				EpisodeNumber = guess.Track,
				MinAge = library.MinAge,
				MetadataState = MetadataState.Pending,
				FolderPath = Path.GetDirectoryName(file.Path)
			};
			db.Items.Add(item);
			return item;
		}

		if (library.Kind == LibraryKind.Audiobooks)
		{
			var title = Path.GetFileNameWithoutExtension(file.Path);
			var item = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.BookPart,
				Title = title,
				SortTitle = title.ToLowerInvariant(),
				MinAge = library.MinAge,
				MetadataState = MetadataState.Pending,
				FolderPath = Path.GetDirectoryName(file.Path)
			};
			db.Items.Add(item);
			return item;
		}

		if (LibraryKinds.ByFolder(library.Kind))
		{
			var folder = Path.GetDirectoryName(file.Path)!;
			var album = AlbumFor(db, library, file.Root, folder, index);
			var title = Path.GetFileNameWithoutExtension(file.Path);
			var item = new MediaItem
			{
				LibraryId = library.Id,
				Type = PhotoInfo.IsPhoto(file.Path) ? ItemType.Photo : ItemType.Video,
				ParentId = album.Id,
				Title = title,
				SortTitle = title.ToLowerInvariant(),
				MinAge = library.MinAge,
				MetadataState = MetadataState.Locked,
				TakenAtUtc = null,
				FolderPath = folder
			};
			db.Items.Add(item);
			return item;
		}

		if (library.Kind == LibraryKind.Movies)
		{
			var movie = FilenameParser.ParseMovie(file.Path);
			var folder = Path.GetDirectoryName(file.Path);
			var key = ItemIndex.MovieKey(folder, movie.Title, movie.Year);
			if (index.MoviesByKey.TryGetValue(key, out var existing)) return existing;

			existing = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.Movie,
				Title = movie.Title.Length > 0 ? movie.Title : Path.GetFileNameWithoutExtension(file.Path),
				SortTitle = FilenameParser.SortTitle(movie.Title),
				Year = movie.Year,
				TmdbId = movie.TmdbId,
				ImdbId = movie.ImdbId,
				FolderPath = folder
			};
			db.Items.Add(existing);
			// Added to the index at once so later files of the same movie in this scan join it
			// before anything is saved.
			index.MoviesByKey[key] = existing;
			return existing;
		}

		// Shows: the first folder below the library root is the show.
		var relative = Path.GetRelativePath(file.Root, file.Path);
		var slash = relative.IndexOfAny(['\\', '/']);
		if (slash <= 0)
		{
			logger.LogInformation("Episode {Path} is not inside a show folder", file.Path);
			return null;
		}

		var showFolder = Path.Combine(file.Root, relative[..slash]);
		var episode = FilenameParser.ParseEpisode(file.Path, showFolder);
		if (episode == null)
		{
			logger.LogInformation("No season/episode number in {Path}", file.Path);
			return null;
		}

		if (!index.ShowsByFolder.TryGetValue(showFolder, out var show))
		{
			show = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.Show,
				Title = episode.ShowTitle,
				SortTitle = FilenameParser.SortTitle(episode.ShowTitle),
				Year = episode.ShowYear,
				TmdbId = episode.ShowTmdbId,
				FolderPath = showFolder
			};
			db.Items.Add(show);
			index.ShowsByFolder[showFolder] = show;
		}

		// The key uses show.Id even when the show was created a moment ago and is not saved yet,
		// so an Id must already be set when a MediaItem is created. Otherwise the seasons of
		// different new shows would collide.
		if (!index.Seasons.TryGetValue((show.Id, episode.Season), out var season))
		{
			season = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.Season,
				ParentId = show.Id,
				ShowId = show.Id,
				Title = episode.Season == 0 ? "Specials" : $"Season {episode.Season}",
				SortTitle = episode.Season.ToString("D4"),
				SeasonNumber = episode.Season,
				MetadataState = show.MetadataState == MetadataState.Matched ? MetadataState.Pending : show.MetadataState
			};
			db.Items.Add(season);
			index.Seasons[(show.Id, episode.Season)] = season;
		}

		// Keyed by the first episode number only. A second file for the same season and episode,
		// or a multi-episode file starting at that number, returns the existing episode.
		if (!index.Episodes.TryGetValue((season.Id, episode.Episode), out var episodeItem))
		{
			episodeItem = new MediaItem
			{
				LibraryId = library.Id,
				Type = ItemType.Episode,
				ParentId = season.Id,
				ShowId = show.Id,
				Title = $"Episode {episode.Episode}",
				SortTitle = episode.Episode.ToString("D5"),
				SeasonNumber = episode.Season,
				EpisodeNumber = episode.Episode,
				EpisodeNumberEnd = episode.EpisodeEnd
			};
			db.Items.Add(episodeItem);
			index.Episodes[(season.Id, episode.Episode)] = episodeItem;
		}

		return episodeItem;
	}

	/// <summary>
	/// The movie or show an extra belongs to. A show is found by walking up from the extra's
	/// folder; a movie by the owner's name, or by being the only movie in the folder.
	/// </summary>
	private static MediaItem? ExtraOwner(Library library, FoundFile file, FoundExtra extra, ItemIndex index)
	{
		if (library.Kind == LibraryKind.Shows)
		{
			// Walks up from the owner folder, stopping once above the library root, because the
			// show folder may be any ancestor.
			for (var dir = extra.OwnerFolder; dir != null && dir.Length >= file.Root.Length; dir = Path.GetDirectoryName(dir))
			{
				if (index.ShowsByFolder.TryGetValue(dir, out var show)) return show;
			}
			return null;
		}

		var inFolder = index.MoviesByKey.Values
			.Where(m => string.Equals(m.FolderPath, extra.OwnerFolder, StringComparison.OrdinalIgnoreCase))
			.ToList();

		if (extra.OwnerName is { } ownerName)
		{
			// The extension only lets ParseMovie treat the owner name as a file name.
			var parsed = FilenameParser.ParseMovie(Path.Combine(extra.OwnerFolder, ownerName + ".mkv"));
			if (index.MoviesByKey.TryGetValue(ItemIndex.MovieKey(extra.OwnerFolder, parsed.Title, parsed.Year), out var exact))
				return exact;

			var byTitle = inFolder.Where(m => m.SortTitle == FilenameParser.SortTitle(parsed.Title)).ToList();
			if (byTitle.Count == 1) return byTitle[0];
		}

		// With several movies in one folder, the folder name (title and optional year) must pick
		// exactly one, or the extra stays unplaced.
		if (inFolder.Count > 1)
		{
			var (title, year) = FilenameParser.ParseShowFolder(Path.GetFileName(extra.OwnerFolder));
			var matches = inFolder
				.Where(m => m.SortTitle == FilenameParser.SortTitle(title) && (year == null || m.Year == year))
				.ToList();
			return matches.Count == 1 ? matches[0] : null;
		}

		return inFolder.Count == 1 ? inFolder[0] : null;
	}

	/// <summary>
	/// The album for a folder, creating it and its parents as needed. The library root is an album
	/// named after the library; folders directly below it have no parent album.
	/// </summary>
	private static MediaItem AlbumFor(MarqueeDb db, Library library, string root, string folder, ItemIndex index)
	{
		if (index.AlbumsByFolder.TryGetValue(folder, out var album)) return album;

		var isRoot = string.Equals(Path.TrimEndingDirectorySeparator(folder),
			Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase);
		var parentFolder = Path.GetDirectoryName(folder);
		// Folders directly below the root get no parent album, not the root album. The recursion
		// creates ancestors first, so parent.Id exists.
		var parent = isRoot || parentFolder == null ||
			string.Equals(Path.TrimEndingDirectorySeparator(parentFolder),
				Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase)
			? null
			: AlbumFor(db, library, root, parentFolder, index);
		var relative = Path.GetRelativePath(root, folder);

		album = new MediaItem
		{
			LibraryId = library.Id,
			Type = ItemType.Album,
			ParentId = parent?.Id,
			Title = isRoot ? library.Name : Path.GetFileName(folder),
			SortTitle = (isRoot ? "" : relative.Replace('\\', '/')).ToLowerInvariant(),
			MinAge = library.MinAge,
			MetadataState = MetadataState.Locked,
			FolderPath = folder
		};
		db.Items.Add(album);
		index.AlbumsByFolder[folder] = album;
		return album;
	}

	/// <summary>
	/// Keeps each show's and season's last-episode date. SQL keeps every episode of a library
	/// out of memory, and unchanged dates are not written back.
	/// </summary>
	private static async Task UpdateShowDatesAsync(MarqueeDb db, Library library, CancellationToken ct)
	{
		if (library.Kind != LibraryKind.Shows) return;

		var latest = await db.Items.AsNoTracking()
			.Where(i => i.LibraryId == library.Id && i.Type == ItemType.Episode)
			.GroupBy(i => new { i.ShowId, i.ParentId })
			.Select(g => new { g.Key.ShowId, g.Key.ParentId, Latest = g.Max(i => i.AddedAtUtc) })
			.ToListAsync(ct);

		// Season dates come from the per-season rows, and a show's date is the latest of its
		// seasons. Show and season ids are distinct, so one sequence serves both.
		var dates = latest.Select(l => (l.ParentId!.Value, l.Latest))
			.Concat(latest.GroupBy(l => l.ShowId!.Value)
				.Select(g => (g.Key, g.Max(x => x.Latest))));

		var parents = await db.Items
			.Where(i => i.LibraryId == library.Id && (i.Type == ItemType.Show || i.Type == ItemType.Season))
			.ToDictionaryAsync(i => i.Id, ct);

		foreach (var (id, date) in dates)
		{
			// Only differing dates are assigned, so SaveChanges writes just those rows.
			if (parents.TryGetValue(id, out var parent) && parent.LastEpisodeAddedAtUtc != date)
				parent.LastEpisodeAddedAtUtc = date;
		}

		await db.SaveChangesAsync(ct);
		// Drops the loaded shows and seasons so they do not stay tracked for later steps.
		db.ChangeTracker.Clear();
	}

	/// <summary>
	/// Subtitle files beside a video whose name starts with the video's name. The dotted parts
	/// after it give the language and the forced, default and hearing-impaired flags.
	/// </summary>
	internal static List<SubtitleStream> FindSidecars(string videoPath, Dictionary<string, List<string>> subtitlesByDir)
	{
		var dir = Path.GetDirectoryName(videoPath)!;
		if (!subtitlesByDir.TryGetValue(dir, out var candidates)) return [];

		var stem = Path.GetFileNameWithoutExtension(videoPath);
		var result = new List<SubtitleStream>();
		foreach (var path in candidates)
		{
			var name = Path.GetFileNameWithoutExtension(path);
			if (!name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) ||
				(name.Length > stem.Length && name[stem.Length] != '.')) continue;

			var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
			// Files ending in .sub or .sup are never listed as sidecars.
			if (format is "sub" or "sup") continue;

			// For example, video "Heat.mkv" with "Heat.en.forced.srt" gives the tags ["en",
			// "forced"]. That means language from "en", forced set, and format "subrip".
			var tags = name[stem.Length..]
				.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(t => t.ToLowerInvariant())
				.ToList();

			string? language = null;
			foreach (var tag in tags)
			{
				if (language != null) break;
				var code = LanguageCodes.Normalize(tag);
				// The first tag that normalizes wins. A 2- or 3-letter tag counts as it is, and a
				// longer tag counts only if normalizing changes it.
				if (code != null && (tag.Length is 2 or 3 || code != tag))
					language = code;
			}

			var forced = tags.Contains("forced") || tags.Contains("foreign");
			var hearingImpaired = tags.Contains("sdh") || tags.Contains("hi") || tags.Contains("cc");
			// -1 marks a sidecar rather than a stream inside the video.
			result.Add(new SubtitleStream(-1, format == "srt" ? "subrip" : format, language, null,
				forced, tags.Contains("default"), hearingImpaired, path, "local"));
		}

		return result;
	}

	private static bool SameSidecars(string? json, List<SubtitleStream> sidecars)
	{
		// Compares only the set of local sidecar paths, ignoring order and case. Flags and
		// language are not compared.
		var stored = Deserialize(json)
			.Where(s => s.Source == "local")
			.Select(s => s.ExternalPath)
			.Order(StringComparer.OrdinalIgnoreCase);
		return stored.SequenceEqual(
			sidecars.Select(s => s.ExternalPath).Order(StringComparer.OrdinalIgnoreCase),
			StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>Replaces the local sidecars in the stored list and keeps every other subtitle.</summary>
	internal static string MergeSidecars(string? json, List<SubtitleStream> sidecars)
	{
		// Every local sidecar is replaced, and subtitles from any other source are kept as stored.
		var others = Deserialize(json).Where(s => s.Source != "local");
		return JsonSerializer.Serialize(others.Concat(sidecars).ToList(), Json);
	}

	/// <summary>
	/// Null, empty or a JSON null all give an empty list.
	/// </summary>
	public static List<SubtitleStream> Deserialize(string? json) =>
		string.IsNullOrEmpty(json)
			? []
			: JsonSerializer.Deserialize<List<SubtitleStream>>(json, Json) ?? [];

	internal sealed record FoundFile(string Path, long Size, DateTime Modified, string Root, FoundExtra? Extra = null);

	internal sealed record FoundExtra(ExtraKind Kind, string OwnerFolder, string? OwnerName);

	/// <summary>The library's items by what a new file is matched on.</summary>
	private sealed class ItemIndex
	{
		public readonly Dictionary<string, MediaItem> MoviesByKey = new(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, MediaItem> ShowsByFolder = new(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<(Guid, int), MediaItem> Seasons = [];
		public readonly Dictionary<(Guid, int), MediaItem> Episodes = [];
		public readonly Dictionary<string, MediaItem> AlbumsByFolder = new(StringComparer.OrdinalIgnoreCase);

		public ItemIndex(IEnumerable<MediaItem> items)
		{
			foreach (var item in items)
			{
				switch (item.Type)
				{
					case ItemType.Movie:
						// The same key as new movies use, so stored and newly parsed titles meet.
						// Duplicate keys keep the last item.
						MoviesByKey[MovieKey(item.FolderPath, item.Title, item.Year)] = item;
						break;
					case ItemType.Show:
						if (item.FolderPath != null) ShowsByFolder[item.FolderPath] = item;
						break;
					case ItemType.Season:
						// A missing season number counts as 0, the Specials season.
						if (item.ParentId.HasValue) Seasons[(item.ParentId.Value, item.SeasonNumber.GetValueOrDefault())] = item;
						break;
					case ItemType.Episode:
						if (item.ParentId.HasValue) Episodes[(item.ParentId.Value, item.EpisodeNumber.GetValueOrDefault())] = item;
						break;
					case ItemType.Album:
						if (item.FolderPath != null) AlbumsByFolder[item.FolderPath] = item;
						break;
				}
			}
		}

		/// <summary>
		/// The key has the form "folder|sort title|year", with the year empty when unknown.
		/// </summary>
		public static string MovieKey(string? folder, string title, int? year) =>
			$"{folder}|{FilenameParser.SortTitle(title)}|{year}";
	}
}
