using System.Text.Json;

namespace FenleRo.Shared;

public sealed class RemoteChatMessage
{
    public string Id { get; set; } = "";
    public string PublicId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// Chat messages exchanged with the system service as one JSON file per message.
/// </summary>
public static class RemoteChatStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string IncomingDirectory => Path.Combine(SharedAppData.DirectoryPath, "chat", "incoming");
    public static string OutgoingDirectory => Path.Combine(SharedAppData.DirectoryPath, "chat", "outgoing");

    /// <summary>
    /// Oldest first by last write time, then by name.
    /// </summary>
    public static string[] IncomingMessageFiles()
    {
        if (!Directory.Exists(IncomingDirectory))
            return [];

        return new DirectoryInfo(IncomingDirectory).GetFiles("*.json")
            .OrderBy(file => file.LastWriteTimeUtc)
            .ThenBy(file => file.Name, StringComparer.Ordinal)
            .Select(file => file.FullName)
            .ToArray();
    }

    public static RemoteChatMessage? Read(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<RemoteChatMessage>(File.ReadAllText(file), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public static void Delete(string file)
    {
        File.Delete(file);
    }

    /// <summary>
    /// Leaves a reply in the outgoing folder so it can be sent again later.
    /// </summary>
    public static void SaveOutgoing(RemoteChatMessage message)
    {
        SharedAppData.EnsureDirectory(OutgoingDirectory);
        var name = string.IsNullOrWhiteSpace(message.Id) ? Guid.NewGuid().ToString("N") : message.Id;
        File.WriteAllText(Path.Combine(OutgoingDirectory, name + ".json"), JsonSerializer.Serialize(message, JsonOptions));
    }
}
