using System.Net;
using System.Text;
using System.Text.Json;
using FenleRo.Shared;
using Xunit;

namespace FenleRo.Tests;

/// <summary>
/// Records each request (read at send time) and answers through the given function.
/// </summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public sealed record Sent(string Method, string Url, string? Token, string? Authorization, string? Range, string? Body);

    public List<Sent> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(new Sent(
            request.Method.Method,
            request.RequestUri!.AbsoluteUri,
            request.Headers.TryGetValues("X-Viewer-Token", out var token) ? token.Single() : null,
            request.Headers.Authorization?.ToString(),
            request.Headers.Range?.ToString(),
            request.Content is null ? null : await request.Content.ReadAsStringAsync()));
        return answer(request);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public sealed class GalroTorApiClientTests
{
    private static readonly ViewerSettings Settings = new() { ServerBaseUrl = "https://help.test/", ViewerToken = "tok-1", UpdateChannel = "beta" };

    private static (GalroTorApiClient Client, RecordingHandler Handler) Create(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var handler = new RecordingHandler(answer);
        return (new GalroTorApiClient(new HttpClient(handler), Settings), handler);
    }

    [Fact]
    public async Task UpdateManifest_SendsQueryAndToken_AndReadsManifest()
    {
        var (client, handler) = Create(_ => RecordingHandler.Json(HttpStatusCode.OK,
            """{"version":"1.2.0","url":"https://help.test/updates/a.exe","sha256":"ab","size_bytes":42,"silent_args":["/S"]}"""));

        var manifest = await client.GetUpdateManifestAsync("windows", "x64", "1.0.2", CancellationToken.None);

        var sent = Assert.Single(handler.Requests);
        Assert.Equal(("GET", "https://help.test/api/agent/update-manifest?platform=windows&architecture=x64&current_version=1.0.2&channel=beta", "tok-1", null),
            (sent.Method, sent.Url, sent.Token, sent.Authorization));
        Assert.Equal(("1.2.0", 42L, "/S"), (manifest!.Version, manifest.SizeBytes, manifest.SilentArgs.Single()));
    }

    [Fact]
    public async Task CreateTicket_SendsSnakeCaseBody_WithTokenAndBearerOnlyWhenGiven()
    {
        var (client, handler) = Create(_ => RecordingHandler.Json(HttpStatusCode.Created, """{"display_number":"T-7","public_id":"p7"}"""));
        var draft = new AgentTicketDraft
        {
            DeviceUid = "dev",
            CcEmails = ["cc@x.test"],
            TicketType = "galmebex",
            SourceMetadata = new() { ["agent_version"] = "1.0.2" },
            Attachments = [new AgentTicketAttachmentDraft { Filename = "a.png", InlinePlaceholder = "[img1]", DataBase64 = "AA==" }]
        };

        var response = await client.CreateTicketAsync(draft, "cust");
        await client.CreateTicketAsync(draft, null);

        Assert.Equal(("T-7", "p7"), (response!.DisplayNumber, response.PublicId));
        Assert.Equal(("POST", "https://help.test/api/agent/tickets", "tok-1", "Bearer cust"),
            (handler.Requests[0].Method, handler.Requests[0].Url, handler.Requests[0].Token, handler.Requests[0].Authorization));
        Assert.Null(handler.Requests[1].Authorization);
        var body = JsonDocument.Parse(handler.Requests[0].Body!).RootElement;
        Assert.Equal("dev", body.GetProperty("device_uid").GetString());
        Assert.Equal("cc@x.test", body.GetProperty("cc_emails")[0].GetString());
        Assert.Equal("galmebex", body.GetProperty("ticket_type").GetString());
        Assert.Equal("1.0.2", body.GetProperty("source_metadata").GetProperty("agent_version").GetString());
        var attachment = body.GetProperty("attachments")[0];
        Assert.Equal(("[img1]", "AA=="), (attachment.GetProperty("inline_placeholder").GetString(), attachment.GetProperty("data_base64").GetString()));
    }

    [Fact]
    public async Task ChatMessage_PostsDeviceUidAndMessageFields()
    {
        var (client, handler) = Create(_ => RecordingHandler.Json(HttpStatusCode.OK, "{}"));

        await client.SendChatMessageAsync("dev", new RemoteChatMessage
        {
            Id = "m1", PublicId = "p1", Sender = "Ala", Text = "hej", CreatedAt = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.FromHours(2))
        });

        var sent = Assert.Single(handler.Requests);
        Assert.Equal(("https://help.test/api/agent/chat/messages", "tok-1"), (sent.Url, sent.Token));
        Assert.Equal("""{"device_uid":"dev","id":"m1","public_id":"p1","sender":"Ala","text":"hej","created_at":"2024-05-01T10:00:00+02:00"}""", sent.Body);
    }

    [Fact]
    public async Task CustomerCalls_UseBearerPathsAndQueries_AndReadAnswers()
    {
        var (client, handler) = Create(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/customer/login" => RecordingHandler.Json(HttpStatusCode.OK,
                """{"access_token":"at","expires_at":"2030-01-02T03:04:05+01:00","customer":{"email":"a@x.test","full_name":"Ala"}}"""),
            "/api/customer/tickets" => RecordingHandler.Json(HttpStatusCode.OK,
                """{"page":2,"per_page":50,"total":51,"total_pages":2,"items":[{"public_id":"p1","ticket_number":"T-1"}]}"""),
            "/api/customer/tickets/T%201/replies" => RecordingHandler.Json(HttpStatusCode.OK,
                """{"ticket_number":"T 1","messages":[{"id":9,"message_type":"customer_reply","body_text":"ok","attachments":[{"id":3,"filename":"f.txt","size_bytes":5}]}]}"""),
            "/api/customer/tickets/T%201/attachments/3" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) },
            _ => RecordingHandler.Json(HttpStatusCode.OK, """{"cursor":12,"items":[{"message_id":12,"ticket_public_id":"p1","message_text":"odp"}]}""")
        });

        var session = await client.LoginCustomerAsync("a@x.test", "pw");
        var page = await client.GetCustomerTicketsAsync("at", 2, 50);
        var detail = await client.ReplyToCustomerTicketAsync("at", "T 1", new CustomerTicketReplyDraft
        {
            Body = "ok",
            Attachments = [new CustomerTicketReplyAttachmentDraft { Filename = "f.txt", ContentType = "text/plain", DataBase64 = "AA==" }]
        });
        var bytes = await client.DownloadCustomerTicketAttachmentAsync("at", "T 1", 3);
        var notifications = await client.GetCustomerTicketNotificationsAsync("at", 11, 20);

        Assert.Equal(("at", new DateTimeOffset(2030, 1, 2, 2, 4, 5, TimeSpan.Zero), "Ala"), (session.AccessToken, session.ExpiresAt!.Value, session.Customer!.FullName));
        Assert.Equal((null, null, """{"email":"a@x.test","password":"pw"}"""), (handler.Requests[0].Token, handler.Requests[0].Authorization, handler.Requests[0].Body));
        Assert.Equal((2, 2, 51, "T-1"), (page!.Page, page.TotalPages, page.Total, page.Items.Single().TicketNumber));
        Assert.Equal(("https://help.test/api/customer/tickets?page=2&per_page=50", "Bearer at"), (handler.Requests[1].Url, handler.Requests[1].Authorization));
        Assert.Equal("""{"body":"ok","attachments":[{"filename":"f.txt","content_type":"text/plain","data_base64":"AA=="}]}""", handler.Requests[2].Body);
        var message = detail.Messages.Single();
        Assert.Equal((9L, "customer_reply", "ok", 3L, 5L), (message.Id, message.MessageType, message.BodyText, message.Attachments[0].Id, message.Attachments[0].SizeBytes));
        Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
        Assert.Equal("https://help.test/api/customer/notifications?after_id=11&limit=20", handler.Requests[4].Url);
        Assert.Equal((12L, 12L, "p1", "odp"), (notifications!.Cursor, notifications.Items[0].MessageId, notifications.Items[0].TicketPublicId, notifications.Items[0].MessageText));
    }

    [Fact]
    public async Task NotFoundOrNoContent_GiveNullOnlyWhereTheContractSays()
    {
        var status = HttpStatusCode.NoContent;
        var (client, _) = Create(_ => RecordingHandler.Json(status, """{"message":"Brak."}"""));

        Assert.Null(await client.GetUpdateManifestAsync("windows", "x64", "1.0.2", CancellationToken.None));
        status = HttpStatusCode.NotFound;
        Assert.Null(await client.GetCustomerProfileAsync("at"));
        Assert.Null(await client.GetCustomerTicketAsync("at", "T-1"));
        var ex = await Assert.ThrowsAsync<GalroTorApiException>(() => client.GetCustomerTicketsAsync("at", 1, 10));
        Assert.Equal((HttpStatusCode.NotFound, "Brak."), (ex.StatusCode, ex.Message));
    }

    [Fact]
    public async Task ErrorAnswer_ThrowsWithServerMessage_OrStatusWhenBodyIsNotJson()
    {
        var json = true;
        var (client, _) = Create(_ => json
            ? RecordingHandler.Json(HttpStatusCode.Forbidden, """{"message":"Nieprawidłowy token przeglądarki."}""")
            : new HttpResponseMessage(HttpStatusCode.BadGateway) { ReasonPhrase = "Bad Gateway", Content = new StringContent("<html>") });

        var ex = await Assert.ThrowsAsync<GalroTorApiException>(() => client.SendInventoryAsync(new() { ["hostname"] = "pc" }));
        json = false;
        var fallback = await Assert.ThrowsAsync<GalroTorApiException>(() => client.LoginCustomerAsync("a@x.test", "pw"));

        Assert.Equal((HttpStatusCode.Forbidden, "Nieprawidłowy token przeglądarki."), (ex.StatusCode, ex.Message));
        Assert.Equal((HttpStatusCode.BadGateway, "502 Bad Gateway"), (fallback.StatusCode, fallback.Message));
    }
}
