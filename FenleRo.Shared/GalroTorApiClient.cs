using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace FenleRo.Shared;

/// <summary>
/// Client of the help-desk HTTP API at settings.ServerBaseUrl. Device calls send the viewer token,
/// customer calls the customer's access token; an error answer becomes a GalroTorApiException.
/// </summary>
public sealed class GalroTorApiClient(HttpClient httpClient, ViewerSettings settings)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public Task<ViewerUpdateManifest?> GetUpdateManifestAsync(string platform, string architecture, string currentVersion, CancellationToken cancellationToken) =>
        SendAsync<ViewerUpdateManifest>(HttpMethod.Get,
            $"/api/agent/update-manifest?platform={Q(platform)}&architecture={Q(architecture)}&current_version={Q(currentVersion)}&channel={Q(settings.UpdateChannel)}",
            viewerToken: true, noResult: [HttpStatusCode.NoContent, HttpStatusCode.NotFound], cancellationToken: cancellationToken);

    public Task<AgentRegistrationResult?> SendInventoryAsync(Dictionary<string, object> inventory) =>
        SendAsync<AgentRegistrationResult>(HttpMethod.Post, "/api/agent/inventory", inventory, viewerToken: true);

    public Task<AgentTicketResponse?> CreateTicketAsync(AgentTicketDraft draft, string? customerAccessToken) =>
        SendAsync<AgentTicketResponse>(HttpMethod.Post, "/api/agent/tickets", draft, viewerToken: true,
            bearer: string.IsNullOrWhiteSpace(customerAccessToken) ? null : customerAccessToken);

    public Task SendChatMessageAsync(string deviceUid, RemoteChatMessage message) =>
        SendAsync<byte[]>(HttpMethod.Post, "/api/agent/chat/messages",
            new { DeviceUid = deviceUid, message.Id, message.PublicId, message.Sender, message.Text, message.CreatedAt }, viewerToken: true);

    public async Task<CustomerSessionResponse> LoginCustomerAsync(string email, string password) =>
        (await SendAsync<CustomerSessionResponse>(HttpMethod.Post, "/api/customer/login", new { Email = email, Password = password }))!;

    public Task<CustomerProfile?> GetCustomerProfileAsync(string token) =>
        SendAsync<CustomerProfile>(HttpMethod.Get, "/api/customer/me", bearer: token, noResult: [HttpStatusCode.NotFound]);

    public Task<CustomerTicketPage?> GetCustomerTicketsAsync(string token, int page, int perPage) =>
        SendAsync<CustomerTicketPage>(HttpMethod.Get, $"/api/customer/tickets?page={page}&per_page={perPage}", bearer: token);

    public Task<CustomerTicketDetail?> GetCustomerTicketAsync(string token, string ticketRef) =>
        SendAsync<CustomerTicketDetail>(HttpMethod.Get, $"/api/customer/tickets/{Q(ticketRef)}", bearer: token, noResult: [HttpStatusCode.NotFound]);

    public async Task<CustomerTicketDetail> ReplyToCustomerTicketAsync(string token, string ticketRef, CustomerTicketReplyDraft draft) =>
        (await SendAsync<CustomerTicketDetail>(HttpMethod.Post, $"/api/customer/tickets/{Q(ticketRef)}/replies", draft, bearer: token))!;

    public async Task<byte[]> DownloadCustomerTicketAttachmentAsync(string token, string ticketRef, long attachmentId) =>
        (await SendAsync<byte[]>(HttpMethod.Get, $"/api/customer/tickets/{Q(ticketRef)}/attachments/{attachmentId}", bearer: token))!;

    public Task<CustomerTicketNotificationPage?> GetCustomerTicketNotificationsAsync(string token, long afterMessageId, int limit) =>
        SendAsync<CustomerTicketNotificationPage>(HttpMethod.Get, $"/api/customer/notifications?after_id={afterMessageId}&limit={limit}", bearer: token);

    private static string Q(string value) => Uri.EscapeDataString(value);

    /// <summary>
    /// Sends one request; a status in noResult gives null, another non-success status throws with
    /// the server's message. T = byte[] returns the raw body.
    /// </summary>
    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string pathAndQuery,
        object? body = null,
        bool viewerToken = false,
        string? bearer = null,
        HttpStatusCode[]? noResult = null,
        CancellationToken cancellationToken = default) where T : class
    {
        using var request = new HttpRequestMessage(method, settings.ServerBaseUrl.TrimEnd('/') + pathAndQuery);
        if (viewerToken)
            request.Headers.TryAddWithoutValidation("X-Viewer-Token", settings.ViewerToken);
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        if (noResult is not null && noResult.Contains(response.StatusCode))
            return null;

        byte[] content = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
            throw new GalroTorApiException(response.StatusCode, ServerMessage(content) is { Length: > 0 } message
                ? message
                : $"{(int)response.StatusCode} {response.ReasonPhrase}");

        return typeof(T) == typeof(byte[]) ? (T)(object)content : JsonSerializer.Deserialize<T>(content, JsonOptions);
    }

    private static string? ServerMessage(byte[] content)
    {
        try
        {
            return JsonSerializer.Deserialize<ErrorAnswer>(content, JsonOptions)?.Message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class ErrorAnswer
    {
        public string? Message { get; set; }
    }
}
