/*
 * Exception that carries an optional error code alongside its message and inner exception.
 */
using System;

namespace Marquee.Server.Cast;

public sealed class DlnaException(string message, string? code = null, Exception? inner = null) : Exception(message, inner) {
	public string? Code { get; } = code;
}
