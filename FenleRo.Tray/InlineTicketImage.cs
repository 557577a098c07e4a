namespace FenleRo.Tray;

/// <summary>
/// An image pasted into the ticket text, sent as an attachment that the placeholder in the text refers to.
/// </summary>
internal sealed record InlineTicketImage(string Placeholder, string Filename, string ContentType, string DataBase64, string Sha256);
