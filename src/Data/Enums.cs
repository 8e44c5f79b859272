namespace Marquee.Server.Data;

/// <summary>What an item is. Movie, Show, Season and Episode come first: start-up code filters on their numbers.</summary>
public enum ItemType { Movie, Show, Season, Episode, Extra, Track, Album, MusicAlbum, Artist, MusicVideo, Video, Photo, Audiobook, BookPart, Podcast, PodcastEpisode }

public enum LibraryKind { Movies, Shows, Music, MusicVideos, Photos, Audiobooks, Podcasts, OtherVideos }

public enum UserRole { User, Admin }

public enum SubtitleMode { Off, ForcedOnly, ForeignAudioOnly, Always }

public enum RequestStatus { Pending, Approved, Declined, Available, Failed }

public enum SegmentKind { Intro, Credits }

public enum RecordingState { Scheduled, Recording, Completed, Failed, Cancelled }

public enum MetadataState { Pending, Matched, NotFound, Failed, Locked }

public enum ExtraKind { Other, Trailer, Featurette, BehindTheScenes, DeletedScene, Interview, Scene, Short }

public enum LinkState { Active, WaitingForUs, WaitingForThem }

public enum CollectionKind { Manual, Smart, Saga }

public enum BackupKind { Full, Incremental }

public enum BackupStatus { Running, Succeeded, Failed }

public enum RemoteProtocol { LocalFolder, NetworkShare, UncShare, MountedShare, Scp, LinkedServer }

public enum ClientPlatform { Other, Windows, MacOS, Linux, Android, AndroidTv, Kodi }
