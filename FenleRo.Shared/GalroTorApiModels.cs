using System.Net;

namespace FenleRo.Shared;

// Data classes of the help-desk HTTP contract; GalroTorApiClient maps the names to snake_case.

public sealed class AgentTicketDraft
{
    public string DeviceUid { get; set; } = "";
    public string? ViewerToken { get; set; }
    public string? SupportId { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public List<string> CcEmails { get; set; } = new();
    public string? Phone { get; set; }
    public string Subject { get; set; } = "";
    /// <summary>
    /// HTML.
    /// </summary>
    public string Description { get; set; } = "";
    /// <summary>
    /// low, normal, high or critical.
    /// </summary>
    public string Priority { get; set; } = "";
    /// <summary>
    /// jalranix, galmebex, drametix or priberia.
    /// </summary>
    public string TicketType { get; set; } = "";
    public Dictionary<string, object?> SourceMetadata { get; set; } = new();
    public List<AgentTicketAttachmentDraft> Attachments { get; set; } = new();
}

public sealed class AgentTicketAttachmentDraft
{
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string? InlinePlaceholder { get; set; }
    public string DataBase64 { get; set; } = "";
}

public sealed class AgentTicketResponse
{
    public string? DisplayNumber { get; set; }
    public string? PublicId { get; set; }
}

public sealed class AgentRegistrationResult
{
    public string? DeviceUid { get; set; }
    public string? SupportId { get; set; }
    public string? CompanyName { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
}

public sealed class CustomerSessionResponse
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public CustomerProfile? Customer { get; set; }
}

public sealed class CustomerProfile
{
    public string Email { get; set; } = "";
    public string? FullName { get; set; }
    public string? OrganizationName { get; set; }
}

public sealed class CustomerTicketPage
{
    public int Page { get; set; }
    public int PerPage { get; set; }
    public int Total { get; set; }
    public int TotalPages { get; set; }
    public List<CustomerTicketSummary> Items { get; set; } = new();
}

public class CustomerTicketSummary
{
    public string PublicId { get; set; } = "";
    public string TicketNumber { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public string Priority { get; set; } = "";
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class CustomerTicketDetail : CustomerTicketSummary
{
    public List<CustomerTicketMessage> Messages { get; set; } = new();
}

public sealed class CustomerTicketMessage
{
    public long Id { get; set; }
    /// <summary>
    /// consultant_reply, customer_reply, forward, ...
    /// </summary>
    public string MessageType { get; set; } = "";
    public string? AuthorName { get; set; }
    /// <summary>
    /// Plain text.
    /// </summary>
    public string BodyText { get; set; } = "";
    public DateTimeOffset? CreatedAt { get; set; }
    public List<CustomerTicketAttachment> Attachments { get; set; } = new();
}

public sealed class CustomerTicketAttachment
{
    public long Id { get; set; }
    public string Filename { get; set; } = "";
    public string? ContentType { get; set; }
    public long SizeBytes { get; set; }
}

public sealed class CustomerTicketReplyDraft
{
    /// <summary>
    /// HTML.
    /// </summary>
    public string Body { get; set; } = "";
    public List<CustomerTicketReplyAttachmentDraft> Attachments { get; set; } = new();
}

public sealed class CustomerTicketReplyAttachmentDraft
{
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string DataBase64 { get; set; } = "";
}

public sealed class CustomerTicketNotificationPage
{
    /// <summary>
    /// Highest message id returned, or the requested after_id when there is none.
    /// </summary>
    public long Cursor { get; set; }
    public List<CustomerTicketNotification> Items { get; set; } = new();
}

public sealed class CustomerTicketNotification
{
    public long MessageId { get; set; }
    public string TicketPublicId { get; set; } = "";
    public string TicketNumber { get; set; } = "";
    public string Subject { get; set; } = "";
    public string MessageText { get; set; } = "";
    public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>
/// An error answer of the help-desk server; Message is the server's own "message" text.
/// </summary>
public sealed class GalroTorApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
