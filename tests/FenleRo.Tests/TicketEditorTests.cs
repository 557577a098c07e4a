/*
 * Two behaviours are checked: the editor's plain-text fallback must turn newlines into <br> and
 * escape angle brackets when read through Html, and a private RTF inspection method must recover a
 * pasted PNG exactly.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using FenleRo.Tray;
using Xunit;

namespace FenleRo.Tests;

/// <summary>
/// The ticket description: the fallback editor's HTML and pictures pasted as RTF (needs a display, as xvfb-run gives).
/// </summary>
public class TicketEditorTests
{
    [Fact]
    public void FallbackEditorKeepsLineBreaksInTheHtml()
    {
        using var editor = new TinyMceEditor();

        // Single throws unless the editor holds exactly one RichTextBox.
        editor.Controls.OfType<RichTextBox>().Single().Text = "Pierwsza linia\nDruga <linia>";

        // "\n" becomes "<br>", while "<" and ">" become &lt; and &gt;.
        Assert.Equal("Pierwsza linia<br>Druga &lt;linia&gt;", editor.Html);
    }

    [Fact]
    public void PastedRtfPictureLeavesOutNestedGroups()
    {
        byte[] png;
        using (var bitmap = new Bitmap(3, 2))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, ImageFormat.Png);
            png = stream.ToArray();
        }
        // The \*\picprop and \*\blipuid groups come before the hex data, so the bytes only match
        // png if those nested groups are skipped.
        var rtf = @"{\rtf1{\*\shppict{\pict{\*\picprop{\sp{\sn shapeType}{\sv 75}}}\picw79\pich53\pngblip\bliptag-1{\*\blipuid 0123456789abcdef0123456789abcdef}"
            + BitConverter.ToString(png).Replace("-", "").ToLowerInvariant() + "}}}";

        // Reflection reaches a private nested type, so renaming it fails at run time, not at
        // compile time.
        var inspect = typeof(StatusForm).GetNestedType("TicketRichTextBox", BindingFlags.NonPublic)!
            .GetMethod("InspectEmbeddedImagesFromRtf", BindingFlags.NonPublic | BindingFlags.Static)!;
        var inspection = inspect.Invoke(null, new object[] { rtf })!;
        // Single requires the inspection to find exactly one image.
        var image = ((IEnumerable)inspection.GetType().GetProperty("Images")!.GetValue(inspection)!).Cast<object>().Single();

        Assert.Equal(png, (byte[])image.GetType().GetProperty("Content")!.GetValue(image)!);
    }
}
