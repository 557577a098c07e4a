/*
 * A rich-text editor control that starts as a plain RichTextBox and switches to a WebView2 page
 * served from a local "tinymce" asset folder once that page navigates successfully. Both editors
 * write into one shared HTML string and raise ContentChanged on every edit, with the web page
 * sending its content back through web messages.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using FenleRo.Shared;

namespace FenleRo.Tray;

internal sealed class TinyMceEditor : UserControl {
    readonly WebView2 _webView;
    readonly RichTextBox _fallback;
    string _html = "";

    public event EventHandler? ContentChanged;
    public string Html => _html;
    /// <summary>
    /// In web mode each tag is replaced by a space rather than removed, so
    /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" becomes "a" and "b" separated by spaces instead
    /// of being joined.
    /// </summary>
    public string PlainText => _webView.Visible
        ? Regex.Replace(_html, "<[^>]+>", " ").Trim()
        : _fallback.Text.Trim();

    public TinyMceEditor() {
        _webView = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        _fallback = new RichTextBox {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ViewerBranding.UiFont(10.3f, FontStyle.Regular),
            BackColor = Color.White,
            DetectUrls = true
        };
        Controls.Add(_fallback);
        Controls.Add(_webView);
        _fallback.TextChanged += (_, _) => {
            // Only the visible editor updates _html, so once the swap happens the text box can no
            // longer overwrite content that came from the web page.
            if (!_webView.Visible) {
                // For example, typing "a<b" then a newline then "c" stores "a&lt;b<br>c".
                _html = Regex.Replace(WebUtility.HtmlEncode(_fallback.Text), "\r?\n", "<br>");
                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        };
        // Setup waits for Load, and any exception inside it is caught and logged there.
        Load += async (_, _) => await InitializeAsync();
    }

    public void Clear() {
        _html = "";
        _fallback.Clear();
        if (_webView.Visible)
            _webView.ExecuteScriptAsync("window.setEditorContent && window.setEditorContent('')");
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    async Task InitializeAsync() {
        string assetDirectory = Path.Combine(AppContext.BaseDirectory, "tinymce");
        // Without the asset folder the fallback stays in use and nothing is logged.
        if (!Directory.Exists(assetDirectory)) return;
        try {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "mIT-Desk Viewer", "WebView2");
            Directory.CreateDirectory(userData);
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await _webView.EnsureCoreWebView2Async(environment);
            // The virtual host lets editor.html and its scripts load over https straight from the
            // asset folder.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "fenlero.local", assetDirectory, CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.WebMessageReceived += (_, args) => {
                _html = args.TryGetWebMessageAsString();
                ContentChanged?.Invoke(this, EventArgs.Empty);
            };
            _webView.CoreWebView2.NavigationCompleted += (_, args) => {
                // A failed navigation leaves the fallback visible.
                if (args.IsSuccess) {
                    _webView.Visible = true;
                    _fallback.Visible = false;
                }
            };
            _webView.Source = new Uri("https://fenlero.local/editor.html");
        } catch (Exception ex) {
            ViewerLogger.Error(ex, "TinyMCE could not start; using the native ticket editor fallback.");
        }
    }
}
