/*
 * Describes one published installer build as read from snake_case JSON, and decides whether it is
 * newer than the running version.
 */
using System.Text.Json.Serialization;

namespace FenleRo.Shared;

public sealed class ViewerUpdateManifest
{
    [JsonPropertyName("component")] public string Component { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("architecture")] public string Architecture { get; init; } = "";
    [JsonPropertyName("channel")] public string Channel { get; init; } = "stable";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    [JsonPropertyName("size_bytes")] public long? SizeBytes { get; init; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; init; }
    [JsonPropertyName("silent_args")] public string[] SilentArgs { get; init; } = Array.Empty<string>();

    [JsonIgnore] public bool HasInstaller => !string.IsNullOrWhiteSpace(Version) && !string.IsNullOrWhiteSpace(Url);

    public bool IsNewerThan(string currentVersion)
    {
        if (!HasInstaller) return false;
        // Compares numerically when both sides parse, so 1.10.0 is newer than 1.9.0, which a plain
        // text compare would order the other way.
        if (System.Version.TryParse(Version, out var remote) && System.Version.TryParse(currentVersion, out var current))
            return remote > current;
        // If either side fails to parse, as with 1.2-beta, any different text counts as newer, so
        // a lower version would also be offered.
        return !string.Equals(Version.Trim(), currentVersion.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
