// Stands in for the help-desk server, which cannot be had here: an in-memory minimal API that serves the
// client's fixed HTTP contract (device registration, tickets, customer portal, notifications, chat,
// update manifest and installer download). Data is seeded from seed.json and lost on exit.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("https://localhost:5443");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var root = app.Environment.ContentRootPath;
var db = new Db(JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(root, "seed.json")), Db.Json)!);
var installers = Path.GetFullPath(Environment.GetEnvironmentVariable("INSTALLERS_DIR") is { Length: > 0 } dir ? dir : "installers", root);
var tokenLifetime = TimeSpan.FromMinutes(double.TryParse(Environment.GetEnvironmentVariable("CUSTOMER_TOKEN_MINUTES"),
    NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) ? minutes : 480);
var installerName = new Regex(@"^fenleRo-Setup-([A-Za-z0-9]+)-(\d+(?:\.\d+){1,3})\.(?:exe|msi)$", RegexOptions.IgnoreCase);

// Every handler runs under one lock and serializes its answer inside it, so no answer sees a half-made change.
IResult Guard(Func<IResult> handler)
{
    lock (db)
    {
        try { return handler(); }
        catch (FormatException) { return Error(400, "Nieprawidłowe dane załącznika (base64)."); }
    }
}
IResult WithCustomer(HttpRequest req, Func<Customer, IResult> handler) =>
    Guard(() => db.Session(req) is { } customer ? handler(customer) : Error(401, "Sesja klienta wygasła lub jest nieprawidłowa."));
IResult WithCompany(HttpRequest req, Func<Company, IResult> handler) =>
    Guard(() => db.CompanyByToken(req.Headers["X-Viewer-Token"]) is { } company ? handler(company) : Error(403, "Nieprawidłowy token przeglądarki."));
IResult TicketNotFound() => Error(404, "Nie znaleziono zgłoszenia.");

app.MapPost("/api/agent/inventory", (HttpRequest req, JsonObject inventory) => Guard(() =>
{
    var uid = inventory["device_uid"]?.ToString() ?? "";
    if (uid.Length == 0) return Error(400, "Brak device_uid w danych inwentarza.");
    var company = db.CompanyByToken(req.Headers["X-Viewer-Token"]);
    var device = db.Register(uid, company, inventory);
    return company is null
        ? Error(403, "Nieprawidłowy token przeglądarki.")
        : Ok(new { device_uid = uid, device.SupportId, company_name = company.Name, status = "registered", message = "Urządzenie zostało zarejestrowane." });
}));

app.MapPost("/api/agent/tickets", (HttpRequest req, Ticket draft) => WithCompany(req, company =>
{
    Customer? customer = null;
    if (req.Headers.Authorization.Count > 0 && (customer = db.Session(req)) is null)
        return Error(401, "Sesja klienta wygasła lub jest nieprawidłowa.");
    var ticket = db.CreateTicket(company, customer, draft, DateTimeOffset.Now);
    return Ok(new { display_number = ticket.TicketNumber, ticket.PublicId }, 201);
}));

app.MapPost("/api/agent/chat/messages", (HttpRequest req, JsonObject message) => WithCompany(req, company =>
{
    message["company_name"] = company.Name;
    message["received_at"] = DateTimeOffset.Now;
    db.Chat.Add(message);
    return Ok(new { });
}));

app.MapPost("/api/customer/login", (LoginDraft login) => Guard(() =>
{
    var customer = db.Customers.FirstOrDefault(c => c.Email.Equals(login.Email?.Trim(), StringComparison.OrdinalIgnoreCase) && c.Password == login.Password);
    if (customer is null) return Error(401, "Nieprawidłowy e-mail lub hasło.");
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    var expiresAt = DateTimeOffset.Now + tokenLifetime;
    db.Sessions[token] = (customer, expiresAt);
    return Ok(new { access_token = token, expires_at = expiresAt, customer = customer.Profile() });
}));

