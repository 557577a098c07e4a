/*
 * The settings tab, status footer and ticket form actions of the tray status window. Saving
 * settings validates a new settings object, stores it with elevation, reloads it from storage,
 * rebuilds the UI and then starts an audit. Submitting a ticket validates the form, rereads the
 * stored settings and agent state, uploads the ticket with its attachments through the API client
 * and shows a confirmation dialog. Both flows report progress in the shared bottom status label
 * and guard their buttons against repeated clicks while work is running.
 */
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using FenleRo.Shared;

namespace FenleRo.Tray;

public sealed partial class StatusForm : Form
{
    /// <summary>
    /// Builds the settings card as a two-column grid with eight rows: a title, four input rows, the
    /// auto-update checkbox, the save button, and a last percent row that takes the remaining
    /// height.
    /// </summary>
    private Control CreateSettingsTab()
    {
        var card = CreateCard(new Padding(26, 22, 26, 22));
        card.MinimumSize = new Size(0, 500);
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.Card,
            ColumnCount = 2,
            RowCount = 8
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        table.Controls.Add(new Label
        {
            Text = L("Ustawienia"),
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = ViewerBranding.UiFont(15.5F, FontStyle.Bold),
            ForeColor = ViewerBranding.Text,
            UseMnemonic = false
        }, 0, 0);
        // The title was just added at cell (0,0), so this lookup finds it and stretches it across
        // both columns.
        if (table.GetControlFromPosition(0, 0) is { } settingsTitle) table.SetColumnSpan(settingsTitle, 2);

        // Every input field is created and assigned before PopulateSettings runs at the end of
        // this method.
        _serverUrl = CreateTextBox("https://helpdesk.example");
        _viewerToken = CreateTextBox(L("np. jalranix albo viewer_xxx"));
        _rustDeskServer = CreateTextBox("helpdesk.example");
        _rustDeskPassword = CreateTextBox(L("Opcjonalne stałe hasło RustDesk"));
        _rustDeskPassword.UseSystemPasswordChar = true;
        _languageCombo = CreateLanguageCombo();
        _autoUpdateEnabled = new CheckBox
        {
            Text = L("Automatycznie instaluj aktualizacje"),
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = ViewerBranding.UiFont(10.5F, FontStyle.Bold),
            ForeColor = ViewerBranding.Text,
            BackColor = ViewerBranding.Card,
            Checked = _settings.AutoUpdateEnabled,
            UseMnemonic = false
        };

        // The arguments after the label and control are column, row and optional span; row 2 holds
        // two half-width inputs side by side, while every other input spans both columns.
        AddInput(table, L("Serwer"), _serverUrl, 0, 1, span: 2);
        AddInput(table, L("Skrót firmy / token Viewera"), _viewerToken, 0, 2);
        AddInput(table, L("Serwer RustDesk"), _rustDeskServer, 1, 2);
        AddInput(table, L("Stałe hasło RustDesk"), _rustDeskPassword, 0, 3, span: 2);
        AddInput(table, L("Język"), _languageCombo, 0, 4, span: 2);
        table.Controls.Add(_autoUpdateEnabled, 0, 5);
        table.SetColumnSpan(_autoUpdateEnabled, 2);

        var save = ViewerBranding.CreatePrimaryButton(L("Zapisz ustawienia"));
        save.Size = new Size(186, 40);
        save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The handler awaits SaveSettingsAsync, which catches its own exceptions, so a failed save
        // ends in a message box rather than an unobserved fault.
        save.Click += async (_, _) => await SaveSettingsAsync();
        table.Controls.Add(save, 1, 6);

        PopulateSettings();
        card.Controls.Add(table);
        return card;
    }

