/*
 * Builds the ticket editor and settings parts of the status window and the logic behind them: the
 * attachment bar, the formatting toolbar, labelled input fields and the option combos. Toolbar
 * buttons act on the selection in _ticketDescription and then call UpdateTicketToolbarState. That
 * method recolours the style buttons that CreateEditorButton registered in _ticketStyleButtons.
 * Picked files go into _attachments, and pasted images are hashed and kept in _inlineImages behind
 * numbered placeholders; both lists feed one summary label. Settings that need administrator
 * rights are written to a temporary JSON request and applied by an elevated run of the same
 * executable, and update status records drive the progress bar and a status line.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using FenleRo.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static FenleRo.Tray.TrayApplicationContext;

namespace FenleRo.Tray;

public sealed partial class StatusForm : Form
{
    /// <summary>
    /// Hands the settings to an elevated copy of the running executable. The settings are
    /// serialized into a uniquely named request file, the process is started with the runas verb
    /// and an --apply-settings argument naming that file, and the method awaits its exit. A nonzero
    /// exit code becomes an InvalidOperationException carrying that code. The request file is
    /// removed in the finally block whether or not the run succeeds.
    /// </summary>
    private static async Task SaveSettingsElevatedAsync(ViewerSettings settings)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "jalraNix",
            "Pomoc",
            "settings-requests");
        // Creates the request folder when it is missing and does nothing when it already exists.
        Directory.CreateDirectory(directory);

        // A fresh GUID in N format (32 hex digits, no hyphens) gives each request its own file, so
        // two saves cannot overwrite each other's request.
        var requestPath = Path.Combine(directory, $"{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(requestPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            }));

            var executable = Application.ExecutablePath
                ?? throw new InvalidOperationException("Nie można ustalić ścieżki aplikacji Pomoc jalraNix.pl.");
            // The path is wrapped in double quotes so spaces survive argument splitting, and any
            // quote inside it is escaped with a backslash.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"--apply-settings \"{requestPath.Replace("\"", "\\\"", StringComparison.Ordinal)}\""
            }) ?? throw new InvalidOperationException("Nie udało się uruchomić zapisu ustawień z uprawnieniami administratora.");

            // The wait must finish before the finally block deletes the request file, or the
            // elevated process could find it already gone.
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Zapis ustawień nie powiódł się (kod {process.ExitCode}).");
            }
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 from Process.Start is the case this message reports as the
            // elevation prompt being cancelled. It is rethrown as the same exception type as other
            // failures, with the original kept as the inner exception.
            throw new InvalidOperationException("Zapis ustawień został anulowany w oknie kontroli konta użytkownika.", exception);
        }
        finally
        {
            // A failed delete is swallowed so that it cannot replace the real result or exception
            // of the save.
            try { File.Delete(requestPath); }
            catch { }
        }
    }

    /// <summary>
    /// Copies _settings into whichever settings controls exist; each one is null-checked so the
    /// method works whether or not those controls have been built. A null token is shown as an
    /// empty box.
    /// </summary>
    private void PopulateSettings()
    {
        if (_serverUrl is not null) _serverUrl.Text = _settings.ServerBaseUrl;
        if (_viewerToken is not null) _viewerToken.Text = _settings.ViewerToken ?? "";
        if (_rustDeskServer is not null) _rustDeskServer.Text = _settings.RustDeskServer;
        if (_rustDeskPassword is not null) _rustDeskPassword.Text = _settings.RustDeskPermanentPassword;
        if (_languageCombo is not null) SelectLanguage(_settings.Language);
        if (_autoUpdateEnabled is not null) _autoUpdateEnabled.Checked = _settings.AutoUpdateEnabled;
    }

    /// <summary>
    /// Returns the code of the selected LanguageOption. It falls back to the normalized saved
    /// language when the combo is missing or its selection is not a LanguageOption.
    /// </summary>
    private string SelectedLanguageCode()
    {
        return (_languageCombo?.SelectedItem as ViewerLocalization.LanguageOption)?.Code
               ?? ViewerLocalization.Normalize(_settings.Language);
    }

    /// <summary>
    /// Selects the item whose Code equals the normalized code. When no item matches, the first item
    /// is selected instead.
    /// </summary>
    private void SelectLanguage(string code)
    {
        if (_languageCombo is null) return;
        var normalized = ViewerLocalization.Normalize(code);
        foreach (var item in _languageCombo.Items)
        {
            if (item is ViewerLocalization.LanguageOption option && option.Code == normalized)
            {
                _languageCombo.SelectedItem = option;
                return;
            }
        }
        _languageCombo.SelectedIndex = 0;
    }

    private void RebuildUi(ViewerTab targetTab)
    {
        // The old controls are listed before anything is cleared, because afterwards neither
        // _tabContents nor Controls references them any more and they could not be disposed.
        var oldControls = _tabContents.Values.Concat(Controls.Cast<Control>()).ToList();
        _contentPanel.Controls.Clear();
        _tabButtons.Clear();
        _tabContents.Clear();
        Controls.Clear();
        Controls.Add(CreateRoot());
        // The controls kept in fields for reuse sit in the new screens by now, so the old ones go.
        foreach (var control in oldControls) control.Dispose();
        // Sets _activeTab to -1, a value outside the tab list, before ShowTab selects targetTab on
        // the new controls.
        _activeTab = (ViewerTab)(-1);
        ShowTab(targetTab);
        RefreshState();
    }

    /// <summary>
    /// Builds the row with the add and clear buttons and the summary label. The label is kept in
    /// _attachmentSummary so UpdateAttachmentSummary can rewrite it later.
    /// </summary>
    private Control CreateAttachmentBar()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.Card,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
            Padding = new Padding(0, 4, 0, 2),
            Margin = Padding.Empty
        };

        var addButton = ViewerBranding.CreateSecondaryButton(L("Dodaj załącznik"));
        addButton.Size = new Size(160, 36);
        // BeginInvoke lets the click handler return before AddAttachments opens its modal dialog.
        addButton.Click += (_, _) => BeginInvoke(AddAttachments);
        _addAttachmentButton = addButton;

        var clearButton = ViewerBranding.CreateSecondaryButton(L("Wyczyść załączniki"));
        clearButton.Size = new Size(174, 36);
        clearButton.Click += (_, _) =>
        {
            // Clearing drops only the picked files; pasted images in _inlineImages stay and are
            // still counted in the summary.
            _attachments.Clear();
            UpdateAttachmentSummary();
        };

        // UseMnemonic is off so an ampersand in the summary text is drawn as itself rather than as
        // an access-key marker.
        _attachmentSummary = new Label
        {
            Text = L("Brak załączników"),
            AutoSize = false,
            Width = 320,
            Height = 36,
            Margin = new Padding(12, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = ViewerBranding.UiFont(10),
            ForeColor = ViewerBranding.MutedText,
            UseMnemonic = false
        };

        panel.Controls.Add(addButton);
        panel.Controls.Add(clearButton);
        panel.Controls.Add(_attachmentSummary);
        return panel;
    }

    private Control CreateTicketEditorToolbar()
    {
        // CreateEditorButton registers the four style buttons again on every build, so the old
        // entries are removed first to keep buttons from an earlier toolbar out of the map.
        _ticketStyleButtons.Clear();

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.FromArgb(236, 245, 249),
            Padding = new Padding(5, 4, 5, 4),
            Margin = Padding.Empty
        };

        // Only the four style buttons pass a toggledStyle, so only they are tracked and
        // recoloured. The list, code and clear buttons act once and keep no state.
        toolbar.Controls.Add(CreateEditorButton("B", () => ToggleTicketSelectionStyle(FontStyle.Bold), FontStyle.Bold, FontStyle.Bold));
        toolbar.Controls.Add(CreateEditorButton("I", () => ToggleTicketSelectionStyle(FontStyle.Italic), FontStyle.Italic, FontStyle.Italic));
        toolbar.Controls.Add(CreateEditorButton("U", () => ToggleTicketSelectionStyle(FontStyle.Underline), FontStyle.Underline, FontStyle.Underline));
        toolbar.Controls.Add(CreateEditorButton("S", () => ToggleTicketSelectionStyle(FontStyle.Strikeout), FontStyle.Strikeout, FontStyle.Strikeout));
        toolbar.Controls.Add(CreateEditorButton("*", () => InsertTicketText("- ")));
        toolbar.Controls.Add(CreateEditorButton("1.", () => InsertTicketText("1. ")));
        // Wraps the selection in backticks, or inserts an empty pair with the caret between them
        // when nothing is selected.
        toolbar.Controls.Add(CreateEditorButton("{}", () => WrapTicketSelection("`", "`")));
        toolbar.Controls.Add(CreateEditorButton("Tx", ClearTicketFormatting));

        // Sets the starting highlight of the style buttons from the current selection.
        UpdateTicketToolbarState();
        return toolbar;
    }

    /// <summary>
    /// Buttons with labels of up to two characters are 34 pixels wide and the others 42. With the
    /// default arguments each label is drawn bold. A non-null toggledStyle registers the button
    /// under that style, replacing any earlier button for the same style.
    /// </summary>
    private Button CreateEditorButton(string text, Action action, FontStyle style = FontStyle.Bold, FontStyle? toggledStyle = null)
    {
        var button = ViewerBranding.CreateSecondaryButton(text);
        button.Width = text.Length <= 2 ? 34 : 42;
        button.Height = 28;
        button.MinimumSize = new Size(button.Width, button.Height);
        button.Margin = new Padding(0, 0, 5, 0);
        button.Padding = Padding.Empty;
        button.Font = ViewerBranding.UiFont(9.5f, style);
        button.UseMnemonic = false;
        // TabStop off keeps the toolbar buttons out of the Tab key order.
        button.TabStop = false;
        button.Click += (_, _) => action();
        if (toggledStyle is not null) _ticketStyleButtons[toggledStyle.Value] = button;
        return button;
    }

    /// <summary>
    /// Flips one style flag on the selection and keeps the other flags: for a Bold|Italic
    /// selection, toggling Bold yields Italic. When SelectionFont is null, as with a selection that
    /// mixes fonts, the box's base font is the starting point, so the whole selection takes that
    /// font with or without the flag.
    /// </summary>
    private void ToggleTicketSelectionStyle(FontStyle style)
    {
        if (_ticketDescription is null) return;

        var current = _ticketDescription.SelectionFont ?? _ticketDescription.Font;
        var nextStyle = current.Style.HasFlag(style)
            ? current.Style & ~style
            : current.Style | style;
        _ticketDescription.SelectionFont = new Font(current, nextStyle);
        // Clicking the toolbar can move focus off the editor, so focus is put back so typing
        // continues in the description.
        _ticketDescription.Focus();
        UpdateTicketToolbarState();
    }

    /// <summary>
    /// Replaces the selection, or inserts at the caret, with a plain-text marker; no real list
    /// formatting is applied.
    /// </summary>
    private void InsertTicketText(string text)
    {
        if (_ticketDescription is null) return;
        _ticketDescription.SelectedText = text;
        _ticketDescription.Focus();
        UpdateTicketToolbarState();
    }

    private void WrapTicketSelection(string prefix, string suffix)
    {
        if (_ticketDescription is null) return;
        var selected = _ticketDescription.SelectedText;
        _ticketDescription.SelectedText = string.IsNullOrEmpty(selected)
            ? prefix + suffix
            : prefix + selected + suffix;
        if (string.IsNullOrEmpty(selected))
        {
            // With nothing selected the caret ends after the inserted pair, and moving it back by
            // the suffix length puts it between the two marks. For example, inserting two
            // backticks at position 10 leaves the caret at 12, and it moves back to 11.
            _ticketDescription.SelectionStart = Math.Max(0, _ticketDescription.SelectionStart - suffix.Length);
        }
        _ticketDescription.Focus();
        UpdateTicketToolbarState();
    }

    /// <summary>
    /// Resets only the selection to the box's base font; text outside the selection keeps its
    /// styles.
    /// </summary>
    private void ClearTicketFormatting()
    {
        if (_ticketDescription is null) return;
        _ticketDescription.SelectionFont = _ticketDescription.Font;
        _ticketDescription.Focus();
        UpdateTicketToolbarState();
    }

    private void UpdateTicketToolbarState()
    {
        // Does nothing until the toolbar has registered its buttons. After that, each style button
        // is marked active exactly when the selection's font carries that style.
        if (_ticketDescription is null || _ticketStyleButtons.Count == 0) return;
        foreach (var item in _ticketStyleButtons)
        {
            SetEditorButtonActive(item.Value, TicketSelectionHasStyle(item.Key));
        }
    }

    private bool TicketSelectionHasStyle(FontStyle style)
    {
        if (_ticketDescription is null) return false;
        // A null SelectionFont, as with a selection that mixes fonts, counts as not having the
        // style, so the button shows as inactive.
        var font = _ticketDescription.SelectionFont;
        return font is not null && font.Style.HasFlag(style);
    }

    /// <summary>
    /// A ModernButton gets new fill, hover, pressed and border colours and a 2-pixel border when
    /// active. Any other Button only changes its text colour. Invalidate forces a repaint with the
    /// new colours.
    /// </summary>
    private static void SetEditorButtonActive(Button button, bool active)
    {
        if (button is ModernButton modern)
        {
            modern.FillColor = active ? ViewerBranding.Teal : Color.White;
            modern.HoverFillColor = active ? Color.FromArgb(13, 148, 170) : ViewerBranding.SoftTeal;
            modern.PressedFillColor = active ? ViewerBranding.TealDark : Color.FromArgb(214, 233, 241);
            modern.BorderColor = active ? ViewerBranding.Accent : ViewerBranding.Border;
            modern.BorderWidth = active ? 2 : 1;
        }
        button.ForeColor = active ? Color.White : ViewerBranding.Text;
        button.Invalidate();
    }

    /// <summary>
    /// Opens a multi-select file dialog and adds the chosen paths to _attachments, skipping paths
    /// already there (compared ignoring case). The add button is disabled while the dialog runs,
    /// then re-enabled and focused in the finally block. The status line is restored when the
    /// dialog is cancelled.
    /// </summary>
    private void AddAttachments()
    {
        var previousStatus = _bottomStatus.Text;
        if (_addAttachmentButton is not null) _addAttachmentButton.Enabled = false;
        _bottomStatus.Text = L("Otwieram okno wyboru załącznika...");

        try
        {
            // Brings the form to the front before it is used as the dialog owner.
            Activate();
            BringToFront();

            using var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = L("Dodaj załączniki do zgłoszenia"),
                CheckFileExists = true,
                CheckPathExists = true,
                RestoreDirectory = true,
                AutoUpgradeEnabled = false,
                InitialDirectory = GetAttachmentInitialDirectory(),
                Filter = L("Wszystkie pliki (*.*)|*.*")
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                _bottomStatus.Text = previousStatus;
                return;
            }

            foreach (var filename in dialog.FileNames)
            {
                if (!_attachments.Any(path => string.Equals(path, filename, StringComparison.OrdinalIgnoreCase)))
                {
                    _attachments.Add(filename);
                }
            }

            UpdateAttachmentSummary();
            // Reports the list's total, not the number just added: picking 2 new files when 3 were
            // present shows 5.
            _bottomStatus.Text = _attachments.Count == 1
                ? L("Dodano 1 załącznik.")
                : F("Dodano {0} załączników.", _attachments.Count);
        }
        catch (Exception exception)
        {
            // Any failure while showing or using the dialog is logged and reported both in the
            // status line and in a message box. The message box points the user to pasting an
            // image into the description instead.
            _bottomStatus.Text = L("Nie udało się otworzyć okna wyboru pliku.");
            ViewerLogger.Error(exception, "Tray attachment picker failed");
            MessageBox.Show(
                L("Nie udało się otworzyć okna wyboru pliku. Spróbuj ponownie albo wklej obraz bezpośrednio w opis zgłoszenia."),
                "Pomoc jalraNix.pl",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            if (_addAttachmentButton is not null)
            {
                _addAttachmentButton.Enabled = true;
                _addAttachmentButton.Focus();
            }
        }
    }

    /// <summary>
    /// Prefers Documents, then Desktop, each only when the path is non-blank and exists. Otherwise
    /// it falls back to the application's base directory.
    /// </summary>
    private static string GetAttachmentInitialDirectory()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents) && Directory.Exists(documents)) return documents;

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop)) return desktop;

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Encodes the pasted image as PNG and registers it as an inline image, returning the
    /// placeholder text that goes into the description. If encoding throws, the error is logged and
    /// a bracketed notice is returned in place of a placeholder.
    /// </summary>
    private string SavePastedImageAttachment(Image image)
    {
        try
        {
            using var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            return AddInlineTicketImage(stream.ToArray(), "image/png", "png");
        }
        catch (Exception exception)
        {
            ViewerLogger.Error(exception, "Tray pasted image save failed");
            return L("[nie udało się dodać wklejonego obrazu]");
        }
    }

    /// <summary>
    /// Keeps each distinct content only once, keyed by its SHA-256 hex digest, so pasting the same
    /// picture twice returns the first placeholder and stores nothing new. Empty content, or
    /// content over 15 × 1024 × 1024 = 15,728,640 bytes, returns null. A new image gets placeholder
    /// number count + 1, so the third stored image becomes [obraz-w-tresci-3].
    /// </summary>
    private string? AddInlineTicketImage(byte[] content, string contentType, string extension)
    {
        if (content.Length == 0 || content.Length > 15 * 1024 * 1024)
        {
            return null;
        }

        var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        var existing = _inlineImages.FirstOrDefault(image => image.Sha256 == hash);
        if (existing is not null)
        {
            return existing.Placeholder;
        }

        // A leading dot is stripped and the extension lowercased, so ".PNG" becomes "png"; a blank
        // extension falls back to png.
        var normalizedExtension = string.IsNullOrWhiteSpace(extension) ? "png" : extension.TrimStart('.').ToLowerInvariant();
        // Local time to the second plus a GUID gives each stored image a distinct file name.
        var filename = $"wklejony-obraz-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.{normalizedExtension}";
        var placeholder = $"[obraz-w-tresci-{_inlineImages.Count + 1}]";
        _inlineImages.Add(new InlineTicketImage(
            placeholder,
            filename,
            contentType,
            Convert.ToBase64String(content),
            hash));
        ViewerLogger.Info(
            $"Inline ticket image captured: filename={filename}, content_type={contentType}, " +
            $"bytes={content.Length}, sha256={hash[..12]}.");
        UpdateAttachmentSummary();
        _bottomStatus.Text = F("Dodano obraz do zgłoszenia: {0}", filename);
        return placeholder;
    }

    /// <summary>
    /// Chooses one of four texts from the two counts: nothing, images only, files only, or both.
    /// For example, 2 files and 1 image give the combined text filled with 2 and 1.
    /// </summary>
    private void UpdateAttachmentSummary()
    {
        if (_attachmentSummary is null) return;
        _attachmentSummary.Text = _attachments.Count == 0
            ? _inlineImages.Count == 0 ? L("Brak załączników") : F("{0} obrazów w treści", _inlineImages.Count)
            : _inlineImages.Count == 0 ? F("{0} załączników", _attachments.Count) : F("{0} załączników, {1} obrazów w treści", _attachments.Count, _inlineImages.Count);
    }

    private static Panel CreateCard(Padding padding)
    {
        return new InfoCardPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.Card,
            Padding = padding,
            Margin = Padding.Empty
        };
    }

    /// <summary>
    /// Places a captioned field into one cell of layout: a 19-pixel label row above an input row
    /// that takes the rest of the height. A TextBox loses its border and is wrapped in a padded
    /// InputSurfacePanel, while any other control goes in directly with no margin. The span
    /// argument sets how many columns the field covers.
    /// </summary>
    private static void AddInput(TableLayoutPanel layout, string label, Control input, int column, int row, int span = 1)
    {
        var field = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = ViewerBranding.Card,
            Margin = new Padding(0, 0, 10, 4),
            Padding = Padding.Empty
        };
        field.RowStyles.Add(new RowStyle(SizeType.Absolute, 19));
        field.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        field.Controls.Add(CreateFieldLabel(label), 0, 0);
        if (input is TextBox textBox)
        {
            var surface = new InputSurfacePanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(9, 5, 9, 5),
                Margin = Padding.Empty
            };
            textBox.Dock = DockStyle.Fill;
            textBox.BorderStyle = BorderStyle.None;
            surface.Controls.Add(textBox);
            field.Controls.Add(surface, 0, 1);
        }
        else
        {
            input.Margin = Padding.Empty;
            field.Controls.Add(input, 0, 1);
        }
        layout.Controls.Add(field, column, row);
        layout.SetColumnSpan(field, span);
    }

    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            AutoSize = false,
            ForeColor = ViewerBranding.MutedText,
            Font = ViewerBranding.UiFont(8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = ViewerBranding.Card,
            UseMnemonic = false
        };
    }

    private static TextBox CreateTextBox(string placeholder)
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            AutoSize = false,
            Font = ViewerBranding.UiFont(9.7f),
            ForeColor = ViewerBranding.Text,
            BackColor = Color.White,
            Margin = Padding.Empty
        }.SetPlaceholder(placeholder);
    }

    /// <summary>
    /// Works like AddInput but returns the field instead of placing it. It uses fixed 19- and
    /// 38-pixel rows and centres the text in the box.
    /// </summary>
    private static Control CreateCompactLoginField(string label, TextBox textBox)
    {
        var field = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerBranding.Card,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 0, 0, 1),
            Padding = Padding.Empty
        };
        field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        field.RowStyles.Add(new RowStyle(SizeType.Absolute, 19));
        field.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        field.Controls.Add(CreateFieldLabel(label), 0, 0);

        var surface = new InputSurfacePanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(10, 7, 10, 6),
            Margin = Padding.Empty
        };
        textBox.Dock = DockStyle.Fill;
        textBox.BorderStyle = BorderStyle.None;
        textBox.TextAlign = HorizontalAlignment.Center;
        surface.Controls.Add(textBox);
        field.Controls.Add(surface, 0, 1);
        return field;
    }

    private static ComboBox CreatePriorityCombo()
    {
        var combo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = ViewerBranding.UiFont(10.3f),
            ForeColor = ViewerBranding.Text,
            BackColor = Color.White,
            Margin = Padding.Empty,
            FlatStyle = FlatStyle.Flat
        };
        combo.Items.AddRange([
            new SelectOption("low", L("Niski")),
            new SelectOption("normal", L("Normalny")),
            new SelectOption("high", L("Wysoki")),
            new SelectOption("critical", "People are dying priority")
        ]);
        // Index 1 makes "normal" the default priority.
        combo.SelectedIndex = 1;
        return combo;
    }

    private static ComboBox CreateTicketTypeCombo()
    {
        var combo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = ViewerBranding.UiFont(10.3f),
            ForeColor = ViewerBranding.Text,
            BackColor = Color.White,
            FlatStyle = FlatStyle.Standard
        };
        combo.Items.AddRange([
            new SelectOption("jalranix", "jalraNix"),
            new SelectOption("galmebex", "galmeBex"),
            new SelectOption("drametix", "drameTix"),
            new SelectOption("priberia", "pribeRia")
        ]);
        // The first ticket type is selected by default.
        combo.SelectedIndex = 0;
        return combo;
    }

    private static ComboBox CreateLanguageCombo()
    {
        var combo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = ViewerBranding.UiFont(10.3f),
            ForeColor = ViewerBranding.Text,
            BackColor = Color.White,
            Margin = Padding.Empty
        };
        // Lists every language from ViewerLocalization.Languages in that order and selects the
        // first one; SelectLanguage can then move the selection to a saved code.
        foreach (var option in ViewerLocalization.Languages) combo.Items.Add(option);
        combo.SelectedIndex = 0;
        return combo;
    }

    private void UpdateProgressVisibility(UpdateStatus? status)
    {
        // The marquee bar is shown only while the status is a progress state that has not gone
        // stale. A speed of 0 stops the animation while the bar is hidden.
        var visible = IsProgressUpdateStatus(status?.Status) && !IsStaleUpdateStatus(status);
        _updateProgress.Visible = visible;
        _updateProgress.MarqueeAnimationSpeed = visible ? 35 : 0;
    }

    private static string? UpdateStatusText(UpdateStatus? status)
    {
        // A stale progress status takes priority over the state's own text and yields the timeout
        // message. Otherwise each known state maps to a text, and a completed, unknown or null
        // status gives null.
        if (IsStaleUpdateStatus(status))
        {
            return L("Aktualizacja nie odpowiada. Usługa systemowa nie potwierdziła postępu w wymaganym czasie.");
        }

        return status?.Status switch
        {
            "starting" => F("Trwa aktualizacja do wersji {0}", status.TargetVersion),
            "requested" => L("Aktualizacja przekazana do usługi systemowej."),
            "checking" => L("Usługa systemowa sprawdza aktualizacje."),
            "no_update" => L("Nie znaleziono nowszej wersji oprogramowania."),
            "completed" => null,
            "rolled_back" => F("Aktualizacja nieudana, przywrócono poprzednią wersję. {0}", status.Error),
            "failed" => F("Aktualizacja nieudana. {0}", status.Error),
            _ => null
        };
    }

    private static bool IsStaleUpdateStatus(UpdateStatus? status)
    {
        // A status is stale when it is a progress state, has an UpdatedAt, and more time has
        // passed since that moment (compared in UTC) than UpdateStatusTimeout allows for its
        // state. A missing UpdatedAt never counts as stale.
        return IsProgressUpdateStatus(status?.Status)
               && status!.UpdatedAt is { } updatedAt
               && DateTimeOffset.UtcNow - updatedAt.ToUniversalTime() > UpdateStatusTimeout(status.Status);
    }
}
