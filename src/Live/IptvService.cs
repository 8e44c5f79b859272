using System.IO.Compression;
using System.Net.Http;
using System.Text;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Live;

/// <summary>
/// The IPTV background job. Two kinds of work, kept separate because one of them is cheap:
///
/// 1. The <b>EPG</b> refresh — fetch each source's XMLTV guide, stream-parse it, and rewrite
///    <see cref="EpgProgramme"/> for the channels in it. It runs every 15 minutes and is
///    skipped for any source refreshed within its own <see cref="IptvSource.RefreshHours"/>.
///
/// 2. The <b>channel list</b> refresh — download an M3U playlist and reconcile it into
///    <see cref="LiveChannel"/> rows instead of rewriting them. Channel ids are what home
///    screens favourite, and watch history holds them as text, so deleting and re-inserting
///    the whole table would renumber everybody's favourites after every refresh.
/// </summary>
public sealed class IptvService : BackgroundService
{
	// How long programme times are kept before and after now. A window rather than
	// "everything" — the guide screen shows the next few hours and "now".
	static readonly TimeSpan GuideBehind = TimeSpan.FromHours(12);
	static readonly TimeSpan GuideAhead = TimeSpan.FromDays(8);

	readonly IServiceScopeFactory scopes;
	readonly IHttpClientFactory httpFactory;
	readonly ILogger<IptvService> log;
	readonly SemaphoreSlim _lock = new(1, 1);
	readonly SemaphoreSlim _wake = new(0);

	public IptvService(IServiceScopeFactory scopes, IHttpClientFactory httpFactory, ILogger<IptvService> log)
	{
		this.scopes = scopes;
		this.httpFactory = httpFactory;
		this.log = log;
	}

