/*
 * Holds the "cast" settings section: a list of renderer strings, empty by default.
 */
using Marquee.Server.Settings;

namespace Marquee.Server.Cast;

public sealed class CastSettings : ISettingsSection {

	public static string Key => "cast";

	public List<string> Renderers { get; set; } = new();
}
