using System.Net;
using FenleRo.Shared;
using Xunit;

namespace FenleRo.Tests;

[Collection("SharedData")]
public sealed class StoreTests : IDisposable
{
    private static readonly string RustDeskState = Path.Combine(SharedAppData.DirectoryPath, "rustdesk.state.json");
    private readonly Dictionary<string, byte[]?> _backups = new();
    private readonly string _incomingBackup = RemoteChatStore.IncomingDirectory + ".test-backup";

    public StoreTests()
    {
        foreach (var path in new[] { AgentStateStore.Path, CustomerSessionStore.Path, RustDeskState })
        {
            _backups[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (File.Exists(path))
                File.Delete(path);
        }

        if (Directory.Exists(RemoteChatStore.IncomingDirectory))
            Directory.Move(RemoteChatStore.IncomingDirectory, _incomingBackup);
    }

    public void Dispose()
    {
        foreach (var backup in _backups)
        {
            if (backup.Value is null && File.Exists(backup.Key))
                File.Delete(backup.Key);
            else if (backup.Value is not null)
                File.WriteAllBytes(backup.Key, backup.Value);
        }

        if (Directory.Exists(RemoteChatStore.IncomingDirectory))
            Directory.Delete(RemoteChatStore.IncomingDirectory, true);
        if (Directory.Exists(_incomingBackup))
            Directory.Move(_incomingBackup, RemoteChatStore.IncomingDirectory);
    }

    [Fact]
    public void AgentState_MovesFromPendingToRegisteredAndKeepsSupportIdOnFailure()
    {
        Assert.Null(AgentStateStore.Load().DeviceUid);

        AgentStateStore.MarkRegistrationPending("dev-1", "czekam");
        AgentStateStore.MarkRegistrationPending(null, "ponownie");
        var state = AgentStateStore.Load();
        Assert.Equal(("dev-1", "pending", "ponownie"), (state.DeviceUid, state.RegistrationStatus, state.RegistrationMessage));

        AgentStateStore.UpdateRegistration("dev-1", new AgentRegistrationResult { SupportId = "123 456", CompanyName = "Firma", Message = "ok" });
        state = AgentStateStore.Load();
        Assert.Equal(("registered", "123 456", "Firma", "ok"), (state.RegistrationStatus, state.ServerAssignedId, state.CompanyName, state.RegistrationMessage));
        Assert.NotNull(state.LastRegistrationAt);

        AgentStateStore.UpdateRegistrationFailure("dev-1", new GalroTorApiException(HttpStatusCode.Forbidden, "Nieprawidłowy token przeglądarki."));
        state = AgentStateStore.Load();
        Assert.Equal(("invalid_token", "Nieprawidłowy token przeglądarki.", "123 456"), (state.RegistrationStatus, state.RegistrationMessage, state.ServerAssignedId));

        AgentStateStore.UpdateRegistrationFailure("dev-1", new HttpRequestException("brak sieci"));
        state = AgentStateStore.Load();
        Assert.Equal(("error", "brak sieci", "123 456", "dev-1"), (state.RegistrationStatus, state.RegistrationMessage, state.ServerAssignedId, state.DeviceUid));
    }

    [Fact]
    public void AgentState_BrokenFileLoadsAsEmptyState()
    {
        File.WriteAllText(AgentStateStore.Path, "{ not json");

        Assert.Null(AgentStateStore.Load().RegistrationStatus);
    }

    [Fact]
    public void CustomerSession_RoundTripsAndTreatsBrokenOrTokenlessFilesAsNoSession()
    {
        var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));
        CustomerSessionStore.Save(new CustomerSessionState { AccessToken = "tok", ExpiresAt = expires, LastNotificationMessageId = 42 });
        var loaded = CustomerSessionStore.Load();
        Assert.Equal(("tok", expires, 42L), (loaded!.AccessToken, loaded.ExpiresAt, loaded.LastNotificationMessageId));

        CustomerSessionStore.Save(new CustomerSessionState { AccessToken = " " });
        Assert.Null(CustomerSessionStore.Load());

        File.WriteAllText(CustomerSessionStore.Path, "garbage");
        Assert.Null(CustomerSessionStore.Load());

        CustomerSessionStore.Clear();
        Assert.False(File.Exists(CustomerSessionStore.Path));
        CustomerSessionStore.Clear();
    }

    [Fact]
    public void RemoteChat_ListsOldestFirstReadsServiceFilesAndSavesOutgoing()
    {
        Assert.Empty(RemoteChatStore.IncomingMessageFiles());
        Directory.CreateDirectory(RemoteChatStore.IncomingDirectory);
        var time = DateTime.UtcNow.AddMinutes(-5);
        var newer = Write("a.json", "{\"id\":\"1\",\"publicId\":\"T-1\",\"sender\":\"Jan\",\"text\":\"Cześć\",\"createdAt\":\"2025-01-02T03:04:05+01:00\"}", time.AddMinutes(1));
        var broken = Write("c.json", "{ broken", time);
        var older = Write("b.json", "{\"PublicId\":\"T-2\"}", time);

        Assert.Equal(new[] { older, broken, newer }, RemoteChatStore.IncomingMessageFiles());
        var message = RemoteChatStore.Read(newer)!;
        Assert.Equal(("1", "T-1", "Jan", "Cześć"), (message.Id, message.PublicId, message.Sender, message.Text));
        Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)), message.CreatedAt);
        Assert.Equal("T-2", RemoteChatStore.Read(older)!.PublicId);
        Assert.Null(RemoteChatStore.Read(broken));
        RemoteChatStore.Delete(broken);
        Assert.Equal(new[] { older, newer }, RemoteChatStore.IncomingMessageFiles());

        var reply = new RemoteChatMessage { Id = "test-" + Guid.NewGuid().ToString("N"), PublicId = "T-1", Text = "Odpowiedź" };
        RemoteChatStore.SaveOutgoing(reply);
        var outgoing = Path.Combine(RemoteChatStore.OutgoingDirectory, reply.Id + ".json");
        try
        {
            Assert.Equal("Odpowiedź", RemoteChatStore.Read(outgoing)!.Text);
        }
        finally
        {
            File.Delete(outgoing);
        }
    }

    [Fact]
    public void AuditCollector_ReportsInventoryUnderOneStableDeviceUid()
    {
        var collector = new AuditCollector(new ViewerSettings { ViewerToken = "token-1" });

        var inventory = (Dictionary<string, object>)collector.Collect();

        var uid = (string)inventory["device_uid"];
        Assert.Equal(uid, collector.GetDeviceUid());
        Assert.Equal(uid, new AuditCollector(new ViewerSettings()).GetDeviceUid());
        Assert.Equal(("pending", uid), (AgentStateStore.Load().RegistrationStatus, AgentStateStore.Load().DeviceUid));
        foreach (var key in new[] { "computer_name", "user_name", "os", "os_version", "agent_version", "viewer_token", "rustdesk", "processor_count", "drives", "network_adapters", "collected_at" })
            Assert.True(inventory.ContainsKey(key), key);
        Assert.Equal("token-1", inventory["viewer_token"]);
        Assert.Contains("status", (Dictionary<string, object?>)inventory["rustdesk"]);
        Assert.True(File.Exists(RustDeskState));
    }

    private static string Write(string name, string json, DateTime writeTime)
    {
        var path = Path.Combine(RemoteChatStore.IncomingDirectory, name);
        File.WriteAllText(path, json);
        File.SetLastWriteTimeUtc(path, writeTime);
        return path;
    }
}
