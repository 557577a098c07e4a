/*
 * Builds the customer tab of the tray status form. A host panel is emptied and refilled with one
 * of three views: login, a paged ticket list, or a ticket's messages. The view is chosen from the
 * signed-in profile and the selected ticket reference. Handlers change the fields below and call
 * RenderCustomerTab to rebuild, while the refresh methods load data between renders. Clicks that
 * rebuild the view are deferred with BeginInvoke because the rebuild disposes the control that
 * raised the event.
 */
using FenleRo.Shared;

namespace FenleRo.Tray;

public sealed partial class StatusForm : Form
{
    private string? _customerSessionToken;
    private DateTimeOffset? _customerSessionExpiresAt;
    private CustomerProfile? _customerProfile;
    private CustomerTicketPage? _customerTickets;
    /// <summary>
    /// One-based page number; ShowCustomerTicketPage keeps it between 1 and
    /// _customerTicketTotalPages.
    /// </summary>
    private int _customerTicketPage = 1;
    private int _customerTicketTotalPages = 1;
    private bool _isCustomerTicketsLoading;
    private bool _isCustomerTicketDetailLoading;
    /// <summary>
    /// Non-null selects the detail view; holds the PublicId taken from the clicked list item's Tag.
    /// </summary>
    private string? _selectedCustomerTicketRef;
    /// <summary>
    /// Stays null while the detail loads or when it is not found; the detail view shows a message
    /// for either case.
    /// </summary>
    private CustomerTicketDetail? _selectedCustomerTicket;
    private Task? _customerSessionRestoreTask;
    private bool _isCustomerReplySending;
    /// <summary>
    /// Cleared whenever a different ticket is opened, so a draft does not carry over between
    /// tickets.
    /// </summary>
    private string _customerReplyDraftText = "";
    private readonly List<string> _customerReplyAttachments = new();
    private Label? _customerReplyAttachmentSummary;
    /// <summary>
    /// Its Tag records whether the previous render was signed in, which RenderCustomerTab uses to
    /// detect a fresh login.
    /// </summary>
    private Panel? _customerHost;

    private Control CreateCustomerTab()
    {
        _customerHost = new Panel { Dock = DockStyle.Fill, BackColor = ViewerBranding.AppBackground, Margin = Padding.Empty };
        RenderCustomerTab();
        return _customerHost;
    }

    private async void OnCustomerTabShown()
    {
        // The session is restored first, so the profile check below sees the restored state.
        // Tickets are fetched only when nothing is loaded yet, so showing the tab again does not
        // refetch.
        await RestoreCustomerSessionAsync();
        if (_customerProfile is not null && _customerTickets is null) await RefreshCustomerTicketsAsync();
    }

    private void RenderCustomerTab()
    {
        Panel? host = _customerHost;
        if (host is null || host.IsDisposed) return;

        // The list is loaded once right after signing in from the login view.
        bool justSignedIn = host.Tag is false && _customerProfile is not null && _customerTickets is null;
        // On the very first render Tag is null, so the `is false` check above fails. A session
        // restored before the first render therefore does not trigger a load here;
        // OnCustomerTabShown loads it instead.
        host.Tag = _customerProfile is not null;
        host.SuspendLayout();
        while (host.Controls.Count > 0) host.Controls[0].Dispose();
        host.Controls.Add(_customerProfile is null ? CreateCustomerLoginView()
            : _selectedCustomerTicketRef is null ? CreateCustomerListView() : CreateCustomerDetailView());
        host.ResumeLayout(true);
        // Deferred so the fetch starts after this rebuild finishes. BeginInvoke needs a window
        // handle, so before one exists the load is skipped.
        if (justSignedIn && IsHandleCreated) BeginInvoke(() => _ = RefreshCustomerTicketsAsync());
    }

