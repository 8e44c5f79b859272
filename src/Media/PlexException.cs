/*
 * Exception that carries an error code; when no message is supplied, the code also becomes the
 * message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Marquee.Server.Settings;
using Microsoft.Extensions.Logging;

namespace Marquee.Server.Media;

public sealed class PlexException(string code, string? message = null) : Exception(message ?? code)
{
    public string Code { get; } = code;
}
