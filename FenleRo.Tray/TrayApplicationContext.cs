/*
 * Runs a Windows Forms tray icon whose context menu and left-click open a single status window,
 * while a one-second UI timer polls several sources. On each tick it checks an optional event
 * handle for a request to show status, turns incoming chat message files into per-conversation
 * chat windows, and reads a JSON update-status file to relabel a menu item and raise balloons when
 * it changes. Each tick also starts a background check for consultant replies to customer tickets,
 * which limits itself to one run every 20 seconds. Balloon tips are the main feedback channel. The
 * balloon for a ticket reply remembers which ticket a click should open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenleRo.Shared;
using Timer = System.Windows.Forms.Timer;

namespace FenleRo.Tray;

public sealed class TrayApplicationContext : ApplicationContext
{
    private const string TrayProductName = "Pomoc jalraNix.pl";

    private readonly AuditCollector _collector;
    private readonly GalroTorApiClient _apiClient;
    private ViewerSettings _settings;
    private readonly NotifyIcon _notifyIcon;
    private readonly Timer _pollTimer;
    /// <summary>
    /// Optional; each tick polls it with a zero timeout, so a signalled handle opens the status
    /// window within about a second without blocking the UI thread.
    /// </summary>
    private readonly EventWaitHandle? _showStatusEvent;
    private readonly ToolStripMenuItem _updateStatusItem;
    private StatusForm? _statusForm;
    /// <summary>
    /// Last status signature for which balloons were handled. A balloon is raised only when the
    /// signature differs, so an unchanged status file does not repeat its balloon every second.
    /// </summary>
    private string? _lastUpdateStatusSignature;
    /// <summary>
    /// Guards against overlapping customer checks: the timer fires every second, but one check can
    /// wait up to 30 seconds on HTTP.
    /// </summary>
    private bool _customerNotificationCheckRunning;
    /// <summary>
    /// Ticket to open when the current balloon is clicked. It is cleared on click or close, so
    /// clicking a later, unrelated balloon cannot open an old ticket.
    /// </summary>
    private string? _pendingCustomerTicketReference;
    /// <summary>
    /// Open chat windows keyed by conversation public id; an entry is removed when its form closes.
    /// </summary>
    private readonly Dictionary<string, ChatForm> _chatForms = new();
    /// <summary>
    /// Starts at construction time, so the first tick is already allowed to run the customer check.
    /// </summary>
    private DateTimeOffset _nextCustomerNotificationCheckAt = DateTimeOffset.UtcNow;

    public TrayApplicationContext(
        AuditCollector collector,
        GalroTorApiClient apiClient,
        ViewerSettings settings,
        bool showStatusOnStartup = false,
        EventWaitHandle? showStatusEvent = null)
    {
        _collector = collector;
        _apiClient = apiClient;
        _settings = settings;
        _showStatusEvent = showStatusEvent;
        // The language must be set before the menu is built, because L and F resolve texts when
        // items are created. Later language changes reach the status window through
        // ReloadSettings, but these menu labels keep the texts built here.
        ViewerLocalization.Use(settings.Language);

        var menu = new ContextMenuStrip();
        var productItem = new ToolStripMenuItem(F("{0}: aktywna", TrayProductName)) { Enabled = false };
        _updateStatusItem = new ToolStripMenuItem(L("Aktualizacja: brak")) { Enabled = false };
        var statusItem = new ToolStripMenuItem(L("Pokaż status i ID"));
        var ticketItem = new ToolStripMenuItem(L("Nowe zgłoszenie"));
        var sendItem = new ToolStripMenuItem(L("Wyślij audyt teraz"));
        var forceUpdateItem = new ToolStripMenuItem(L("Wymuś aktualizację"));
        var logItem = new ToolStripMenuItem(L("Otwórz log"));
        var exitItem = new ToolStripMenuItem(L("Zamknij ikonę"));

        statusItem.Click += (_, _) => ShowStatus();
        ticketItem.Click += (_, _) => ShowTicket();
        // Loads settings fresh instead of passing _settings. SendNowAsync reuses the shared
        // collector and client only when it receives the same object reference as _settings.
        sendItem.Click += async (_, _) => await SendNowAsync(ViewerSettings.Load());
        // Receives the item so it stays disabled while the request runs, which blocks repeated
        // clicks.
        forceUpdateItem.Click += async (_, _) => await ForceUpdateAsync(forceUpdateItem);
        logItem.Click += (_, _) => OpenLog();
        exitItem.Click += (_, _) => ExitThread();

        menu.Items.Add(productItem);
        menu.Items.Add(_updateStatusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(statusItem);
        menu.Items.Add(ticketItem);
        menu.Items.Add(sendItem);
        menu.Items.Add(forceUpdateItem);
        menu.Items.Add(logItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);

        _notifyIcon = new NotifyIcon
        {
            Text = TrayProductName,
            Icon = ViewerBranding.CreateAppIcon() ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        // Only the left button opens status; right-click is left to the context menu.
        _notifyIcon.MouseUp += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
            {
                ShowStatus();
            }
        };
        _notifyIcon.BalloonTipClicked += (_, _) =>
        {
            // Read and clear before the check, so one click consumes the reference.
            var reference = _pendingCustomerTicketReference;
            _pendingCustomerTicketReference = null;
            if (string.IsNullOrWhiteSpace(reference))
            {
                return;
            }

            StatusForm.OpenCustomerPortalInBrowser(ViewerSettings.Load(), reference);
        };
        _notifyIcon.BalloonTipClosed += (_, _) => _pendingCustomerTicketReference = null;

        // Each tick handles the status event, chat files and the update label. The customer check
        // throttles itself to every 20 seconds.
        _pollTimer = new Timer { Interval = 1000 };
        _pollTimer.Tick += (_, _) =>
        {
            if (_showStatusEvent?.WaitOne(0) == true)
            {
                ShowStatus();
            }

            TryCheckChatMessages();
            TryUpdateStatusIndicator();
            // Fire-and-forget: the method catches and logs its own exceptions, and its running
            // flag prevents overlap.
            _ = TryCheckCustomerTicketNotificationsAsync();
        };
        _pollTimer.Start();

        ViewerLogger.Info("Pomoc jalraNix.pl tray started.");
        // Uses the constructor settings, not freshly loaded ones.
        RustDeskIntegration.EnsureRunning(settings);

        if (showStatusOnStartup)
        {
            ShowStatus();
        }
    }

    /// <summary>
    /// Only records a manual update request through ViewerUpdateRequestStore; the install itself
    /// happens outside this class. Progress comes back through the status file read by
    /// TryUpdateStatusIndicator, which can overwrite the label set here on the next tick.
    /// </summary>
    private async Task ForceUpdateAsync(ToolStripMenuItem? menuItem = null)
    {
        try
        {
            if (menuItem is not null)
            {
                menuItem.Enabled = false;
            }

            _notifyIcon.ShowBalloonTip(3000, TrayProductName, L("Sprawdzam aktualizacje..."), ToolTipIcon.Info);
            _updateStatusItem.Text = L("Aktualizacja: sprawdzanie");
            // Moves the request write off the UI thread.
            await Task.Run(ViewerUpdateRequestStore.RequestManualUpdate);

            _notifyIcon.ShowBalloonTip(6000, TrayProductName, L("Zadanie aktualizacji przekazano do usługi systemowej. Jeśli jest nowsza wersja, zostanie zainstalowana w tle bez pytania o hasło administratora."), ToolTipIcon.Info);
            _updateStatusItem.Text = L("Aktualizacja: oczekuje na usługę");
        }
        catch (Exception ex)
        {
            _notifyIcon.ShowBalloonTip(6000, TrayProductName, L("Nie udało się wymusić aktualizacji. Sprawdź log."), ToolTipIcon.Error);
            ViewerLogger.Error(ex, "Tray forced update failed");
        }
        finally
        {
            // Runs on success and failure alike, so the item is never left disabled.
            if (menuItem is not null)
            {
                menuItem.Enabled = true;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Hidden before disposal so the icon is removed from the notification area.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _pollTimer.Dispose();
            _statusForm?.Dispose();
            foreach (var chatForm in _chatForms.Values)
            {
                chatForm.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// When the settings are a different object from _settings, it builds a temporary collector,
    /// HttpClient and API client for them and disposes the HttpClient in finally. On success the
    /// registration is stored under the collector's device UID. On failure the exception is
    /// recorded under the same UID, and the user sees the message derived by
    /// AgentConnectionFailure.
    /// </summary>
    private async Task SendNowAsync(ViewerSettings? settingsOverride = null)
    {
        var activeSettings = settingsOverride ?? ViewerSettings.Load();
        var activeCollector = ReferenceEquals(activeSettings, _settings) ? _collector : new AuditCollector(activeSettings);
        HttpClient? temporaryClient = ReferenceEquals(activeSettings, _settings) ? null : new HttpClient();
        var activeApiClient = ReferenceEquals(activeSettings, _settings)
            ? _apiClient
            : new GalroTorApiClient(temporaryClient!, activeSettings);
        try
        {
            _notifyIcon.ShowBalloonTip(3000, TrayProductName, L("Trwa audyt. Zbieram dane i wysyłam je do Centrum Pomocy..."), ToolTipIcon.Info);
            // Collection runs on a worker thread so the tray stays responsive meanwhile.
            var inventory = await Task.Run(() => (Dictionary<string, object> )activeCollector.Collect());
            var registration = await activeApiClient.SendInventoryAsync(inventory);
            AgentStateStore.UpdateRegistration(activeCollector.GetDeviceUid(), registration);
            _notifyIcon.ShowBalloonTip(4000, TrayProductName, L("Audyt został wysłany."), ToolTipIcon.Info);
            ViewerLogger.Info("Inventory sent from tray.");
        }
        catch (Exception ex)
        {
            var failure = AgentConnectionFailure.FromException(ex);
            AgentStateStore.UpdateRegistrationFailure(activeCollector.GetDeviceUid(), ex);
            _notifyIcon.ShowBalloonTip(8000, TrayProductName, failure.UserMessage, ToolTipIcon.Error);
            ViewerLogger.Error(ex, "Tray inventory send failed");
        }
        finally
        {
            temporaryClient?.Dispose();
        }
    }

    /// <summary>
    /// Keeps a single status window: a live one gets the reloaded settings and is activated, while
    /// a missing or disposed one is recreated with callbacks into this class.
    /// </summary>
    private void ShowStatus()
    {
        var settings = ReloadSettings();
        if (_statusForm is not null && !_statusForm.IsDisposed)
        {
            _statusForm.ApplySettings(settings);
            _statusForm.Activate();
            return;
        }

        // SendNowAsync is passed as a delegate, so the window can supply its own settings object
        // for the send.
        _statusForm = new StatusForm(settings, SendNowAsync, () => ForceUpdateAsync(), OpenLog);
        _statusForm.Show();
    }

    /// <summary>
    /// Falls back to the constructor settings if loading throws. _settings itself is never
    /// replaced, so SendNowAsync keeps comparing against the original object.
    /// </summary>
    private ViewerSettings ReloadSettings()
    {
        try
        {
            var loaded = ViewerSettings.Load();
            ViewerLocalization.Use(loaded.Language);
            return loaded;
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Tray could not reload settings while opening status window");
        }

        return _settings;
    }

    private void ShowTicket()
    {
        ShowStatus();
        _statusForm?.SelectTicketTab();
    }

    /// <summary>
    /// Creates an empty log file if none exists, so the shell has a real path to open with its
    /// associated application.
    /// </summary>
    private static void OpenLog()
    {
        Directory.CreateDirectory(ViewerLogger.LogDirectory);
        if (!File.Exists(ViewerLogger.LogFile))
        {
            File.WriteAllText(ViewerLogger.LogFile, "");
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = ViewerLogger.LogFile,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The next allowed time is set before any await, so a failed or empty check still waits 20
    /// seconds. The request asks for up to 20 notifications after the stored
    /// LastNotificationMessageId.
    /// </summary>
    private async Task TryCheckCustomerTicketNotificationsAsync()
    {
        if (_customerNotificationCheckRunning || DateTimeOffset.UtcNow < _nextCustomerNotificationCheckAt)
        {
            return;
        }

        _customerNotificationCheckRunning = true;
        _nextCustomerNotificationCheckAt = DateTimeOffset.UtcNow.AddSeconds(20);

        try
        {
            var session = CustomerSessionStore.Load();
            if (session is null)
            {
                return;
            }

            var settings = ViewerSettings.Load();
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var client = new GalroTorApiClient(httpClient, settings);
            var page = await client.GetCustomerTicketNotificationsAsync(session.AccessToken, session.LastNotificationMessageId, 20);
            if (page is null)
            {
                return;
            }

            // The session is reloaded after the await. The cursor is saved only if the token is
            // unchanged and the cursor moves forward. For example, with 40 stored and a page
            // cursor of 45, it saves 45; if something else had already stored 50, then 50 is kept.
            var current = CustomerSessionStore.Load();
            if (current is not null
                && string.Equals(current.AccessToken, session.AccessToken, StringComparison.Ordinal)
                && page.Cursor > current.LastNotificationMessageId)
            {
                CustomerSessionStore.Save(new CustomerSessionState
                {
                    AccessToken = current.AccessToken,
                    ExpiresAt = current.ExpiresAt,
                    LastNotificationMessageId = page.Cursor
                });
            }

            // The cursor is persisted before this check, so an empty page can still advance it.
            if (page.Items.Count == 0)
            {
                return;
            }

            // The last item in the page is the one summarized.
            var newest = page.Items[^1];
            var text = NormalizeNotificationText(newest.MessageText);
            // One item shows its ticket number, subject and text. With three items the balloon
            // reports the count of 3 plus the last ticket's number and subject.
            var message = page.Items.Count == 1
                ? $"{newest.TicketNumber}: {newest.Subject}\r\n{text}"
                : F("Masz {0} nowych odpowiedzi konsultanta. Ostatnia: {1} – {2}", page.Items.Count, newest.TicketNumber, newest.Subject);
            _notifyIcon.ShowBalloonTip(10000, L("Konsultant odpowiedział na zgłoszenie"), message, ToolTipIcon.Info);
            // Set once the balloon is up: showing it closes the one before, and a closed balloon drops the reference.
            _pendingCustomerTicketReference = newest.TicketPublicId;
        }
        catch (GalroTorApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Clearing the session makes later checks return at the null-session test until a new
            // session is saved.
            CustomerSessionStore.Clear();
            ViewerLogger.Info("Customer session expired while checking ticket notifications.");
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Customer ticket notification check failed");
        }
        finally
        {
            // Always reset, so the throttle depends only on the time and never on a stuck flag.
            _customerNotificationCheckRunning = false;
        }
    }

    private static string NormalizeNotificationText(string text)
    {
        // A null separator array splits on whitespace, so runs of spaces, tabs and line breaks
        // collapse into single spaces.
        var normalized = string.Join(" ", (text ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return L("Nowa odpowiedź w zgłoszeniu.");
        }

        // Caps the result at 180 characters. A 200-character text becomes its first 177 characters
        // plus "...", which is exactly 180.
        return normalized.Length <= 180 ? normalized : normalized[..177] + "...";
    }

    /// <summary>
    /// Catches errors so a bad chat file cannot throw out of the timer tick.
    /// </summary>
    private void TryCheckChatMessages()
    {
        try
        {
            CheckChatMessages();
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Tray chat check failed");
        }
    }

    /// <summary>
    /// The label is refreshed on every tick because staleness depends on the clock, not only on the
    /// file. Balloons are shown only when the signature changes, so the stale warning appears only
    /// on a tick where the signature also changed, such as the first read after start.
    /// </summary>
    private void TryUpdateStatusIndicator()
    {
        try
        {
            var status = ReadUpdateStatus();
            if (status is null)
            {
                return;
            }

            // Any change in status, target version, timestamp or error counts as a new state.
            var signature = $"{status.Status}|{status.TargetVersion}|{status.UpdatedAt}|{status.Error}";
            var stale = IsStaleUpdateStatus(status);
            _updateStatusItem.Text = stale
                ? L("Aktualizacja: brak postępu")
                : status.Status switch
                {
                    "starting" => F("Aktualizacja: w toku do {0}", status.TargetVersion),
                    "requested" => L("Aktualizacja: oczekuje na usługę"),
                    "checking" => L("Aktualizacja: sprawdzanie"),
                    "no_update" => L("Aktualizacja: brak nowszej wersji"),
                    "completed" => F("Aktualizacja: zakończona {0}", status.TargetVersion),
                    "rolled_back" => L("Aktualizacja: rollback"),
                    "failed" => L("Aktualizacja: błąd"),
                    _ => F("Aktualizacja: {0}", status.Status)
                };

            if (signature == _lastUpdateStatusSignature)
            {
                return;
            }

            _lastUpdateStatusSignature = signature;
            if (stale)
            {
                _notifyIcon.ShowBalloonTip(8000, TrayProductName, L("Aktualizacja nie odpowiada. Usługa systemowa nie potwierdziła postępu w wymaganym czasie."), ToolTipIcon.Warning);
                return;
            }
            switch (status.Status)
            {
                case "starting":
                    _notifyIcon.ShowBalloonTip(4000, TrayProductName, F("Trwa aktualizacja do wersji {0}. Połączenie z agentem może być chwilowo przerwane.", status.TargetVersion), ToolTipIcon.Info);
                    break;
                case "requested":
                    _notifyIcon.ShowBalloonTip(3000, TrayProductName, L("Zadanie aktualizacji czeka na odbiór przez usługę systemową."), ToolTipIcon.Info);
                    break;
                case "checking":
                    _notifyIcon.ShowBalloonTip(3000, TrayProductName, L("Usługa systemowa sprawdza aktualizacje."), ToolTipIcon.Info);
                    break;
                case "no_update":
                    _notifyIcon.ShowBalloonTip(5000, TrayProductName, L("Nie znaleziono nowszej wersji oprogramowania."), ToolTipIcon.Info);
                    break;
                case "completed":
                    _notifyIcon.ShowBalloonTip(5000, TrayProductName, F("Aktualizacja zakończona: {0}.", status.TargetVersion), ToolTipIcon.Info);
                    break;
                case "rolled_back":
                case "failed":
                    // Both end states share one error balloon, using the file's error text or a
                    // fallback.
                    _notifyIcon.ShowBalloonTip(8000, TrayProductName, F("Aktualizacja nie powiodła się. {0}", status.Error ?? L("Przywrócono poprzednią wersję, jeśli było to możliwe.")), ToolTipIcon.Error);
                    break;
            }
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Tray update status check failed");
        }
    }

    /// <summary>
    /// Returns null when no status file exists. Malformed JSON throws to the caller's catch.
    /// Case-insensitive matching lets the camelCase JSON names bind to these properties.
    /// </summary>
    internal static UpdateStatus? ReadUpdateStatus()
    {
        var path = ViewerUpdateStatusStore.Path;
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<UpdateStatus>(File.ReadAllText(path), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
    }

    /// <summary>
    /// Only progress states with a timestamp can go stale. For example, "checking" last updated 6
    /// minutes ago exceeds its 5-minute limit, while "completed" is never stale.
    /// </summary>
    private static bool IsStaleUpdateStatus(UpdateStatus? status)
    {
        if (!IsProgressUpdateStatus(status?.Status) || status?.UpdatedAt is null)
        {
            return false;
        }

        return DateTimeOffset.UtcNow - status.UpdatedAt.Value.ToUniversalTime() > UpdateStatusTimeout(status.Status);
    }

    /// <summary>
    /// Limits apply to progress states only: 3 minutes for requested, 5 for checking, and 15 for
    /// starting or anything else.
    /// </summary>
    internal static TimeSpan UpdateStatusTimeout(string status)
        => status switch
        {
            "requested" => TimeSpan.FromMinutes(3),
            "checking" => TimeSpan.FromMinutes(5),
            _ => TimeSpan.FromMinutes(15)
        };

    internal static bool IsProgressUpdateStatus(string? status)
        => status is "requested" or "checking" or "starting";

    /// <summary>
    /// Two properties bind to JSON names that differ from their C# names.
    /// </summary>
    internal sealed class UpdateStatus
    {
        public string Status { get; init; } = "";
        public string? TargetVersion { get; init; }
        [JsonPropertyName("errorMessage")] public string? Error { get; init; }
        [JsonPropertyName("timestampUtc")] public DateTimeOffset? UpdatedAt { get; init; }
    }

    /// <summary>
    /// Each file is deleted once handled, including unreadable files or those without a public id,
    /// so none is retried every second. If showing a message throws, that file remains and the loop
    /// stops until the next tick.
    /// </summary>
    private void CheckChatMessages()
    {
        foreach (var file in RemoteChatStore.IncomingMessageFiles())
        {
            var message = RemoteChatStore.Read(file);
            if (message is null || string.IsNullOrWhiteSpace(message.PublicId))
            {
                RemoteChatStore.Delete(file);
                continue;
            }

            ShowChatMessage(message);
            RemoteChatStore.Delete(file);
        }
    }

    /// <summary>
    /// Reuses the live window for a conversation; a disposed one is replaced through the indexer.
    /// FormClosed removes the entry, so a closed conversation gets a fresh window on its next
    /// message.
    /// </summary>
    private ChatForm GetOrCreateChatForm(string publicId)
    {
        if (_chatForms.TryGetValue(publicId, out var existingForm) && !existingForm.IsDisposed)
        {
            return existingForm;
        }

        var form = new ChatForm(publicId, SendChatReplyAsync);
        form.FormClosed += (_, _) => _chatForms.Remove(publicId);
        _chatForms[publicId] = form;
        return form;
    }

    /// <summary>
    /// Restores, shows in the taskbar and sets TopMost so an incoming message appears above other
    /// windows.
    /// </summary>
    private static void ShowChatForm(ChatForm form)
    {
        if (!form.Visible)
        {
            form.Show();
        }

        form.WindowState = FormWindowState.Normal;
        form.ShowInTaskbar = true;
        form.TopMost = true;
        form.BringToFront();
        form.Activate();
    }

    private void ShowChatMessage(RemoteChatMessage message)
    {
        var form = GetOrCreateChatForm(message.PublicId);
        form.AddIncoming(message.Sender, message.Text, message.CreatedAt);
        SystemSounds.Asterisk.Play();
        ShowChatForm(form);

        _notifyIcon.ShowBalloonTip(5000, L("Czat Pomoc jalraNix.pl"), message.Sender + ": " + message.Text, ToolTipIcon.Info);
    }

    /// <summary>
    /// Prefers the stored device UID and falls back to the collector's when none is stored. It
    /// returns false instead of throwing, so the chat form can react to a failed send.
    /// </summary>
    private async Task<bool> SendChatReplyAsync(RemoteChatMessage message)
    {
        try
        {
            var state = AgentStateStore.Load();
            var deviceUid = string.IsNullOrWhiteSpace(state.DeviceUid) ? _collector.GetDeviceUid() : state.DeviceUid;
            await _apiClient.SendChatMessageAsync(deviceUid, message);
            ViewerLogger.Info("Chat reply sent directly from tray. id=" + message.Id);
            return true;
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Direct tray chat reply send failed id=" + message.Id);
            return false;
        }
    }

    /// <summary>
    /// Looks up the localized text for a key written in Polish; F does the same with format
    /// arguments.
    /// </summary>
    private static string L(string key)
    {
        return ViewerLocalization.Text(key);
    }

    private static string F(string key, params object[] args)
    {
        return ViewerLocalization.Format(key, args);
    }
}
