using System.Net;
using System.Text.Json;

namespace FenleRo.Shared;

/// <summary>
/// RegistrationStatus is one of "pending", "registered", "invalid_token" or "error".
/// </summary>
public sealed class AgentState
{
    public string? DeviceUid { get; set; }
    public string? ServerAssignedId { get; set; }
    public string? CompanyName { get; set; }
    public string? RegistrationStatus { get; set; }
    public string? RegistrationMessage { get; set; }
    public DateTimeOffset? LastRegistrationAt { get; set; }
}

public static class AgentStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string Path => System.IO.Path.Combine(SharedAppData.DirectoryPath, "agent-state.json");

    /// <summary>
    /// A missing or unreadable file gives an empty state.
    /// </summary>
    public static AgentState Load()
    {
        try
        {
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<AgentState>(File.ReadAllText(Path), JsonOptions) ?? new AgentState()
                : new AgentState();
        }
        catch
        {
            return new AgentState();
        }
    }

    public static void MarkRegistrationPending(string? deviceUid, string message)
    {
        var state = Load();
        state.DeviceUid = string.IsNullOrWhiteSpace(deviceUid) ? state.DeviceUid : deviceUid;
        state.RegistrationStatus = "pending";
        state.RegistrationMessage = message;
        Save(state);
    }

    public static void UpdateRegistration(string deviceUid, AgentRegistrationResult result)
    {
        var state = Load();
        state.DeviceUid = deviceUid;
        state.ServerAssignedId = result.SupportId;
        state.CompanyName = result.CompanyName;
        state.RegistrationStatus = "registered";
        state.RegistrationMessage = result.Message;
        state.LastRegistrationAt = DateTimeOffset.Now;
        Save(state);
    }

    /// <summary>
    /// The last support id and company are kept, so tickets still name the device after a failed
    /// registration.
    /// </summary>
    public static void UpdateRegistrationFailure(string deviceUid, Exception exception)
    {
        var state = Load();
        state.DeviceUid = deviceUid;
        state.RegistrationStatus = exception is GalroTorApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
            ? "invalid_token"
            : "error";
        state.RegistrationMessage = exception.Message;
        state.LastRegistrationAt = DateTimeOffset.Now;
        Save(state);
    }

    private static void Save(AgentState state)
    {
        SharedAppData.EnsureDirectory();
        File.WriteAllText(Path, JsonSerializer.Serialize(state, JsonOptions));
    }
}
