namespace Marquee.Server.Settings;

/// <summary>A settings section, stored as one JSON row under its <see cref="Key"/>.</summary>
public interface ISettingsSection
{
    /// <summary>The name the section is stored under; each section returns its own constant.</summary>
    static abstract string Key { get; }
}
