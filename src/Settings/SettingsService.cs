using System.Text.Json;
using System.Text.Json.Serialization;
using Marquee.Server.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Settings;

/// <summary>
/// Reads and writes the settings sections as JSON rows, and keeps secrets
/// as separately encrypted rows.
/// </summary>
public sealed class SettingsService
{
    private readonly Data.MarqueeDb _db;
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _protector;
    public SettingsService(Data.MarqueeDb db, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection)
    {
        _db = db;
        // Changing this purpose string leaves every stored secret row unreadable, because
        // Unprotect only accepts payloads made under the same purpose.
        _protector = protection.CreateProtector("Marquee.Settings.v1");
    }
    /// <summary>Unset ⇒ empty defaults (sections must tolerate a fresh install).</summary>
    public async Task<T> GetAsync<T>(CancellationToken ct = default) where T : class, ISettingsSection, new()
    {
        // Key is static, so it is read by reflection with no instance; a section without a public
        // static Key throws here.
        var key = typeof(T).GetProperty(nameof(ISettingsSection.Key))!.GetValue(null) as string;
        var row = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key, ct);
        // Properties absent from the stored JSON keep their initializer values, so adding a
        // property with a default is picked up by old rows.
        return row is null
            ? new T()
            : (JsonSerializer.Deserialize<T>(row.Value, Json) ?? new T());
    }

    public async Task SaveAsync<T>(T value, CancellationToken ct = default) where T : class, ISettingsSection
    {
        var key = typeof(T).GetProperty(nameof(ISettingsSection.Key))!.GetValue(null) as string;
        var json = JsonSerializer.Serialize(value, typeof(T), Json);
        await UpsertAsync(key!, json, ct);
    }

    // Secrets — the Radarr/Sonarr API keys. They live as their own settings
    // rows, encrypted by the ASP.NET Core Data Protection API.
    public async Task<string?> GetSecretAsync(string name, CancellationToken ct = default)
    {
        var row = await _db.Settings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == SecretKey(name), ct);
        return row is null ? null : Unprotect(row.Value);
    }
    /// <summary>
    /// Only checks that the row exists and never decrypts, so it is true even for a value that can
    /// no longer be unprotected.
    /// </summary>
    public async Task<bool> HasSecretAsync(string name, CancellationToken ct = default)
        => await _db.Settings.AnyAsync(x => x.Key == SecretKey(name), ct);

    /// <summary>Null leaves the secret unchanged; empty deletes the row (clears the key).</summary>
    public async Task SetSecretAsync(string name, string? value, CancellationToken ct = default)
    {
        if (value is null) return;
        if (value.Length == 0)
        {
            // Runs straight against the database, outside the change tracker; deleting a key that
            // isn't stored does nothing.
            await _db.Settings.Where(x => x.Key == SecretKey(name)).ExecuteDeleteAsync(ct);
            return;
        }
        await UpsertAsync(SecretKey(name), Protect(value), ct);
    }

    // Protect/Unprotect use the same protector as the secret rows.
    public string Protect(string value) => _protector.Protect(value);
    /// <summary>
    /// Null or empty input never reaches the protector.
    /// </summary>
    public string? Unprotect(string? value) => value is null or "" ? null : _protector.Unprotect(value);

    /// <summary>
    /// The prefix keeps secret rows apart from section keys such as "general".
    /// </summary>
    private static string SecretKey(string name) => "secret:" + name;

    private async Task UpsertAsync(string key, string value, CancellationToken ct)
    {
        // Tracked on purpose: the assignment below is what SaveChangesAsync writes.
        var row = await _db.Settings.FirstOrDefaultAsync(x => x.Key == key, ct);
        if (row is null)
            _db.Settings.Add(new Data.SettingEntry { Key = key, Value = value });
        else
            row.Value = value;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Web defaults mean camelCase names, so renaming a property leaves its stored value unread.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Enums travel as strings so the JSON stays readable and survives
        // reordering the enum members.
        Converters = { new JsonStringEnumConverter() },
    };
}