app.MapGet("/api/customer/me", (HttpRequest req) => WithCustomer(req, c => Ok(c.Profile())));

app.MapGet("/api/customer/tickets", (HttpRequest req, int? page, int? per_page) => WithCustomer(req, c =>
{
    var perPage = Math.Clamp(per_page ?? 10, 1, 100);
    var mine = db.Tickets.Where(t => t.IsOf(c)).OrderByDescending(t => t.CreatedAt).ToList();
    var totalPages = Math.Max(1, (mine.Count + perPage - 1) / perPage);
    var current = Math.Max(1, page ?? 1);
    var items = mine.Skip((current - 1) * perPage).Take(perPage)
        .Select(t => new { t.PublicId, t.TicketNumber, t.Subject, t.Status, t.Priority, t.CreatedAt, t.UpdatedAt });
    return Ok(new { page = current, per_page = perPage, total = mine.Count, total_pages = totalPages, items });
}));

app.MapGet("/api/customer/tickets/{reference}", (HttpRequest req, string reference) => WithCustomer(req, c =>
    db.Find(reference, c) is { } t ? Ok(t.Detail()) : TicketNotFound()));

app.MapPost("/api/customer/tickets/{reference}/replies", (HttpRequest req, string reference, ReplyDraft reply) => WithCustomer(req, c =>
{
    if (db.Find(reference, c) is not { } t) return TicketNotFound();
    db.AddMessage(t, "customer_reply", c.FullName, Db.ToText(reply.Body), reply.Attachments.Select(db.Decode).ToList(), DateTimeOffset.Now);
    return Ok(t.Detail());
}));

app.MapGet("/api/customer/tickets/{reference}/attachments/{id:long}", (HttpRequest req, string reference, long id) => WithCustomer(req, c =>
    db.Find(reference, c)?.Messages.SelectMany(m => m.Attachments).FirstOrDefault(a => a.Id == id) is { } a
        ? Results.File(a.Data, a.ContentType ?? "application/octet-stream", a.Filename)
        : Error(404, "Nie znaleziono załącznika.")));

app.MapGet("/api/customer/notifications", (HttpRequest req, long? after_id, int? limit) => WithCustomer(req, c =>
{
    var after = after_id ?? 0;
    var items = db.Tickets.Where(t => t.IsOf(c))
        .SelectMany(t => t.Messages.Where(m => m.MessageType == "consultant_reply" && m.Id > after).Select(m => new
        {
            message_id = m.Id, ticket_public_id = t.PublicId, ticket_number = t.TicketNumber, t.Subject, message_text = m.BodyText, m.CreatedAt
        }))
        .OrderBy(n => n.message_id).Take(Math.Clamp(limit ?? 20, 1, 100)).ToList();
    return Ok(new { cursor = items.Count > 0 ? items[^1].message_id : after, items });
}));

app.MapGet("/api/agent/update-manifest", (HttpRequest req, string? platform, string? architecture, string? channel) =>
{
    var arch = architecture ?? "x64";
    var newest = (Directory.Exists(installers) ? Directory.GetFiles(installers) : [])
        .Select(path => (path, match: installerName.Match(Path.GetFileName(path))))
        .Where(x => x.match.Success && x.match.Groups[1].Value.Equals(arch, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(x => Version.Parse(x.match.Groups[2].Value)).FirstOrDefault();
    if (newest.path is null) return Results.NoContent();
    var name = Path.GetFileName(newest.path);
    using var stream = File.OpenRead(newest.path);
    return Ok(new
    {
        component = "viewer", platform = platform ?? "windows", architecture = arch, channel = channel ?? "stable",
        version = newest.match.Groups[2].Value, url = $"{Environment.GetEnvironmentVariable("INSTALLER_BASE_URL") ?? $"{req.Scheme}://{req.Host}"}/updates/{Uri.EscapeDataString(name)}",
        sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)), size_bytes = stream.Length, mandatory = false,
        silent_args = new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART" }
    });
});