	/// <summary>Nudge a refresh that may be overdue — called by the settings save and the API.</summary>
	public void Wake()
	{
		// Several wakes before the loop waits collapse into one early pass, and the count never
		// goes above one.
		if (_wake.CurrentCount == 0) _wake.Release();
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				await using var scope = scopes.CreateAsyncScope();
				var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
				// Settings are read on every pass, so turning live TV off or on takes effect by
				// the next pass.
				var settings = await scope.ServiceProvider.GetRequiredService<SettingsService>().GetAsync<ModuleSettings>(stoppingToken);
				if (settings.LiveTv)
				{
					var now = DateTime.UtcNow;
					// Only ids and timestamps are used here, and each refresh reloads its own
					// source in its own scope.
					var sources = await db.IptvSources.AsNoTracking().Where(s => s.Enabled).ToListAsync(stoppingToken);
					// RefreshHours below 1 counts as 1. Example: a source last refreshed at 10:00
					// with RefreshHours 6 is due from 16:00, and with 0 it is due from 11:00.
					var due = sources.Where(s => s.LastRefreshAtUtc is null || s.LastRefreshAtUtc.Value.AddHours(Math.Max(1, s.RefreshHours)) <= now).ToList();
					foreach (var s in due) await RefreshAsync(s.Id, stoppingToken);
					// Removes programmes that ended more than GuideBehind ago, for every source,
					// including sources not due this pass.
					await db.Programmes.Where(p => p.EndUtc < now - GuideBehind).ExecuteDeleteAsync(stoppingToken);
				}
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
			catch (Exception ex) { log.LogWarning(ex, "IPTV refresh failed"); }

			// Wake early if something asked for a refresh; otherwise check again in 15min.
			await _wake.WaitAsync(TimeSpan.FromMinutes(15), stoppingToken).ContinueWith(_ => { }, CancellationToken.None);
		}
	}

	public sealed record RefreshResult(int Channels, int Programmes, string? Error);

	/// <summary>
	/// Refresh one source (so a freshly pasted URL doesn't wait for the next timer tick).
	/// A manual refresh always runs; the 15-minute timer skips sources that were refreshed
	/// recently enough (their own <see cref="IptvSource.RefreshHours"/>).
	///
	/// The EPG comes first because it's keyed on the XMLTV channel ids, which are as stable
	/// as these providers get — so if the playlist refresh falls over, the guide still updates.
	/// </summary>
	public async Task<RefreshResult> RefreshAsync(Guid sourceId, CancellationToken ct)
	{
		// One refresh at a time across the timer and manual calls, so two refreshes never
		// reconcile or rewrite the same rows together.
		await _lock.WaitAsync(ct);
		try
		{
			await using var scope = scopes.CreateAsyncScope();
			var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
			var source = await db.IptvSources.FirstOrDefaultAsync(s => s.Id == sourceId, ct);
			// An unknown id is reported in the result, not thrown.
			if (source is null) return new(0, 0, "not_found");

			try
			{
				// The guide first: it's keyed on the XMLTV channel ids, which are as
				// stable as a provider gets, so it should never be held hostage by the
				// M3U refresh.
				var programmes = 0;
				var stored = await db.Channels.Where(c => c.SourceId == source.Id).ToListAsync(ct);
				if (!string.IsNullOrWhiteSpace(source.XmltvUrl))
					programmes = await LoadGuideAsync(db, source, stored, ct);

				if (!string.IsNullOrWhiteSpace(source.M3uUrl))
				{
					var entries = await LoadPlaylistAsync(source.M3uUrl, source.UserAgent, ct);
					var added = (await SyncChannelsAsync(db, source, entries, ct)).Where(c => !stored.Any(s => s.Id == c.Id)).ToList();
					// Channels new in this playlist get their programmes in the same refresh.
					if (added.Count > 0 && !string.IsNullOrWhiteSpace(source.XmltvUrl))
						programmes += await LoadGuideAsync(db, source, added, ct);
				}

				// Set only after both the guide and the playlist steps succeeded. LastRefreshAtUtc is
				// what the due check reads, and the counts are what the admin list shows.
				source.LastRefreshAtUtc = source.LastSuccessAtUtc = DateTime.UtcNow;
				source.LastError = null;
				source.ChannelCount = await db.Channels.CountAsync(c => c.SourceId == source.Id, ct);
				source.ProgrammeCount = programmes;
				await db.SaveChangesAsync(ct);

				// Channels and the XMLTV file disagree about names and ids; the automatic
				// matching runs once the channels exist and the guide has been written against
				// them. Manual matches survive — only the automatic ones are re-derived.
				await new EpgMatcher(db).CorrelateAsync(ct);

				return new(source.ChannelCount, programmes, null);
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception ex)
			{
				// A source that fails its first fetch has nothing to keep running on, so that is an
				// error report, same as the books and music ingests.
				var firstTime = source.LastRefreshAtUtc is null;

				source.LastError = ex.Message;
				source.LastRefreshAtUtc = DateTime.UtcNow;
				await db.SaveChangesAsync(ct);
				log.LogWarning(ex, "IPTV refresh failed for {Source}", sourceId);
				await scope.ServiceProvider.GetRequiredService<IngestErrorRecorder>()
					.CaptureAsync("iptv", source.Name, ex, firstTime, ct);
				// On failure, the counts are what the database still holds, not what this attempt
				// wrote.
				return new(await db.Channels.CountAsync(c => c.SourceId == source.Id, ct),
					await db.Programmes.CountAsync(p => db.Channels.Any(c => c.SourceId == source.Id && c.Id == p.ChannelId), ct),
					ex.Message);
			}
		}
		finally { _lock.Release(); }
	}

	/// <summary>
	/// Download a source's playlist and parse it as a stream, without keeping the whole
	/// playlist as text.
	/// </summary>
	public async Task<List<M3uEntry>> LoadPlaylistAsync(string url, string? userAgent, CancellationToken ct)
	{
		await using var stream = await OpenAsync(url, userAgent, ct);
		using var reader = new StreamReader(stream, Encoding.UTF8);
		return M3uParser.Parse(reader);
	}

	async Task<Stream> OpenAsync(string url, string? userAgent, CancellationToken ct)
	{
		Stream content;
		// Anything that isn't an absolute http or https URL is tried as a path on the server.
		if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme is "http" or "https"))
		{
			var client = httpFactory.CreateClient("iptv");
			using var request = new HttpRequestMessage(HttpMethod.Get, uri);
			if (!string.IsNullOrWhiteSpace(userAgent)) request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
			// Reads headers only, so the body is streamed to the parser rather than buffered.
			var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
			if (!response.IsSuccessStatusCode)
			{
				response.Dispose();
				throw new HttpRequestException($"HTTP {(int)response.StatusCode} from {uri.Host}");
			}
			content = await response.Content.ReadAsStreamAsync(ct);
		}
		else if (File.Exists(url)) content = File.OpenRead(url);
		else throw new FileNotFoundException("Not an http(s) address or a file on the server.");

		// gzip'd playlists are common; sniff the magic bytes rather than trust the header.
		// A stream of unknown length: read two bytes to see whether to gunzip.
		var buffered = new BufferedStream(content, 64 * 1024);
		var head = new byte[2];
		var n = await buffered.ReadAsync(head, ct);
		var prefixed = new PrefixStream(head.AsMemory(0, n).ToArray(), buffered);
		// 0x1f 0x8b is the gzip magic number. A stream shorter than two bytes is returned as is,
		// and the prefix holds exactly the n bytes read, so nothing is lost.
		return n == 2 && head[0] == 0x1f && head[1] == 0x8b ? new GZipStream(prefixed, CompressionMode.Decompress) : prefixed;
	}

	/// <summary>
	/// Reconcile a source's channels with a freshly parsed playlist, in place.
	///
	/// <para>
	/// Channel ids end up as text in home-screen JSON and watch history, so throwing
	/// <see cref="LiveChannel"/> rows away and making fresh ids would stop favourites, recent,
	/// and resume from resolving against the channels just made.
	/// </para>
	///
	/// Matching is on the playlist URL first, then on tvg-id and name together. Channels the
	/// playlist no longer has are removed along with their programmes.
	/// </summary>
	static async Task<List<LiveChannel>> SyncChannelsAsync(MarqueeDb db, IptvSource source, List<M3uEntry> entries, CancellationToken ct)
	{
		var existing = await db.Channels.Where(c => c.SourceId == source.Id).ToListAsync(ct);
		// When existing rows share a stream URL, only the first can be reached by URL. The rest
		// can still match on tvg-id and name, or are removed.
		var byUrl = existing.GroupBy(c => c.StreamUrl).ToDictionary(g => g.Key, g => g.First());

		// tvg-id fallback, for the case where the provider republishes with different URLs;
		// without one each playlist refresh would orphan every favourite.
		var byTvgIdAndName = existing.Where(c => c.TvgId is not null)
			.GroupBy(c => $"{c.TvgId}|{c.Name}")
			.ToDictionary(g => g.Key, g => g.First());

		var keep = new HashSet<Guid>();
		var result = new List<LiveChannel>(entries.Count);

		for (var i = 0; i < entries.Count; i++)
		{
			var e = entries[i];
			LiveChannel? row = null;
			// keep.Add fails for a row an earlier entry already claimed, so each existing row is
			// matched at most once. Existing rows without a tvg-id are not in byTvgIdAndName, so such
			// entries match on URL only.
			if (byUrl.TryGetValue(e.Url, out var hit) && keep.Add(hit.Id)) row = hit;
			else if (byTvgIdAndName.TryGetValue($"{e.TvgId}|{e.Name}", out hit) && keep.Add(hit.Id)) row = hit;

			// A duplicate entry in the playlist itself: give it its own row rather than
			// overwriting the one already matched.
			row ??= db.Channels.Add(new LiveChannel { SourceId = source.Id, Name = e.Name, StreamUrl = e.Url }).Entity;

			row.Name = e.Name;
			row.StreamUrl = M3uParser.Truncate(e.Url, 2000);
			row.TvgId = e.TvgId is null ? null : M3uParser.Truncate(e.TvgId, 200);
			row.Group = e.Group is null ? null : M3uParser.Truncate(e.Group, 200);
			// Logos that are not absolute http(s) URLs are stored as null.
			row.LogoUrl = e.Logo is not null && Uri.TryCreate(e.Logo, UriKind.Absolute, out var l) && (l.Scheme is "http" or "https") ? M3uParser.Truncate(e.Logo, 2000) : null;
			row.Number = e.Number;
			// Position follows playlist order, for reused rows as well as new ones.
			row.Position = i;
			keep.Add(row.Id);
			result.Add(row);
		}

		var gone = existing.Where(c => !keep.Contains(c.Id)).Select(c => c.Id).ToList();
		if (gone.Count > 0)
		{
			// ExecuteDeleteAsync runs at once, outside the change tracker, so the programmes are
			// gone before the save below removes their channel rows.
			await db.Programmes.Where(p => gone.Contains(p.ChannelId)).ExecuteDeleteAsync(ct);
			db.Channels.RemoveRange(existing.Where(c => gone.Contains(c.Id)));
		}
		await db.SaveChangesAsync(ct);
		return result;
	}

	/// <summary>
	/// Fetch a source's XMLTV guide and write its programmes into <paramref name="db"/>.
	///
	/// <para>
	/// The guide is stream-parsed, one <see cref="XmltvChannel"/> / <see cref="XmltvProgramme"/>
	/// in flight at a time, rather than read whole into memory.
	/// </para>
	///
	/// <para>
	/// Only programmes overlapping the window from <see cref="GuideBehind"/> before now to
	/// <see cref="GuideAhead"/> after it are kept.
	/// </para>
	/// </summary>
	/// <returns>How many programmes were written.</returns>
	async Task<int> LoadGuideAsync(MarqueeDb db, IptvSource source, List<LiveChannel> channels, CancellationToken ct)
	{
		// The window is fixed once per load. Example: at 12:00 UTC it runs from 00:00 that day to
		// 12:00 eight days later.
		var from = DateTime.UtcNow - GuideBehind;
		var until = DateTime.UtcNow + GuideAhead;

		// tvg-ids are matched case-insensitively and exactly.
		var byTvgId = channels.Where(c => c.TvgId is not null)
			.GroupBy(c => c.TvgId!, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.Select(c => c.Id).ToList(), StringComparer.OrdinalIgnoreCase);

		// Display name as a fallback, for feeds whose channel elements carry no id. A display
		// name can be shared by several channels, so it maps to every channel that has it.
		var byName = channels.GroupBy(c => XmltvParser.NormalizeName(c.Name)).ToDictionary(g => g.Key, g => g.Select(c => c.Id).ToList());

		var map = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
		var programmes = new List<EpgProgramme>();

		await using (var raw = await OpenAsync(source.XmltvUrl!, source.UserAgent, ct))
		{
			// The parse is synchronous; run it off the calling thread.
			await Task.Run(() => XmltvParser.Parse(raw,
				ch =>
				{
					// Copy the list, because name matches are appended to it and the list kept in
					// byTvgId must stay as built for the fallback below.
					var ids = byTvgId.GetValueOrDefault(ch.Id) is { } hit ? hit.ToList() : new List<Guid>();
					foreach (var name in ch.Names)
						if (byName.TryGetValue(XmltvParser.NormalizeName(name), out var named))
							ids.AddRange(named.Where(n => !ids.Contains(n)));
					if (ids.Count > 0) map[ch.Id] = ids;
				},
				p =>
				{
					// Falls back to the plain tvg-id lookup for programmes whose channel element
					// was not seen or matched nothing. One programme becomes one row per matched
					// channel.
					var channelIds = map.GetValueOrDefault(p.Channel) ?? byTvgId.GetValueOrDefault(p.Channel);
					if (channelIds is null) return;
					foreach (var channelId in channelIds)
						programmes.Add(new EpgProgramme { ChannelId = channelId, StartUtc = p.StartUtc, EndUtc = p.EndUtc, Title = p.Title, SubTitle = p.SubTitle, Description = p.Description is { Length: > 2000 } d ? d[..2000] : p.Description, Category = p.Category });
				},
				// Overlaps the window, not just starts inside it — a programme running through
				// "now" has to be there when someone tunes in mid-show.
				(start, end) => end >= from && start <= until), ct);
		}

		// Replace this source's programmes wholesale — cheap relative to a daily guide.
		var channelIds = channels.Select(c => c.Id).ToList();
		// This delete runs only after the whole guide was fetched and parsed, so a failed download
		// or parse leaves the previous guide in place.
		await db.Programmes.Where(p => channelIds.Contains(p.ChannelId)).ExecuteDeleteAsync(ct);

		// Off for the bulk insert, and on again below so later saves in this scope notice edits.
		db.ChangeTracker.AutoDetectChangesEnabled = false;
		// Batches bound the tracked set. For example, 12,345 programmes are saved as 5000, 5000
		// and 2345, and the tracker is emptied after each batch.
		foreach (var chunk in programmes.Chunk(5000))
		{
			db.Programmes.AddRange(chunk);
			await db.SaveChangesAsync(ct);
			db.ChangeTracker.Clear();
		}
		db.ChangeTracker.AutoDetectChangesEnabled = true;
		// ChangeTracker.Clear also detached the source row, and the caller sets LastSuccessAtUtc
		// on it and saves, so it is attached again for that edit to be written.
		db.Attach(source); // cleared above; SaveChangesAsync still needs it tracked

		return programmes.Count;
	}

	/// <summary>Serves a few already-read bytes before falling through to the real stream.</summary>
	sealed class PrefixStream : Stream
	{
		readonly byte[] _prefix;
		readonly Stream _inner;
		int _pos;
		public PrefixStream(byte[] prefix, Stream inner) { _prefix = prefix; _inner = inner; }
		public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
		public override int Read(Span<byte> buffer)
		{
			if (_pos < _prefix.Length)
			{
				// A read never mixes prefix and inner bytes, so the first reads may come back
				// short, which the Stream contract allows.
				var take = Math.Min(buffer.Length, _prefix.Length - _pos);
				_prefix.AsSpan(_pos, take).CopyTo(buffer);
				_pos += take;
				return take;
			}
			return _inner.Read(buffer);
		}
		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		{
			if (_pos < _prefix.Length) return Read(buffer.Span);
			return await _inner.ReadAsync(buffer, cancellationToken);
		}
		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
		/// <summary>
		/// Disposing this stream also disposes the buffered stream and the response or file beneath
		/// it.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}
