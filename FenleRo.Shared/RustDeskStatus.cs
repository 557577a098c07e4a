/*
 * Immutable result of one RustDesk probe: a short status code with optional details.
 */
using System.Text.Json.Serialization;

namespace FenleRo.Shared;

public sealed record RustDeskStatus(
    string? Id,
    string Status,
    string? ExecutablePath,
    string? Version,
    string? Error);
