namespace Marquee.Server.Stats;

/// <summary>
/// A Spotify-Wrapped-style recap of a year of viewing: the busiest months, the
/// genres that defined it, and the owner's personal headlines set against the
/// household's.
/// </summary>
public sealed record WrappedReport(
    int Year,
    bool Empty,
    // Personal headlines for the owner.
    double Hours,
    int Days,
    int Movies,
    int Episodes,
    int Shows,
    double MusicMinutes,
    int Songs,
    int Artists,
    List<WrappedTop> TopMovies,
    List<WrappedTop> TopShows,
    List<WrappedCount> TopGenres,
    List<WrappedTop> TopArtists,
    List<WrappedTop> TopSongs,
    // Rhythm: hours per month and per weekday, the month that defined the
    // year, and when in the day it was mostly watched.
    double[] MonthHours,
    int BusiestMonth,
    double[] WeekdayHours,
    string FavouriteTime,
    // Watching in sittings: the longest run, and the longest day.
    WrappedBinge Binge,
    WrappedDay LongestDay,
    // The first day.
    WrappedFirst First,
    // Who you are this year, for the page to name.
    string Persona,
    // The whole household's numbers against yours.
    WrappedRank Household,
    // Listening, reading and podcasts.
    double ListenHours = 0,
    int Books = 0,
    int BooksFinished = 0,
    int PodcastEpisodes = 0,
    List<WrappedTop>? TopBooks = null,
    List<WrappedTop>? TopPodcasts = null);

/// <summary>
/// One title as the page shows it: its poster, and its genres.
/// </summary>
public sealed record WrappedItem(Guid Id, string? Poster, List<string> Genres);
