namespace Marquee.Server.Newsletter;

/// <summary>How often the newsletter goes out: every day, or once a week on the chosen day.</summary>
public enum NewsletterFrequency { Daily, Weekly }