app.MapGet("/updates/{file}", (string file) => Path.GetFileName(file) == file && File.Exists(Path.Combine(installers, file))
    ? Results.File(Path.Combine(installers, file), "application/octet-stream", enableRangeProcessing: true)
    : Error(404, "Nie znaleziono pliku instalatora."));

// Stand-in only: lets a run act as the consultant and check what the programs sent.
app.MapPost("/api/stub/tickets/{reference}/consultant-reply", (string reference, ConsultantReply reply) => Guard(() =>
{
    if (db.Find(reference, null) is not { } t) return TicketNotFound();
    db.AddMessage(t, "consultant_reply", reply.AuthorName ?? "Konsultant", reply.Text, [], DateTimeOffset.Now);
    return Ok(t.Detail());
}));
app.MapGet("/api/stub/tickets", () => Guard(() => Ok(db.Tickets)));
app.MapGet("/api/stub/devices", () => Guard(() => Ok(db.Devices.Values)));
app.MapGet("/api/stub/chat/messages", () => Guard(() => Ok(db.Chat)));

app.Run();

static IResult Ok(object value, int status = 200) =>
    Results.Content(JsonSerializer.Serialize(value, Db.Json), "application/json", Encoding.UTF8, status);
static IResult Error(int status, string message) => Ok(new { message }, status);

