using System.Net;
using FenleRo.Shared;

namespace FenleRo.Tray;

/// <summary>
/// What the tray tells the user when sending the audit failed.
/// </summary>
internal sealed record AgentConnectionFailure(string UserMessage)
{
    public static AgentConnectionFailure FromException(Exception exception)
    {
        return exception is GalroTorApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
            ? new AgentConnectionFailure(ViewerLocalization.Text("Wpisano nieprawidłowy token. Urządzenie widać w katalogu Błędny token."))
            : new AgentConnectionFailure(ViewerLocalization.Text("Nie udało się wysłać audytu. Sprawdź log."));
    }
}