    /// <summary>
    /// The footer grid has an 18-pixel column for a coloured marker and a fill column for the
    /// status text, plus an 8-pixel second row for the progress bar.
    /// </summary>
    private Control CreateFooter()
    {
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.AppBackground,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(24, 0, 24, 6)
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 18));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));

        // The 13-pixel top and bottom margins shrink the marker panel to a small block centred
        // beside the status text.
        footer.Controls.Add(new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.Success,
            Margin = new Padding(0, 13, 8, 13)
        }, 0, 0);
        _bottomStatus.Dock = DockStyle.Fill;
        _bottomStatus.AutoSize = false;
        _bottomStatus.ForeColor = ViewerBranding.Text;
        _bottomStatus.Font = ViewerBranding.UiFont(9);
        _bottomStatus.TextAlign = ContentAlignment.MiddleLeft;
        _bottomStatus.AutoEllipsis = true;
        _bottomStatus.UseMnemonic = false;
        footer.Controls.Add(_bottomStatus, 1, 0);
        _updateProgress.Dock = DockStyle.Fill;
        // The bar starts hidden and with a marquee speed of 0, so it neither shows nor animates
        // until other code changes these values.
        _updateProgress.Style = ProgressBarStyle.Marquee;
        _updateProgress.MarqueeAnimationSpeed = 0;
        _updateProgress.Visible = false;
        footer.Controls.Add(_updateProgress, 0, 1);
        footer.SetColumnSpan(_updateProgress, 2);
        return footer;
    }

    /// <summary>
    /// Runs the injected audit handler with the current settings. It does nothing when no handler
    /// is set, and it refuses to start while an earlier run is still in progress. The optional
    /// busyText replaces the default progress message.
    /// </summary>
    private async Task RunAuditAsync(string? busyText = null)
    {
        if (_auditHandler is null) return;
        // The flag is set and cleared on the UI thread around the awaited handler, so a second
        // click during an audit only updates the status text.
        if (_isAuditRunning)
        {
            _bottomStatus.Text = L("Audyt już trwa. Poczekaj na zakończenie.");
            return;
        }

        _isAuditRunning = true;
        UseWaitCursor = true;
        if (_auditButton is not null)
        {
            _auditButton.Enabled = false;
            _auditButton.Text = L("Trwa audyt...");
        }

        try
        {
            _bottomStatus.Text = busyText ?? L("Trwa audyt. Zbieram dane i wysyłam je do Centrum Pomocy...");
            // Yielding returns control to the message loop once, so the status label and wait
            // cursor repaint before the handler starts its work.
            await Task.Yield();
            await _auditHandler(_settings);
            RefreshState();
        }
        catch (Exception ex)
        {
            // Failures are logged and shown to the user; none reach the caller, so
            // SaveSettingsAsync always continues normally after this call.
            _bottomStatus.Text = L("Audyt nie został wysłany. Sprawdź log.");
            ViewerLogger.Error(ex, "Tray audit button failed");
            MessageBox.Show(ex.Message, "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The finally block restores the button, cursor and flag whether the audit succeeded
            // or threw.
            if (_auditButton is not null)
            {
                _auditButton.Enabled = true;
                _auditButton.Text = L("Wymuś audyt");
            }

            UseWaitCursor = false;
            _isAuditRunning = false;
        }
    }

    /// <summary>
    /// Calls the update handler if one is set and then refreshes the displayed state.
    /// </summary>
    private async Task RunUpdateAsync()
    {
        if (_updateHandler is null) return;
        _bottomStatus.Text = L("Sprawdzam aktualizacje...");
        await _updateHandler();
        RefreshState();
    }

    /// <summary>
    /// Order matters: form validation runs first, then settings are reread from storage, then the
    /// device UID is checked, and only then is anything sent. Each failed step shows a message and
    /// returns before the send button is disabled.
    /// </summary>
    private async Task SubmitTicketAsync()
    {
        var validationError = ValidateTicket();
        if (validationError is not null)
        {
            MessageBox.Show(validationError, "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ViewerSettings requestSettings;
        try
        {
            // Settings are reread from storage instead of using the in-memory copy, so a token
            // saved by another process is used; the reloaded object also replaces _settings.
            requestSettings = ViewerSettings.Load();
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Tray could not reload settings before ticket submit");
            MessageBox.Show(L("Nie udało się odczytać konfiguracji. Otwórz Ustawienia, zapisz token i spróbuj ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (!requestSettings.HasViewerToken)
        {
            MessageBox.Show(L("Nie odczytano tokenu Pomocy z konfiguracji. Otwórz Ustawienia, zapisz token i spróbuj ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _settings = requestSettings;
        var state = AgentStateStore.Load();
        // A whitespace-only UID becomes an empty string, which the next check rejects. A device
        // gets a UID only after an audit, as the message suggests.
        var deviceUid = string.IsNullOrWhiteSpace(state.DeviceUid) ? "" : state.DeviceUid;
        if (string.IsNullOrWhiteSpace(deviceUid))
        {
            MessageBox.Show(L("Urządzenie nie ma jeszcze Device UID. Wymuś audyt i spróbuj ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            if (_sendTicketButton is not null)
                _sendTicketButton.Enabled = false;
            _bottomStatus.Text = L("Wysyłam zgłoszenie...");

            // A new HttpClient is created for each submission and disposed when the try block
            // ends.
            using var httpClient = new HttpClient();
            var client = new GalroTorApiClient(httpClient, requestSettings);
            var description = BuildTicketDescriptionHtml();
            var attachments = LoadAttachments();
            // Only counts and lengths are logged, never the ticket content.
            ViewerLogger.Info($"Preparing Windows ticket payload: inline_images={_inlineImages.Count}, " +
                              $"file_attachments={_attachments.Count}, payload_attachments={attachments.Count}, " +
                              $"description_length={description.Length}.");
            var response = await client.CreateTicketAsync(new AgentTicketDraft
            {
                DeviceUid = deviceUid,
                ViewerToken = requestSettings.NormalizedViewerToken,
                SupportId = state.ServerAssignedId,
                CustomerName = _ticketName?.Text.Trim() ?? "",
                CustomerEmail = _ticketEmail?.Text.Trim() ?? "",
                CcEmails = ParseTicketCcEmails()
                    .Where(value => !value.Equals(_ticketEmail?.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList(),
                Phone = _ticketPhone?.Text.Trim(),
                Subject = _ticketSubject?.Text.Trim() ?? "",
                Description = description,
                Priority = PriorityValue(),
                TicketType = TicketTypeValue(),
                SourceMetadata = new Dictionary<string, object?>
                {
                    ["app"] = "windows-tray",
                    ["hostname"] = Environment.MachineName,
                    ["os_version"] = Environment.OSVersion.VersionString,
                    ["agent_version"] = ViewerBuildInfo.Version
                },
                Attachments = attachments
            }, _customerSessionToken);

            // The form is cleared only after the API call returns, so any exception keeps the
            // user's input for another attempt.
            ClearTicketForm();
            _bottomStatus.Text = string.IsNullOrWhiteSpace(response?.DisplayNumber)
                ? L("Zgłoszenie zostało wysłane.")
                : F("Zgłoszenie {0} zostało wysłane.", response?.DisplayNumber ?? "");
            // The dialog returns true only when its open-ticket button was clicked, and that
            // button exists only when a PublicId is present.
            if (ShowTicketAcceptedDialog(response))
            {
                if (!string.IsNullOrWhiteSpace(response?.PublicId))
                    OpenCustomerPortalInBrowser(requestSettings, response!.PublicId);
            }
        }
        catch (GalroTorApiException apiEx) when (!string.IsNullOrWhiteSpace(_customerSessionToken)
                                                && apiEx.StatusCode == HttpStatusCode.Unauthorized
                                                && apiEx.Message.Contains("Sesja klienta", StringComparison.OrdinalIgnoreCase))
        {
            ClearCustomerSession();
            _bottomStatus.Text = L("Sesja klienta wygasła. Zaloguj się ponownie.");
            MessageBox.Show(L("Sesja klienta wygasła. Zaloguj się ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _bottomStatus.Text = L("Nie udało się wysłać zgłoszenia.");
            ViewerLogger.Error(ex, "Tray ticket submit failed");
            MessageBox.Show(ex.Message, "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the send button is re-enabled after every
            // attempt that got past the early returns.
            if (_sendTicketButton is not null)
                _sendTicketButton.Enabled = true;
        }
    }

    /// <summary>
    /// Shows a modal confirmation with the ticket number and returns true only when the user
    /// chooses to open the ticket in the browser.
    /// </summary>
    private bool ShowTicketAcceptedDialog(AgentTicketResponse? ticket)
    {
        // A missing display number is shown as "-".
        var number = string.IsNullOrWhiteSpace(ticket?.DisplayNumber) ? "-" : ticket!.DisplayNumber;
        var hasPortal = !string.IsNullOrWhiteSpace(ticket?.PublicId);
        // The using declarations dispose in reverse order, so the dialog is disposed before the
        // fonts it uses.
        using var dialogFont = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        using var titleFont = new Font(dialogFont, FontStyle.Bold);
        using var dialog = new Form
        {
            Text = "Pomoc jalraNix.pl",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            AutoScaleMode = AutoScaleMode.None,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowIcon = true,
            ShowInTaskbar = false,
            MinimumSize = new Size(640, 360),
            Padding = new Padding(24),
            Font = dialogFont
        };

        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 4,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dialog.Controls.Add(panel);

        var title = new Label
        {
            AutoSize = true,
            Text = L("Twoje zgłoszenie zostało przyjęte poprawnie."),
            Font = titleFont,
            ForeColor = ViewerBranding.Text,
            Dock = DockStyle.Top,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(0, 0, 0, 16)
        };
        panel.Controls.Add(title, 0, 0);

        var body = F("Numer zgłoszenia: {0}\r\n\r\nZanotuj go lub zapamiętaj, może okazać się przydatny.\r\n\r\nPozdrawiamy,\r\nZespół jalraNix.pl", number);
        if (hasPortal)
            body += "\r\n\r\n" + L("Zgłoszenie możesz teraz otworzyć w panelu klienta w przeglądarce.");
        // A borderless read-only TextBox looks like a label but lets the user select and copy the
        // ticket number. Its minimum height is 30 pixels larger when the extra portal sentence is
        // appended.
        var bodyLabel = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.None,
            BackColor = dialog.BackColor,
            Text = body,
            ForeColor = ViewerBranding.Text,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(560, hasPortal ? 180 : 150),
            Margin = Padding.Empty,
            TabStop = false
        };
        panel.Controls.Add(bodyLabel, 0, 1);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0, 20, 0, 0)
        };

        if (hasPortal)
        {
            var openPortal = ViewerBranding.CreateSecondaryButton(L("Otwórz zgłoszenie"));
            openPortal.AutoSize = true;
            openPortal.MinimumSize = new Size(170, 42);
            openPortal.Margin = new Padding(12, 0, 0, 0);
            openPortal.DialogResult = DialogResult.Yes;
            buttons.Controls.Add(openPortal);
        }

        var ok = ViewerBranding.CreatePrimaryButton("OK");
        ok.AutoSize = true;
        ok.MinimumSize = new Size(120, 42);
        ok.Margin = Padding.Empty;
        ok.DialogResult = DialogResult.OK;
        // Enter closes the dialog through OK, which returns false.
        dialog.AcceptButton = ok;

        buttons.Controls.Add(ok);
        panel.Controls.Add(buttons, 0, 2);

        return dialog.ShowDialog(this) == DialogResult.Yes;
    }

    /// <summary>
    /// Returns the first validation message, or null when the form is valid. The e-mail is
    /// required, at most 20 CC addresses are allowed and each must match the e-mail pattern, the
    /// phone is checked only when filled in, and the subject and description need at least 3
    /// characters.
    /// </summary>
    private string? ValidateTicket()
    {
        var email = _ticketEmail?.Text.Trim() ?? "";
        var phone = _ticketPhone?.Text.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(email) || !TicketEmailRegex.IsMatch(email))
            return L("Podaj prawidłowy adres e-mail.");
        var ccEmails = ParseTicketCcEmails();
        if (ccEmails.Count > 20)
            return L("Możesz podać maksymalnie 20 adresów DW.");
        if (ccEmails.Any(value => !TicketEmailRegex.IsMatch(value)))
            return L("Wpisz prawidłowe adresy DW rozdzielone przecinkiem, średnikiem lub nową linią.");
        if (!string.IsNullOrWhiteSpace(phone) && !TicketPhoneRegex.IsMatch(phone))
            return L("Podaj prawidłowy numer telefonu.");
        if (string.IsNullOrWhiteSpace(_ticketSubject?.Text) || _ticketSubject.Text.Trim().Length < 3)
            return L("Podaj temat zgłoszenia.");
        // The editor's plain text is used when that editor exists; otherwise the trimmed
        // description box text is used.
        if ((_ticketTinyEditor?.PlainText ?? _ticketDescription?.Text.Trim() ?? "").Length < 3)
            return L("Opisz problem w zgłoszeniu.");
        return null;
    }

    private List<string> ParseTicketCcEmails()
    {
        return (_ticketCcEmails?.Text ?? "")
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim()).Where(value => value.Length > 0)
            .Select(value => value.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Falls back to "normal" when no option is selected or the selected item is not a
    /// SelectOption.
    /// </summary>
    private string PriorityValue()
    {
        return (_ticketPriority?.SelectedItem as SelectOption)?.Value ?? "normal";
    }

    private string TicketTypeValue()
    {
        return (_ticketType?.SelectedItem as SelectOption)?.Value ?? "jalranix";
    }

    /// <summary>
    /// Collects at most 10 attachments in total, with inline images first. For example, 8 inline
    /// images and 5 files yield all 8 images and only the first 2 files.
    /// </summary>
    private List<AgentTicketAttachmentDraft> LoadAttachments()
    {
        var result = new List<AgentTicketAttachmentDraft>();
        foreach (var image in _inlineImages)
        {
            if (result.Count >= 10) return result;
            result.Add(new AgentTicketAttachmentDraft
            {
                Filename = image.Filename,
                ContentType = image.ContentType,
                InlinePlaceholder = image.Placeholder,
                DataBase64 = image.DataBase64
            });
        }

        foreach (var path in _attachments)
        {
            if (result.Count >= 10) break;
            var info = new FileInfo(path);
            // Files that no longer exist or are larger than 15 MiB (15,728,640 bytes) are skipped
            // without any message and do not count toward the limit of 10.
            if (!info.Exists || info.Length > 15 * 1024 * 1024) continue;
            result.Add(new AgentTicketAttachmentDraft
            {
                Filename = info.Name,
                ContentType = ContentTypeFor(info.Extension),
                DataBase64 = Convert.ToBase64String(File.ReadAllBytes(info.FullName))
            });
        }

        return result;
    }

    /// <summary>
    /// Clears the subject, CC, description and both attachment lists, then refreshes the attachment
    /// summary. Name, e-mail and phone are kept for the next ticket.
    /// </summary>
    private void ClearTicketForm()
    {
        _ticketSubject?.Clear();
        _ticketCcEmails?.Clear();
        _ticketDescription?.Clear();
        _ticketTinyEditor?.Clear();
        _attachments.Clear();
        _inlineImages.Clear();
        UpdateAttachmentSummary();
    }

    /// <summary>
    /// Only the fields shown on the settings tab come from the UI; the intervals, update channel
    /// and RustDesk key are copied unchanged from the current settings. A missing input control
    /// falls back to the current value, except for the permanent password, which falls back to an
    /// empty string.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        try
        {
            var updated = new ViewerSettings
            {
                ServerBaseUrl = _serverUrl?.Text.Trim() ?? _settings.ServerBaseUrl,
                ViewerToken = _viewerToken?.Text.Trim(),
                AuditIntervalMinutes = _settings.AuditIntervalMinutes,
                HeartbeatIntervalMinutes = _settings.HeartbeatIntervalMinutes,
                RemotePollSeconds = _settings.RemotePollSeconds,
                ChatPollSeconds = _settings.ChatPollSeconds,
                AutoUpdateEnabled = _autoUpdateEnabled?.Checked ?? _settings.AutoUpdateEnabled,
                UpdateCheckIntervalMinutes = _settings.UpdateCheckIntervalMinutes,
                UpdateChannel = _settings.UpdateChannel,
                RustDeskServer = _rustDeskServer?.Text.Trim() ?? _settings.RustDeskServer,
                RustDeskKey = _settings.RustDeskKey,
                RustDeskPermanentPassword = _rustDeskPassword?.Text.Trim() ?? "",
                Language = SelectedLanguageCode()
            };
            // Validation runs before anything is written, so invalid input throws into the catch
            // below and leaves the stored settings unchanged.
            updated.Validate();

            await SaveSettingsElevatedAsync(updated);
            // Reloading after the elevated save makes the in-memory settings match what was
            // actually stored, and the new language is applied before the UI is rebuilt.
            _settings = ViewerSettings.Load();
            ViewerLocalization.Use(_settings.Language);
            if (_ticketDescription is TicketRichTextBox richTextBox)
                richTextBox.EnableSystemSpellChecking(SpellCheckLanguageTag());
            var state = AgentStateStore.Load();
            // Marking the device's registration as pending keeps its existing UID, so the audit
            // below registers again under the current token.
            AgentStateStore.MarkRegistrationPending(state.DeviceUid, L("Ustawienia zapisane. Trwa ponowna rejestracja na aktualnym tokenie."));
            // The rebuild keeps the active tab; it runs after the language switch so the new texts
            // appear.
            RebuildUi(_activeTab);
            // The same text is passed to RunAuditAsync. Setting it here keeps the message on
            // screen even when no audit handler is set and the audit returns at once.
            _bottomStatus.Text = L("Ustawienia zapisane. Wysyłam audyt z aktualnym tokenem...");
            await RunAuditAsync(L("Ustawienia zapisane. Wysyłam audyt z aktualnym tokenem..."));
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Tray settings save failed");
            MessageBox.Show(ex.Message, "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