sealed class Db
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip, WriteIndented = true
    };

    public readonly List<Company> Companies;
    public readonly List<Customer> Customers;
    public readonly List<Ticket> Tickets = [];
    public readonly Dictionary<string, Device> Devices = [];
    public readonly List<JsonObject> Chat = [];
    public readonly Dictionary<string, (Customer Customer, DateTimeOffset ExpiresAt)> Sessions = [];
    private long _lastMessageId, _lastAttachmentId;

    public Db(Seed seed)
    {
        (Companies, Customers) = (seed.Companies, seed.Customers);
        foreach (var s in seed.Tickets)
        {
            var customer = Customers.First(c => c.Email == s.Customer);
            var at = DateTimeOffset.Now.AddDays(-s.DaysAgo);
            var t = CreateTicket(Companies.First(c => c.ShortName == s.Company), customer, s, at);
            if (s.Reply is not null) AddMessage(t, "consultant_reply", "Konsultant", s.Reply, [], at.AddHours(2));
        }
    }

    public Company? CompanyByToken(string? token) =>
        string.IsNullOrWhiteSpace(token) ? null : Companies.FirstOrDefault(c => c.ViewerToken == token.Trim());

    public Customer? Session(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
               && Sessions.TryGetValue(header[7..].Trim(), out var s) && s.ExpiresAt > DateTimeOffset.Now ? s.Customer : null;
    }

    public Device Register(string uid, Company? company, JsonObject inventory)
    {
        var supportId = 100_000_000 + BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(uid))) % 900_000_000;
        return Devices[uid] = new Device(uid, supportId.ToString(), company?.Name, company is null ? "invalid token" : "registered", DateTimeOffset.Now, inventory);
    }

    public Ticket? Find(string reference, Customer? owner) => Tickets.FirstOrDefault(t => (owner is null || t.IsOf(owner))
        && (t.PublicId.Equals(reference, StringComparison.OrdinalIgnoreCase) || t.TicketNumber.Equals(reference, StringComparison.OrdinalIgnoreCase)));

    public Attachment Decode(FileDraft file)
    {
        var data = Convert.FromBase64String(file.DataBase64 ?? "");
        return new Attachment { Id = ++_lastAttachmentId, Filename = file.Filename, ContentType = file.ContentType, SizeBytes = data.Length, InlinePlaceholder = file.InlinePlaceholder, Data = data };
    }

    public Ticket CreateTicket(Company company, Customer? owner, Ticket t, DateTimeOffset at)
    {
        var attachments = t.Attachments.Select(Decode).ToList();
        t.Attachments.ForEach(a => a.DataBase64 = null);
        var sequence = Tickets.Count(x => x.CompanyName == company.Name && x.CreatedAt.Year == at.Year) + 1;
        (t.PublicId, t.TicketNumber, t.CompanyName, t.CustomerAccount, t.CreatedAt, t.Messages) =
            (Guid.NewGuid().ToString(), $"{company.ShortName}-{at.Year}-{sequence:0000}", company.Name, owner?.Email, at, []);
        Tickets.Add(t);
        AddMessage(t, "customer_message", t.CustomerName is { Length: > 0 } name ? name : owner?.FullName, ToText(t.Description), attachments, at);
        return t;
    }

    public void AddMessage(Ticket t, string type, string? author, string text, List<Attachment> attachments, DateTimeOffset at)
    {
        t.Messages.Add(new Message { Id = ++_lastMessageId, MessageType = type, AuthorName = author, BodyText = text, CreatedAt = at, Attachments = attachments });
        t.UpdatedAt = at;
    }

    public static string ToText(string? html)
    {
        var text = Regex.Replace(html ?? "", @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<(br|/p|/div|/li|/h\d|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Replace('\u00A0', ' ').Replace("\r", "");
        return Regex.Replace(Regex.Replace(text, @"[ \t]+\n", "\n"), @"\n{3,}", "\n\n").Trim();
    }
}

sealed record Seed(List<Company> Companies, List<Customer> Customers, List<SeedTicket> Tickets);
sealed record Company(string Name, string ShortName, string ViewerToken);
sealed record Customer(string Email, string Password, string FullName, string Organization)
{
    public object Profile() => new { Email, FullName, organization_name = Organization };
}
sealed record Device(string DeviceUid, string SupportId, string? CompanyName, string Status, DateTimeOffset LastSeenAt, JsonObject Inventory);
sealed record LoginDraft(string Email, string Password);
sealed record ReplyDraft(string Body, List<FileDraft> Attachments);
sealed record ConsultantReply(string? AuthorName, string Text);

class FileDraft
{
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string? InlinePlaceholder { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DataBase64 { get; set; }
}

/// <summary>A ticket: every field of the device's draft plus what the server assigns.</summary>
class Ticket
{
    public string PublicId { get; set; } = "";
    public string TicketNumber { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string? CustomerAccount { get; set; }
    public string Status { get; set; } = "open";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string DeviceUid { get; set; } = "";
    public string? ViewerToken { get; set; }
    public string? SupportId { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public List<string> CcEmails { get; set; } = [];
    public string? Phone { get; set; }
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string Priority { get; set; } = "normal";
    public string TicketType { get; set; } = "";
    public Dictionary<string, object?> SourceMetadata { get; set; } = [];
    public List<FileDraft> Attachments { get; set; } = [];
    public List<Message> Messages { get; set; } = [];

    public bool IsOf(Customer c) => string.Equals(CustomerAccount, c.Email, StringComparison.OrdinalIgnoreCase);
    public object Detail() => new { PublicId, TicketNumber, Subject, Status, Priority, CreatedAt, UpdatedAt, Messages };
}

sealed class SeedTicket : Ticket
{
    public string Company { get; set; } = "";
    public string Customer { get; set; } = "";
    public int DaysAgo { get; set; }
    public string? Reply { get; set; }
}

sealed class Message
{
    public long Id { get; set; }
    public string MessageType { get; set; } = "";
    public string? AuthorName { get; set; }
    public string BodyText { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public List<Attachment> Attachments { get; set; } = [];
}

sealed class Attachment
{
    public long Id { get; set; }
    public string Filename { get; set; } = "";
    public string? ContentType { get; set; }
    public long SizeBytes { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? InlinePlaceholder { get; set; }
    [JsonIgnore] public byte[] Data { get; set; } = [];
}