    private Control CreateCustomerLoginView()
    {
        Panel card = CreateCard(new Padding(26, 22, 26, 22));
        // Percent rows and columns split the leftover space evenly, which centres a fixed 420 by
        // 276 block in the card.
        TableLayoutPanel outer = new() { Dock = DockStyle.Fill, BackColor = ViewerBranding.Card, ColumnCount = 3, RowCount = 3 };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 276));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        TableLayoutPanel form = new() { Dock = DockStyle.Fill, BackColor = ViewerBranding.Card, ColumnCount = 1, RowCount = 6, Margin = Padding.Empty };
        // The heights add up to 276 (40+58+62+62+10+44), matching the outer middle row. The
        // 10-pixel row is a gap before the button.
        foreach (int height in new[] { 40, 58, 62, 62, 10, 44 }) form.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        form.Controls.Add(CustomerLabel(L("Zaloguj się do konta klienta"), ViewerBranding.UiFont(15.5f, FontStyle.Bold), ViewerBranding.Text, ContentAlignment.MiddleCenter), 0, 0);
        form.Controls.Add(CustomerLabel(L("Po zalogowaniu zobaczysz swoje zgłoszenia, a dane zgłaszającego będą uzupełniane automatycznie."),
            ViewerBranding.UiFont(9.5f), ViewerBranding.MutedText, ContentAlignment.TopCenter), 0, 1);

        TextBox email = CreateTextBox("");
        TextBox password = CreateTextBox("");
        password.UseSystemPasswordChar = true;
        form.Controls.Add(CreateCompactLoginField(L("E-mail"), email), 0, 2);
        form.Controls.Add(CreateCompactLoginField(L("Hasło"), password), 0, 3);

        Button signIn = ViewerBranding.CreatePrimaryButton(L("Zaloguj się"));
        signIn.Dock = DockStyle.Fill;
        signIn.Margin = Padding.Empty;
        signIn.Click += async (_, _) => await LoginCustomerAsync(email, password, signIn);
        email.KeyDown += LoginOnEnter(email, password, signIn);
        password.KeyDown += LoginOnEnter(email, password, signIn);
        form.Controls.Add(signIn, 0, 5);

        outer.Controls.Add(form, 1, 1);
        card.Controls.Add(outer);
        return card;
    }

    private Control CreateCustomerListView()
    {
        Panel card = CreateCard(new Padding(20, 12, 20, 8));
        List<CustomerTicketSummary> items = _customerTickets?.Items ?? [];
        // The loading message wins even when an earlier page's items are still cached.
        Control body = _isCustomerTicketsLoading || items.Count == 0
            ? CustomerLabel(L(_isCustomerTicketsLoading ? "Pobieram zgłoszenia..." : "Brak zgłoszeń"), ViewerBranding.UiFont(10.5f), ViewerBranding.MutedText, ContentAlignment.MiddleCenter)
            : CreateCustomerTicketList(items);
        // The Fill body is added before the docked header and paging rows. Docking lays out the
        // last-added controls first, so the body gets only the space they leave.
        card.Controls.Add(body);

        TableLayoutPanel header = CustomerRow(DockStyle.Top, 120, 120);
        header.Controls.Add(CustomerLabel(CustomerIdentityText(), ViewerBranding.UiFont(9.5f, FontStyle.Bold), ViewerBranding.Text, ContentAlignment.MiddleLeft), 0, 0);
        // Disabled while a load runs, so a second overlapping refresh cannot be started from here.
        header.Controls.Add(CustomerButton(L("Odśwież"), !_isCustomerTicketsLoading, () => _ = RefreshCustomerTicketsAsync()), 1, 0);
        header.Controls.Add(CustomerButton(L("Wyloguj"), true, LogoutCustomer), 2, 0);
        card.Controls.Add(header);

        TableLayoutPanel paging = CustomerRow(DockStyle.Bottom, 130, 130);
        paging.Controls.Add(CustomerLabel(F("Strona {0} z {1}", _customerTicketPage, _customerTicketTotalPages),
            ViewerBranding.UiFont(9.5f), ViewerBranding.MutedText, ContentAlignment.MiddleLeft), 0, 0);
        // Previous is enabled only past page 1 and Next only before the last page. Both are
        // disabled during a load.
        paging.Controls.Add(CustomerButton(L("Poprzednia"), !_isCustomerTicketsLoading && _customerTicketPage > 1, () => ShowCustomerTicketPage(_customerTicketPage - 1)), 1, 0);
        paging.Controls.Add(CustomerButton(L("Następna"), !_isCustomerTicketsLoading && _customerTicketPage < _customerTicketTotalPages, () => ShowCustomerTicketPage(_customerTicketPage + 1)), 2, 0);
        card.Controls.Add(paging);
        return card;
    }

    private void ShowCustomerTicketPage(int page)
    {
        // Clamps the requested page. With 3 total pages, page 4 becomes 3 and page 0 becomes 1. If
        // the total were 0, Min gives 0 and Max lifts it back to 1.
        _customerTicketPage = Math.Max(1, Math.Min(_customerTicketTotalPages, page));
        _ = RefreshCustomerTicketsAsync();
    }

    private ListView CreateCustomerTicketList(List<CustomerTicketSummary> items)
    {
        ListView list = new()
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            GridLines = true,
            Font = ViewerBranding.UiFont(9.5f),
            ForeColor = ViewerBranding.Text
        };
        foreach ((string key, int width) in new[] { ("Numer", 110), ("Temat", 280), ("Stan", 100), ("Priorytet", 170), ("Utworzono", 125), ("Ostatnia zmiana", 125) })
            list.Columns.Add(L(key), width);
        foreach (CustomerTicketSummary ticket in items)
        {
            // Tag carries the PublicId that OpenSelectedCustomerTicket reads. Turning off
            // UseItemStyleForSubItems lets the priority cell keep its own colours.
            ListViewItem item = new([
                ticket.TicketNumber,
                ticket.Subject,
                CustomerTicketStatusText(ticket.Status),
                CustomerTicketPriorityText(ticket.Priority),
                CustomerLocalTime(ticket.CreatedAt),
                CustomerLocalTime(ticket.UpdatedAt)
            ])
            {
                Tag = ticket.PublicId,
                UseItemStyleForSubItems = false
            };
            (Color background, Color foreground) = CustomerTicketPriorityColors(ticket.Priority);
            // Index 3 is the Priorytet column, so only that cell is tinted by priority.
            item.SubItems[3].BackColor = background;
            item.SubItems[3].ForeColor = foreground;
            list.Items.Add(item);
        }

        // The subject column takes whatever width is left after 634 pixels and the scrollbar, with
        // a floor of 160. For example, a client width of 1000 with a 17-pixel scrollbar gives
        // 1000-634-17 = 349.
        list.Resize += (_, _) => list.Columns[1].Width = Math.Max(160, list.ClientSize.Width - 634 - SystemInformation.VerticalScrollBarWidth);
        // A single click or Enter opens the selected ticket.
        list.MouseClick += (_, _) => OpenSelectedCustomerTicket(list);
        list.KeyDown += (_, key) =>
        {
            if (key.KeyCode == Keys.Enter) OpenSelectedCustomerTicket(list);
        };
        return list;
    }

    private void OpenSelectedCustomerTicket(ListView list)
    {
        // Nothing happens without a selection or when the Tag is not a string id.
        if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not string publicId) return;

        // Deferred because RenderCustomerTab disposes this list. The old detail and draft are
        // cleared first, so the view renders its loading state before the fetch starts.
        BeginInvoke(() =>
        {
            _selectedCustomerTicketRef = publicId;
            _selectedCustomerTicket = null;
            _customerReplyDraftText = "";
            RenderCustomerTab();
            _ = RefreshCustomerTicketDetailAsync();
        });
    }

    private Control CreateCustomerDetailView()
    {
        Panel card = CreateCard(new Padding(20, 14, 20, 12));
        CustomerTicketDetail? ticket = _selectedCustomerTicket;

        // With no ticket, the label text depends on _isCustomerTicketDetailLoading: a loading
        // message during the fetch, otherwise a not-found message.
        Control body = ticket is not null ? CreateCustomerMessages(ticket)
            : CustomerLabel(L(_isCustomerTicketDetailLoading ? "Pobieram treść zgłoszenia..." : "Nie znaleziono zgłoszenia."),
                ViewerBranding.UiFont(10.5f), ViewerBranding.MutedText, ContentAlignment.MiddleCenter);
        body.Dock = DockStyle.Fill;
        card.Controls.Add(body);

        // The first column is a fixed 160 pixels for the back button and the title fills the rest.
        // The second row holds the chips spanning both columns.
        TableLayoutPanel header = new() { Dock = DockStyle.Top, Height = 86, BackColor = ViewerBranding.Card, ColumnCount = 2, RowCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.Controls.Add(CustomerButton(L("Wróć do listy"), true, () =>
        {
            // Only the selection is cleared and the cached page is kept. The host Tag is already
            // true, so the list re-renders from memory without a new fetch.
            _selectedCustomerTicketRef = null;
            _selectedCustomerTicket = null;
            RenderCustomerTab();
        }), 0, 0);
        string title = ticket is null ? L("Zgłoszenie klienta") : ticket.TicketNumber + "  •  " + ticket.Subject;
        header.Controls.Add(CustomerLabel(title, ViewerBranding.UiFont(13f, FontStyle.Bold), ViewerBranding.Text, ContentAlignment.MiddleLeft), 1, 0);
        if (ticket is not null)
        {
            FlowLayoutPanel info = new() { Dock = DockStyle.Fill, BackColor = ViewerBranding.Card, WrapContents = false, Margin = Padding.Empty };
            info.Controls.Add(CustomerChip(L("Stan") + ": " + CustomerTicketStatusText(ticket.Status), ViewerBranding.SoftTeal, ViewerBranding.TealDark));
            (Color background, Color foreground) = CustomerTicketPriorityColors(ticket.Priority);
            info.Controls.Add(CustomerChip(L("Priorytet") + ": " + CustomerTicketPriorityText(ticket.Priority), background, foreground));
            header.Controls.Add(info, 0, 1);
            header.SetColumnSpan(info, 2);

            // The reply composer appears only after the ticket has loaded, at a fixed 190 pixels
            // high.
            Control composer = CreateCustomerReplyComposer();
            composer.Height = 190;
            card.Controls.Add(composer);
        }
        card.Controls.Add(header);
        return card;
    }

    private FlowLayoutPanel CreateCustomerMessages(CustomerTicketDetail ticket)
    {
        FlowLayoutPanel messages = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = ViewerBranding.Surface,
            Padding = new Padding(12, 4, 12, 10)
        };
        foreach (CustomerTicketMessage message in ticket.Messages)
        {
            // Blank parts are dropped before joining. A message with a null author and a time
            // gives "type  •  time", with no empty segment.
            string heading = string.Join("  •  ", new[] { CustomerMessageTypeText(message.MessageType), message.AuthorName ?? "", CustomerLocalTime(message.CreatedAt) }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            Label head = CustomerFlowLabel(heading, ViewerBranding.UiFont(9f, FontStyle.Bold),
                message.MessageType == "consultant_reply" ? ViewerBranding.TealDark : ViewerBranding.MutedText);
            head.Margin = new Padding(0, 10, 0, 2);
            messages.Controls.Add(head);
            messages.Controls.Add(string.IsNullOrWhiteSpace(message.BodyText)
                ? CustomerFlowLabel(L("Wiadomość bez treści."), ViewerBranding.UiFont(9.5f, FontStyle.Italic), ViewerBranding.MutedText)
                : CustomerFlowLabel(message.BodyText.Trim(), ViewerBranding.UiFont(9.5f), ViewerBranding.Text));
            foreach (CustomerTicketAttachment attachment in message.Attachments)
            {
                LinkLabel link = new()
                {
                    Text = $"{attachment.Filename} ({Math.Max(1, (attachment.SizeBytes + 1023) / 1024)} KB)",
                    AutoSize = true,
                    Font = ViewerBranding.UiFont(9f),
                    LinkColor = ViewerBranding.Teal,
                    Margin = new Padding(8, 2, 0, 0),
                    UseMnemonic = false
                };
                // Each link captures its own attachment, so a click downloads that file.
                link.LinkClicked += async (_, _) => await DownloadCustomerTicketAttachmentAsync(attachment);
                messages.Controls.Add(link);
            }
        }

        messages.Resize += (_, _) =>
        {
            foreach (Control control in messages.Controls)
            {
                // Capping the width makes auto-sized labels wrap inside the panel, 44 pixels
                // narrower with a 120 minimum. A height of 0 leaves the height unlimited.
                control.MaximumSize = new Size(Math.Max(120, messages.ClientSize.Width - 44), 0);
            }
        };
        return messages;
    }

    /// <summary>
    /// A null time becomes an empty string, which the message heading then drops.
    /// </summary>
    private static string CustomerLocalTime(DateTimeOffset? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";

    /// <summary>
    /// UseMnemonic is off so an ampersand in ticket text shows literally. AutoEllipsis cuts text
    /// that overflows the cell.
    /// </summary>
    private static Label CustomerLabel(string text, Font font, Color color, ContentAlignment align) => new()
    {
        Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, Font = font, ForeColor = color, BackColor = ViewerBranding.Card, TextAlign = align, UseMnemonic = false
    };

    private static Label CustomerFlowLabel(string text, Font font, Color color) =>
        new() { Text = text, AutoSize = true, Font = font, ForeColor = color, Margin = new Padding(0, 0, 0, 2), UseMnemonic = false };

    private static Label CustomerChip(string text, Color background, Color foreground) => new()
    {
        Text = text, AutoSize = true, Font = ViewerBranding.UiFont(9f, FontStyle.Bold), BackColor = background, ForeColor = foreground,
        Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 6, 10, 0), UseMnemonic = false
    };

    private static TableLayoutPanel CustomerRow(DockStyle dock, params int[] buttonWidths)
    {
        // The first column fills the leftover width and one fixed column follows per button width.
        // Passing (120, 120) gives three columns.
        TableLayoutPanel row = new() { Dock = dock, Height = 46, BackColor = ViewerBranding.Card, ColumnCount = buttonWidths.Length + 1, RowCount = 1, Margin = Padding.Empty };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int width in buttonWidths) row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        return row;
    }

    // The click runs after the event, since it rebuilds the view that holds the button.
    private Button CustomerButton(string text, bool enabled, Action action)
    {
        Button button = ViewerBranding.CreateSecondaryButton(text);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(8, 4, 0, 4);
        button.Enabled = enabled;
        button.Click += (_, _) => BeginInvoke(action);
        return button;
    }
}
