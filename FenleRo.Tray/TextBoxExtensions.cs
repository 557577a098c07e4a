using System.Runtime.InteropServices;

namespace FenleRo.Tray;

/// <summary>
/// TextBox.PlaceholderText is .NET Core 3+; on net48 the Windows cue banner gives the same hint.
/// </summary>
internal static class TextBoxExtensions
{
    private const int EmSetCueBanner = 0x1501;

    public static TextBox SetPlaceholder(this TextBox textBox, string placeholder)
    {
        // The cue banner belongs to the native control, so it is set again whenever a handle is created.
        textBox.HandleCreated += (_, _) => SendCueBanner(textBox, placeholder);
        if (textBox.IsHandleCreated) SendCueBanner(textBox, placeholder);
        return textBox;
    }

    private static void SendCueBanner(TextBox textBox, string placeholder)
    {
        try
        {
            SendMessage(textBox.Handle, EmSetCueBanner, (IntPtr)1, placeholder);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No user32 (Mono on Linux): the box simply has no hint.
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
