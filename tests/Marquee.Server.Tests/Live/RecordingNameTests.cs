/*
 * Checks how recording titles become file names and where a recording's file goes: one folder per
 * show and year, with episode numbers that carry on from the highest one already in that folder.
 */
using Marquee.Server.Live;

namespace Marquee.Server.Tests.Live;

public sealed class RecordingNameTests
{
    [Fact]
    public void Titles_become_safe_file_names()
    {
        Assert.Equal("News 24 7 Live", RecordingNames.Safe("News: 24/7 \t Live?"));
        Assert.Equal("Who is it", RecordingNames.Safe("  Who is it... "));
        // A title with nothing usable left falls back to the word Recording.
        Assert.Equal("Recording", RecordingNames.Safe("<>|"));
        // 81 characters go in and only the 79 letters come out, so the name is shortened and left
        // with no trailing space.
        var cut = RecordingNames.Safe(new string('a', 79) + " b");
        Assert.Equal(new string('a', 79), cut);
    }

    [Fact]
    public void Episode_numbers_continue_after_the_highest_on_disk()
    {
        var root = Directory.CreateTempSubdirectory("marquee-rec-").FullName;
        try
        {
            var start = new DateTime(2026, 12, 14, 20, 5, 0);
            var first = RecordingNames.FilePath(root, "Quiz: Night", start);
            Assert.Equal(Path.Combine(root, "Quiz Night", "Season 2026", "Quiz Night - S2026E01 (2026-12-14 20.05).mkv"), first);

            Directory.CreateDirectory(Path.GetDirectoryName(first)!);
            // Only the number after E decides; the bracketed parts differ from the generated one,
            // and the highest existing episode, 05, leads to 06.
            File.WriteAllText(Path.Combine(root, "Quiz Night", "Season 2026", "Quiz Night - S2026E01 (x).mkv"), "");
            File.WriteAllText(Path.Combine(root, "Quiz Night", "Season 2026", "Quiz Night - S2026E05 (y).mkv"), "");
            Assert.EndsWith("S2026E06 (2026-12-14 20.05).ts", RecordingNames.FilePath(root, "Quiz Night", start, ".ts"));
            // Another year is another season, numbered from 1.
            Assert.EndsWith("S2027E01 (2027-01-01 00.00).mkv", RecordingNames.FilePath(root, "Quiz Night", new DateTime(2027, 1, 1)));
        }
        finally { Directory.Delete(root, true); }
    }
}
