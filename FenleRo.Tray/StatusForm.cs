/*
 * Runs the customer-account side of the status window: signing in, restoring a stored session,
 * listing and reloading tickets, writing replies with file attachments, downloading attachments
 * and opening the customer portal in a browser. Each network action builds its own short-lived
 * HttpClient and GalroTorApiClient, guards against re-entry with a busy flag, reports progress in
 * _bottomStatus and calls RenderCustomerTab so the view matches the new state. Login and restore
 * fill the shared session fields (_customerSessionToken, _customerProfile and related fields), and
 * ClearCustomerSession empties them. An Unauthorized response from restore, ticket list, ticket
 * detail or reply calls leads to ClearCustomerSession. The reply draft and the chosen attachment
 * paths live in fields, so a rebuilt composer starts from them.
 */
using System.Diagnostics;
using FenleRo.Shared;

namespace FenleRo.Tray;

public sealed partial class StatusForm
{
    /// <summary>
    /// Builds a three-row panel: a header label, the multiline reply box, and a row of attachment
    /// and send buttons.
    /// </summary>
    private Control CreateCustomerReplyComposer()
    {
        TableLayoutPanel composer = new()
        {
            Dock = DockStyle.Bottom,
            BackColor = ViewerBranding.Card,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = new Padding(0, 10, 0, 0)
        };
        // The header row is fixed at 28 pixels, the text box row takes the remaining height, and
        // the button row is fixed at 42 pixels.
        composer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        composer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        composer.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

        composer.Controls.Add(new Label
        {
            Text = L("Odpowiedz konsultantowi"),
            Dock = DockStyle.Fill,
            Font = ViewerBranding.UiFont(9.5f, FontStyle.Bold),
            ForeColor = ViewerBranding.Text,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false
        }, 0, 0);

        TextBox reply = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            AcceptsTab = false,
            Font = ViewerBranding.UiFont(9.5f),
            ForeColor = ViewerBranding.Text,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Text = _customerReplyDraftText
        };
        // Copies each edit into _customerReplyDraftText. That field seeds the Text of any composer
        // built later, so the draft outlives this control.
        reply.TextChanged += (_, _) => _customerReplyDraftText = reply.Text;
        composer.Controls.Add(reply, 0, 1);

        TableLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.Card,
            ColumnCount = 4,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(0, 5, 0, 0)
        };
        // The two attachment buttons get 152 pixels each, the summary label stretches to fill the
        // gap, and the send button gets 142 pixels.
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));

        Button attachButton = ViewerBranding.CreateSecondaryButton(L("Dodaj załącznik"));
        attachButton.Dock = DockStyle.Fill;
        attachButton.Margin = new Padding(0, 0, 8, 0);
        attachButton.Click += (_, _) => AddCustomerReplyAttachments();
        buttons.Controls.Add(attachButton, 0, 0);

        Button clearAttachments = ViewerBranding.CreateSecondaryButton(L("Wyczyść załączniki"));
        clearAttachments.Dock = DockStyle.Fill;
        clearAttachments.Margin = new Padding(0, 0, 8, 0);
        // Empties only the in-memory path list; the files on disk are not touched.
        clearAttachments.Click += (_, _) =>
        {
            _customerReplyAttachments.Clear();
            UpdateCustomerReplyAttachmentSummary();
        };
        buttons.Controls.Add(clearAttachments, 1, 0);

        _customerReplyAttachmentSummary = new Label
        {
            Dock = DockStyle.Fill,
            Font = ViewerBranding.UiFont(8.7f),
            ForeColor = ViewerBranding.MutedText,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Padding = new Padding(5, 0, 5, 0),
            UseMnemonic = false
        };
        buttons.Controls.Add(_customerReplyAttachmentSummary, 2, 0);

        Button send = ViewerBranding.CreatePrimaryButton(L("Wyślij odpowiedź"));
        send.Dock = DockStyle.Fill;
        // A composer rebuilt while a send is in flight starts with its button disabled, so a
        // second send cannot begin from it.
        send.Enabled = !_isCustomerReplySending;
        send.Click += async (_, _) => await SendCustomerTicketReplyAsync(reply, send);
        buttons.Controls.Add(send, 3, 0);

        composer.Controls.Add(buttons, 0, 2);
        // Fills the summary now that the label exists; calls made before this point returned early
        // because the label was null.
        UpdateCustomerReplyAttachmentSummary();
        return composer;
    }

    /// <summary>
    /// Trims the type and matches it without regard to case, so " Customer_Reply " still maps. Any
    /// unknown type gets the generic message label.
    /// </summary>
    private static string CustomerMessageTypeText(string messageType)
    {
        return messageType.Trim().ToLowerInvariant() switch
        {
            "consultant_reply" => L("Odpowiedź konsultanta"),
            "customer_reply" => L("Odpowiedź klienta"),
            "forward" => L("Wiadomość przekazana"),
            _ => L("Wiadomość")
        };
    }

    private void AddCustomerReplyAttachments()
    {
        using OpenFileDialog dialog = new()
        {
            Title = L("Dodaj załączniki do odpowiedzi"),
            Filter = L("Wszystkie pliki (*.*)|*.*"),
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        foreach (string path in dialog.FileNames)
        {
            // The list holds at most 10 paths. For example, with 8 already listed and 5 picked,
            // only the first 2 acceptable new files are added.
            if (_customerReplyAttachments.Count >= 10)
            {
                break;
            }

            FileInfo file = new(path);
            // Files are skipped silently if they are missing, larger than 26_214_400 bytes, or
            // already listed. Paths that differ only in letter case count as duplicates.
            if (file.Exists && file.Length <= 26_214_400 && !_customerReplyAttachments.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _customerReplyAttachments.Add(path);
            }
        }

        UpdateCustomerReplyAttachmentSummary();
    }

    private void UpdateCustomerReplyAttachmentSummary()
    {
        // The label exists only after a composer has been built, and a later rebuild may have
        // disposed it; in either case there is nothing to update.
        if (_customerReplyAttachmentSummary is null || _customerReplyAttachmentSummary.IsDisposed)
        {
            return;
        }

        // Shows a fixed text for 0 and for 1, and a formatted count for 2 or more.
        _customerReplyAttachmentSummary.Text = _customerReplyAttachments.Count switch
        {
            0 => L("Brak załączników"),
            1 => L("1 załącznik"),
            _ => F("{0} załączników", _customerReplyAttachments.Count)
        };
    }

    /// <summary>
    /// Checks existence and size again at send time, because files may have changed or vanished
    /// since they were picked. Such files are dropped without notice. Each file is read fully into
    /// memory as base64, and a read error propagates to the caller's catch.
    /// </summary>
    private List<CustomerTicketReplyAttachmentDraft> LoadCustomerReplyAttachments()
    {
        List<CustomerTicketReplyAttachmentDraft> result = [];
        foreach (string path in _customerReplyAttachments.Take(10))
        {
            FileInfo file = new(path);
            if (!file.Exists || file.Length > 26_214_400)
            {
                continue;
            }

            result.Add(new CustomerTicketReplyAttachmentDraft
            {
                Filename = file.Name,
                ContentType = ContentTypeFor(file.Extension),
                DataBase64 = Convert.ToBase64String(File.ReadAllBytes(file.FullName))
            });
        }

        return result;
    }

    private async Task SendCustomerTicketReplyAsync(TextBox reply, Button sendButton)
    {
        // Returns without a message when there is no session token or selected ticket, or when a
        // send is already running.
        if (string.IsNullOrWhiteSpace(_customerSessionToken) || string.IsNullOrWhiteSpace(_selectedCustomerTicketRef) || _isCustomerReplySending)
        {
            return;
        }
        // A reply needs text or at least one attachment. Text made only of whitespace counts as
        // empty.
        if (string.IsNullOrWhiteSpace(reply.Text) && _customerReplyAttachments.Count == 0)
        {
            MessageBox.Show(L("Wpisz odpowiedź lub dodaj załącznik."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The flag and the disabled button are set before the first await, so a double click
        // cannot send the same reply twice.
        _isCustomerReplySending = true;
        sendButton.Enabled = false;
        _bottomStatus.Text = L("Wysyłam odpowiedź...");
        try
        {
            using HttpClient httpClient = new()
            {
                Timeout = TimeSpan.FromMinutes(2)
            };
            GalroTorApiClient client = new(httpClient, _settings);
            CustomerTicketDetail updated = await client.ReplyToCustomerTicketAsync(
                _customerSessionToken,
                _selectedCustomerTicketRef,
                new CustomerTicketReplyDraft
                {
                    Body = TextToHtml(reply.Text),
                    Attachments = LoadCustomerReplyAttachments()
                });
            // On success, the server's updated ticket replaces the selected one, and the draft and
            // attachment list are dropped. The finally block then re-renders.
            _selectedCustomerTicket = updated;
            _customerReplyDraftText = "";
            _customerReplyAttachments.Clear();
            _bottomStatus.Text = L("Odpowiedź została wysłana.");
        }
        catch (GalroTorApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ClearCustomerSession();
            MessageBox.Show(L("Sesja klienta wygasła. Zaloguj się ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Sending native customer ticket reply failed");
            MessageBox.Show(ex.Message, "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _bottomStatus.Text = L("Nie udało się wysłać odpowiedzi.");
        }
        finally
        {
            // Runs on every outcome. The button may belong to a composer already disposed by a
            // re-render, which is why IsDisposed is checked.
            _isCustomerReplySending = false;
            if (!sendButton.IsDisposed)
            {
                sendButton.Enabled = true;
            }

            RenderCustomerTab();
        }
    }

    private async Task DownloadCustomerTicketAttachmentAsync(CustomerTicketAttachment attachment)
    {
        if (string.IsNullOrWhiteSpace(_customerSessionToken) || string.IsNullOrWhiteSpace(_selectedCustomerTicketRef))
        {
            return;
        }

        using SaveFileDialog saveDialog = new()
        {
            FileName = Path.GetFileName(attachment.Filename),
            Filter = L("Wszystkie pliki (*.*)|*.*"),
            OverwritePrompt = true
        };
        if (saveDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            using HttpClient httpClient = new()
            {
                Timeout = TimeSpan.FromMinutes(2)
            };
            GalroTorApiClient client = new(httpClient, _settings);
            // The whole attachment is held in memory and then written out. Overwriting an existing
            // file was already confirmed by the dialog.
            byte[] bytes = await client.DownloadCustomerTicketAttachmentAsync(_customerSessionToken, _selectedCustomerTicketRef, attachment.Id);
            await File.WriteAllBytesAsync(saveDialog.FileName, bytes);
            _bottomStatus.Text = F("Zapisano załącznik {0}.", attachment.Filename);
        }
        catch (Exception ex)
        {
            // This catch also handles Unauthorized; unlike the other calls, it does not clear the
            // session.
            ViewerLogger.Error(ex, "Downloading customer ticket attachment failed");
            MessageBox.Show(L("Nie udało się pobrać załącznika."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private Task RestoreCustomerSessionAsync()
    {
        // Memoizes the restore, so concurrent or repeated callers share one task.
        // ClearCustomerSession resets this field so a later call restores again.
        _customerSessionRestoreTask ??= RestoreCustomerSessionCoreAsync();
        return _customerSessionRestoreTask;
    }

    private async Task RestoreCustomerSessionCoreAsync()
    {
        CustomerSessionState? stored = CustomerSessionStore.Load();
        // Without a stored session, the signed-out view is rendered and the ticket form is
        // unlocked.
        if (stored is null)
        {
            RenderCustomerTab();
            ApplyCustomerIdentityToTicketForm();
            return;
        }

        try
        {
            using HttpClient httpClient = new()
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            GalroTorApiClient client = new(httpClient, _settings);
            CustomerProfile? profile = await client.GetCustomerProfileAsync(stored.AccessToken);
            // A null profile means the stored token is no longer usable, so it is removed from
            // storage. The in-memory fields stay unset.
            if (profile is null)
            {
                CustomerSessionStore.Clear();
                RenderCustomerTab();
                return;
            }

            // Session fields are filled only after the server has confirmed the token with a
            // profile.
            _customerSessionToken = stored.AccessToken;
            _customerSessionExpiresAt = stored.ExpiresAt;
            _customerProfile = profile;
            ApplyCustomerIdentityToTicketForm();
            RenderCustomerTab();
        }
        catch (GalroTorApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ClearCustomerSession();
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Restoring customer session failed");
            // Network or server errors keep the stored session so a later attempt can still
            // succeed.
            _bottomStatus.Text = L("Nie udało się odświeżyć konta klienta. Spróbuj ponownie za chwilę.");
            RenderCustomerTab();
        }
    }

    private async Task LoginCustomerAsync(TextBox email, TextBox password, Button button)
    {
        // Trims and lowercases the email before both validation and login, so " User@Host " is
        // sent as "user@host".
        string normalizedEmail = email.Text.Trim().ToLowerInvariant();
        if (!TicketEmailRegex.IsMatch(normalizedEmail))
        {
            MessageBox.Show(L("Podaj prawidłowy adres e-mail."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            email.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(password.Text))
        {
            MessageBox.Show(L("Podaj hasło."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            password.Focus();
            return;
        }

        button.Enabled = false;
        _bottomStatus.Text = L("Logowanie...");
        try
        {
            using HttpClient httpClient = new()
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            GalroTorApiClient client = new(httpClient, _settings);
            CustomerSessionResponse login = await client.LoginCustomerAsync(normalizedEmail, password.Text);
            // A response without a token is turned into an exception, so it takes the same logging
            // and error-message path as a failed call.
            if (login is null || string.IsNullOrWhiteSpace(login.AccessToken))
            {
                throw new InvalidOperationException(L("Serwer nie zwrócił sesji klienta."));
            }

            _customerSessionToken = login.AccessToken;
            _customerSessionExpiresAt = login.ExpiresAt;
            _customerProfile = login.Customer;
            CustomerSessionStore.Save(new CustomerSessionState
            {
                AccessToken = login.AccessToken,
                ExpiresAt = login.ExpiresAt,
                LastNotificationMessageId = CustomerSessionStore.Load()?.LastNotificationMessageId ?? 0
            });
            // The password box is cleared only on success; after a failure the user can retry
            // without retyping.
            password.Clear();
            ApplyCustomerIdentityToTicketForm();
            RenderCustomerTab();
            _bottomStatus.Text = F("Zalogowano jako {0}.", CustomerDisplayName());
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Customer login failed");
            MessageBox.Show(ex.Message, "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _bottomStatus.Text = L("Nie udało się zalogować do konta klienta.");
        }
        finally
        {
            if (!button.IsDisposed)
            {
                button.Enabled = true;
            }
        }
    }

    private async Task RefreshCustomerTicketsAsync()
    {
        if (_customerProfile is null || string.IsNullOrWhiteSpace(_customerSessionToken) || _isCustomerTicketsLoading)
        {
            return;
        }

        // Sets the flag and renders before the request so the view can show the loading state.
        _isCustomerTicketsLoading = true;
        RenderCustomerTab();
        try
        {
            using HttpClient httpClient = new()
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            GalroTorApiClient client = new(httpClient, _settings);
            // Requests the current page at 50 tickets per page.
            _customerTickets = await client.GetCustomerTicketsAsync(_customerSessionToken, _customerTicketPage, 50);
            // A null response becomes an empty page. Page and TotalPages are clamped to at least
            // 1, so a reply of 0 and 0 leaves page 1 of 1.
            _customerTickets ??= new CustomerTicketPage();
            _customerTicketPage = Math.Max(1, _customerTickets.Page);
            _customerTicketTotalPages = Math.Max(1, _customerTickets.TotalPages);
            // Uses the singular text only when the total is exactly 1.
            _bottomStatus.Text = _customerTickets.Total == 1 ? L("Znaleziono 1 zgłoszenie.") : F("Znaleziono {0} zgłoszeń.", _customerTickets.Total);
        }
        catch (GalroTorApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ClearCustomerSession();
            MessageBox.Show(L("Sesja klienta wygasła. Zaloguj się ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Loading customer tickets failed");
            _bottomStatus.Text = L("Nie udało się pobrać zgłoszeń klienta.");
        }
        finally
        {
            _isCustomerTicketsLoading = false;
            RenderCustomerTab();
        }
    }

    private void LogoutCustomer()
    {
        ClearCustomerSession();
        _bottomStatus.Text = L("Wylogowano z konta klienta.");
    }

    /// <summary>
    /// Resets every session-bound field: stored session, token, profile, tickets, selection,
    /// attachments, paging back to page 1 of 1, and the memoized restore task. It then unlocks the
    /// ticket form and re-renders.
    /// </summary>
    private void ClearCustomerSession()
    {
        CustomerSessionStore.Clear();
        _customerSessionToken = null;
        _customerSessionExpiresAt = null;
        _customerProfile = null;
        _customerTickets = null;
        _selectedCustomerTicket = null;
        _selectedCustomerTicketRef = null;
        _customerReplyAttachments.Clear();
        _customerTicketPage = 1;
        _customerTicketTotalPages = 1;
        _customerSessionRestoreTask = null;
        ApplyCustomerIdentityToTicketForm();
        RenderCustomerTab();
    }

    private void ApplyCustomerIdentityToTicketForm()
    {
        // The ticket form fields may not have been created yet.
        if (_ticketName is null || _ticketEmail is null)
        {
            return;
        }
        // When signed out, name and email become editable with a white background and are emptied.
        if (_customerProfile is null)
        {
            _ticketName.ReadOnly = false;
            _ticketEmail.ReadOnly = false;
            _ticketName.BackColor = Color.White;
            _ticketEmail.BackColor = Color.White;
            _ticketName.Clear();
            _ticketEmail.Clear();
            return;
        }

        // When signed in, the form is filled from the profile and locked so tickets carry the
        // account identity.
        _ticketName.Text = CustomerDisplayName();
        _ticketEmail.Text = _customerProfile.Email;
        _ticketName.ReadOnly = true;
        _ticketEmail.ReadOnly = true;
        _ticketName.BackColor = ViewerBranding.Surface;
        _ticketEmail.BackColor = ViewerBranding.Surface;
    }

    /// <summary>
    /// Returns the trimmed full name if there is one. Otherwise it returns the email text before
    /// the first '@', or the whole email if it has no '@'.
    /// </summary>
    private string CustomerDisplayName()
    {
        if (_customerProfile is null)
        {
            return "";
        }

        if (!string.IsNullOrWhiteSpace(_customerProfile.FullName))
        {
            return _customerProfile.FullName.Trim();
        }

        return _customerProfile.Email.Split('@')[0];
    }

    private string CustomerIdentityText()
    {
        if (_customerProfile is null)
        {
            return "";
        }

        // The organization part, with its leading separator, is added only when an organization
        // name is present. For example, name, email and organization give "Name  •  email  •
        // Org".
        string organization = string.IsNullOrWhiteSpace(_customerProfile.OrganizationName)
            ? ""
            : "  •  " + _customerProfile.OrganizationName;
        return CustomerDisplayName() + "  •  " + _customerProfile.Email + organization;
    }

    private static string CustomerTicketStatusText(string status)
    {
        // Unknown statuses are shown as received, without trimming.
        return status.Trim().ToLowerInvariant() switch
        {
            "open" => L("Otwarte"),
            "in_progress" => L("W toku"),
            "waiting" => L("Oczekujące"),
            "resolved" => L("Rozwiązane"),
            "closed" => L("Zamknięte"),
            _ => status
        };
    }

    private static string CustomerTicketPriorityText(string priority)
    {
        return priority.Trim().ToLowerInvariant() switch
        {
            "low" => L("Niski"),
            "normal" => L("Normalny"),
            "high" => L("Wysoki"),
            "critical" => "People are dying priority",
            _ => priority
        };
    }

    private static (Color Background, Color Foreground) CustomerTicketPriorityColors(string priority)
    {
        // Unknown priorities get a white background with the standard text color.
        return priority.Trim().ToLowerInvariant() switch
        {
            "low" => (Color.FromArgb(239, 246, 255), Color.FromArgb(29, 78, 216)),
            "normal" => (Color.FromArgb(236, 253, 243), Color.FromArgb(21, 128, 61)),
            "high" => (Color.FromArgb(254, 242, 242), Color.FromArgb(180, 35, 24)),
            "critical" => (Color.FromArgb(229, 231, 235), Color.FromArgb(17, 24, 39)),
            _ => (Color.White, ViewerBranding.Text)
        };
    }

    /// <summary>
    /// Makes no API call: a blank reference is ignored, and any other reference opens the portal in
    /// the browser. Awaiting a completed task only keeps the method asynchronous.
    /// </summary>
    public async Task OpenCustomerTicketAsync(string ticketReference)
    {
        if (string.IsNullOrWhiteSpace(ticketReference))
        {
            return;
        }

        OpenCustomerPortalInBrowser(_settings, ticketReference);
        await Task.CompletedTask;
    }

    public static void OpenCustomerPortalInBrowser(ViewerSettings settings, string ticketReference)
    {
        // A null base becomes empty. Trailing slashes are removed so that joining with
        // "/customer/tickets" gives a single slash; a base ending in "//" loses both.
        string serverBase = (settings.ServerBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverBase))
        {
            MessageBox.Show(
                L("Nie skonfigurowano adresu serwera. Otwórz Ustawienia i zapisz konfigurację."),
                "Pomoc jalraNix.pl",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // A blank reference opens the ticket list. Otherwise the trimmed reference is escaped, so
        // "A/1" becomes "A%2F1" and stays one path segment.
        string url = string.IsNullOrWhiteSpace(ticketReference)
            ? serverBase + "/customer/tickets"
            : serverBase + "/customer/tickets/" + Uri.EscapeDataString(ticketReference.Trim());
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of starting it
            // as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Opening customer portal in browser failed");
            MessageBox.Show(
                L("Nie udało się otworzyć panelu klienta w przeglądarce."),
                "Pomoc jalraNix.pl",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private async Task RefreshCustomerTicketDetailAsync()
    {
        // Needs a profile, a token and a selected ticket, and does not start while a detail load
        // is already running.
        if (_customerProfile is null || string.IsNullOrWhiteSpace(_customerSessionToken) || string.IsNullOrWhiteSpace(_selectedCustomerTicketRef) || _isCustomerTicketDetailLoading)
        {
            return;
        }

        _isCustomerTicketDetailLoading = true;
        RenderCustomerTab();
        try
        {
            using HttpClient httpClient = new()
            {
                Timeout = TimeSpan.FromSeconds(45)
            };
            GalroTorApiClient client = new(httpClient, _settings);
            // Allows 45 seconds. A null result clears the selection and reports the ticket as not
            // found.
            _selectedCustomerTicket = await client.GetCustomerTicketAsync(_customerSessionToken, _selectedCustomerTicketRef);
            _bottomStatus.Text = _selectedCustomerTicket is null
                ? L("Nie znaleziono zgłoszenia.")
                : F("Otwarto zgłoszenie {0}.", _selectedCustomerTicket.TicketNumber);
        }
        catch (GalroTorApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ClearCustomerSession();
            MessageBox.Show(L("Sesja klienta wygasła. Zaloguj się ponownie."), "Pomoc jalraNix.pl", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ViewerLogger.Error(ex, "Loading native customer ticket failed");
            _bottomStatus.Text = L("Nie udało się pobrać treści zgłoszenia.");
        }
        finally
        {
            _isCustomerTicketDetailLoading = false;
            RenderCustomerTab();
        }
    }
}
