/*
 * Gives the ticket text box its image-extraction and HTML-export helpers. Clipboard payloads of
 * several kinds (image objects, byte arrays, streams, DIB data, enhanced metafiles, dropped image
 * files and RTF picture groups) are turned into bitmaps or raw image bytes. Dropped image files go
 * to the ImagePasted callback, and the returned notes can be written into the box by
 * InsertImageNotes. RTF handling cuts out up to ten picture groups, reads each as \bin bytes or
 * hex text, and tags it JPEG or PNG, converting other data to PNG through the DIB path. ToHtml
 * walks the text one character at a time and emits nested style tags wherever the font style
 * changes.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using FenleRo.Shared;

namespace FenleRo.Tray;

public sealed partial class StatusForm : Form
{
    private sealed partial class TicketRichTextBox : RichTextBox
    {
        // Reads an enhanced metafile straight from the clipboard and renders it into a bitmap.
        private static System.Drawing.Image? ImageFromEnhancedMetafile()
        {
            // GetClipboardData only returns data while the clipboard is open, so callers must have
            // opened it before this runs.
            nint handle = GetClipboardData(CfEnhMetafile);
            if (handle == 0) return null;
            // The first call passes no buffer and only asks for the size. Sizes of zero or over 64
            // MiB are rejected before any allocation.
            uint size = GetEnhMetaFileBits(handle, 0, null);
            if (size == 0 || size > 64 * 1024 * 1024) return null;
            var bytes = new byte[size];
            // The second call copies the bits, and a copy shorter than the reported size counts as
            // failure.
            if (GetEnhMetaFileBits(handle, size, bytes) != size) return null;
            using var stream = new MemoryStream(bytes);
            using var metafile = new System.Drawing.Imaging.Metafile(stream);
            // The new Bitmap draws the metafile into its own pixels, so it stays valid after the
            // stream and the metafile are disposed.
            return new System.Drawing.Bitmap(metafile);
        }

        /// <summary>
        /// Turns each clipboard value type into a new Bitmap. Image objects are copied, byte arrays
        /// and streams go through ImageFromBytes with the format name deciding DIB handling, and
        /// any other type gives null.
        /// </summary>
        private static System.Drawing.Image? ImageFromClipboardData(object? value, string format)
        {
            if (value is null) return null;
            if (value is System.Drawing.Image image) return new System.Drawing.Bitmap(image);
            if (value is byte[] bytes) return ImageFromBytes(bytes, format);
            if (value is Stream stream)
            {
                // Seekable streams are rewound so the copy starts at the first byte.
                if (stream.CanSeek) stream.Position = 0;
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return ImageFromBytes(copy.ToArray(), format);
            }
            return null;
        }

        private static System.Drawing.Image? ImageFromBytes(byte[] bytes, string format)
        {
            if (bytes.Length == 0) return null;
            using var input = IsDibFormat(format) ? BitmapStreamFromDib(bytes) : new MemoryStream(bytes);
            // Image.FromStream needs its stream for as long as the image lives, so the result is
            // copied into a new Bitmap before the stream is disposed.
            using var loaded = System.Drawing.Image.FromStream(input);
            return new System.Drawing.Bitmap(loaded);
        }

        private static bool IsDibFormat(string format) => string.Equals(format, DataFormats.Dib, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(format, "DeviceIndependentBitmap", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A DIB is bitmap file data without the 14-byte file header, so this rebuilds that header
        /// to let GDI+ read it. The pixel offset is 14 + header size + mask bytes + palette bytes.
        /// For example, a 40-byte header at 8 bits per pixel with colorsUsed 0 has a 256 × 4 =
        /// 1024-byte palette, giving 14 + 40 + 1024 = 1078. Masks of 12 or 16 bytes are counted
        /// only after a 40-byte header with compression value 3 or 6.
        /// </summary>
        private static MemoryStream BitmapStreamFromDib(byte[] dib)
        {
            // Data shorter than a 40-byte header is passed on unchanged, and the decoder decides
            // whether it loads.
            if (dib.Length < 40) return new MemoryStream(dib);
            var headerSize = BitConverter.ToInt32(dib, 0);
            var bitCount = BitConverter.ToInt16(dib, 14);
            var compression = dib.Length >= 20 ? BitConverter.ToInt32(dib, 16) : 0;
            var colorsUsed = dib.Length >= 40 ? BitConverter.ToInt32(dib, 32) : 0;
            var maskBytes = headerSize == 40 && (compression == 3 || compression == 6) ? (compression == 6 ? 16 : 12) : 0;
            var paletteBytes = colorsUsed > 0 ? colorsUsed * 4 : bitCount <= 8 ? (1 << bitCount) * 4 : 0;
            var pixelOffset = 14 + headerSize + maskBytes + paletteBytes;
            // An offset outside the rebuilt file falls back to the position directly after the
            // header.
            if (pixelOffset < 14 || pixelOffset > dib.Length + 14) pixelOffset = 14 + headerSize;

            var output = new MemoryStream(14 + dib.Length);
            using (var writer = new BinaryWriter(output, Encoding.ASCII, leaveOpen: true))
            {
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                // The file-size field is 14 + DIB length, followed by two zero reserved fields and
                // the pixel offset.
                writer.Write(14 + dib.Length);
                writer.Write((short)0);
                writer.Write((short)0);
                writer.Write(pixelOffset);
                writer.Write(dib);
            }
            output.Position = 0;
            return output;
        }

        /// <summary>
        /// Loads each existing image file in a file drop, hands it to ImagePasted and collects the
        /// non-blank notes it returns. A file that fails to load is logged and skipped. The method
        /// returns true only when at least one note was collected.
        /// </summary>
        private bool TrySaveImageFiles(IDataObject? data, List<string> notes)
        {
            if (data is null || !data.GetDataPresent(DataFormats.FileDrop)) return false;
            if (data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return false;
            var saved = false;
            foreach (var path in paths.Where(IsImageFile))
            {
                try
                {
                    using var input = File.OpenRead(path);
                    using var image = System.Drawing.Image.FromStream(input);
                    // The image is disposed when this iteration ends, so the handler has to copy
                    // anything it keeps.
                    var note = ImagePasted?.Invoke(image);
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        notes.Add(note);
                        saved = true;
                    }
                }
                catch (Exception ex)
                {
                    ViewerLogger.Error(ex, $"Tray failed to attach dropped image {path}");
                }
            }
            return saved;
        }

        private static bool HasImageFiles(IDataObject? data)
        {
            if (data is null || !data.GetDataPresent(DataFormats.FileDrop)) return false;
            if (data.GetData(DataFormats.FileDrop) is not string[] paths) return false;
            return paths.Any(IsImageFile);
        }

        /// <summary>
        /// A path counts as an image only when the file exists and its extension is in
        /// ImageExtensions, compared ignoring case, so photo.PNG qualifies.
        /// </summary>
        private static bool IsImageFile(string path) => File.Exists(path) && ImageExtensions.Contains(Path.GetExtension(path));

        /// <summary>
        /// Matches an img tag whose src is a base64 data URI of png, jpg, jpeg, gif or webp,
        /// capturing the URI, the kind and the payload. The backreference makes the closing quote
        /// the same as the opening one.
        /// </summary>
        private static readonly Regex HtmlDataImageRegex = new("<img\\b[^>]*\\bsrc=([\"'])(?<src>data:image/(?<kind>png|jpe?g|gif|webp);base64,(?<data>[^\"']+))\\1[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches an RTF control word with an optional signed number and one trailing space.
        /// </summary>
        private static readonly Regex RtfControlWordRegex = new(@"\\[a-zA-Z]+-?\d* ?", RegexOptions.Compiled);
        /// <summary>
        /// Matches a \' escape followed by two hex digits.
        /// </summary>
        private static readonly Regex RtfEscapedByteRegex = new(@"\\'[0-9a-fA-F]{2}", RegexOptions.Compiled);
        /// <summary>
        /// Matches \binN and captures N as the byte count.
        /// </summary>
        private static readonly Regex RtfBinaryRegex = new(@"\\bin(?<length>\d+) ?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".bmp", ".gif", ".jpeg", ".jpg", ".png", ".tif", ".tiff", ".webp" };

        /// <summary>
        /// Tries raw \bin data first, then reads the group's own text as hex. Escaped bytes and
        /// control words are removed and every remaining non-hex character is dropped. Fewer than
        /// 16 hex digits fail, and an odd trailing digit is cut so FromHexString receives whole
        /// bytes.
        /// </summary>
        private static bool TryExtractRtfPictImage(string block, out EmbeddedTicketImage image)
        {
            image = default;
            if (string.IsNullOrWhiteSpace(block)) return false;

            if (TryExtractRtfBinaryPictImage(block, out image)) return true;

            var cleaned = RtfEscapedByteRegex.Replace(RtfPictureGroupText(block), "");
            cleaned = RtfControlWordRegex.Replace(cleaned, "");
            var hex = Regex.Replace(cleaned, "[^0-9a-fA-F]", "");
            if (hex.Length < 16) return false;
            if (hex.Length % 2 != 0) hex = hex[..^1];

            byte[] bytes;
            try { bytes = Convert.FromHexString(hex); }
            catch { return false; }

            return TryBuildEmbeddedImage(block, bytes, out image);
        }

        /// <summary>
        /// Text without \pict skips the scan. Otherwise the picture groups are decoded, and
        /// TotalCount minus the decoded images gives UnreadableCount: 3 groups with 2 decoded
        /// report 1 unreadable.
        /// </summary>
        private static EmbeddedImageInspection InspectEmbeddedImagesFromRtf(string? rtf)
        {
            if (string.IsNullOrWhiteSpace(rtf) || !rtf.Contains(@"\pict", StringComparison.OrdinalIgnoreCase))
                return new EmbeddedImageInspection(0, Array.Empty<EmbeddedTicketImage>());

            var blocks = ExtractRtfPictureBlocks(rtf);
            var images = new List<EmbeddedTicketImage>();
            foreach (var block in blocks.Take(10))
                if (TryExtractRtfPictImage(block, out var image)) images.Add(image);
            return new EmbeddedImageInspection(blocks.Count, images);
        }

        /// <summary>
        /// For each \pict, starts at the nearest { before it and follows brace depth, ignoring
        /// escaped braces, to the matching }. With no opening brace, or a group that never closes,
        /// the search moves just past that \pict. Otherwise it resumes after the group, so a \pict
        /// nested inside an already collected group is not collected again. Collection stops at ten
        /// groups.
        /// </summary>
        private static IReadOnlyList<string> ExtractRtfPictureBlocks(string rtf)
        {
            var blocks = new List<string>();
            var searchAt = 0;
            while (blocks.Count < 10)
            {
                var pictAt = rtf.IndexOf(@"\pict", searchAt, StringComparison.OrdinalIgnoreCase);
                if (pictAt < 0) break;
                var start = rtf.LastIndexOf('{', pictAt);
                if (start < 0) { searchAt = pictAt + 5; continue; }
                var depth = 0;
                var end = -1;
                for (var i = start; i < rtf.Length; i++)
                {
                    if ((rtf[i] is '{' or '}') && !IsEscapedRtfCharacter(rtf, i))
                    {
                        depth += rtf[i] == '{' ? 1 : -1;
                        if (depth == 0) { end = i; break; }
                    }
                }
                if (end <= start) { searchAt = pictAt + 5; continue; }
                blocks.Add(rtf.Substring(start, end + 1 - start));
                searchAt = end + 1;
            }
            return blocks;
        }

        // Only the picture group's own text holds the picture; nested groups such as \*\picprop or
        // \*\blipuid are left out, and a space stands in for each brace so that no words run together.
        private static string RtfPictureGroupText(string block)
        {
            var builder = new StringBuilder(block.Length);
            var depth = 0;
            for (var i = 0; i < block.Length; i++)
            {
                if ((block[i] is '{' or '}') && !IsEscapedRtfCharacter(block, i))
                {
                    depth += block[i] == '{' ? 1 : -1;
                    builder.Append(' ');
                }
                else if (depth == 1) builder.Append(block[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A character is escaped when an odd number of backslashes precede it: in \\{ the brace is
        /// real, while in \{ and \\\{ it is escaped.
        /// </summary>
        private static bool IsEscapedRtfCharacter(string value, int index)
        {
            var backslashes = 0;
            for (var i = index - 1; i >= 0 && value[i] == '\\'; i--) backslashes++;
            return backslashes % 2 != 0;
        }

        /// <summary>
        /// Guesses whether a paste carries an image. It returns true for any native format name
        /// containing an image-like word, RTF with \pict, HTML with an img tag, or an existing
        /// image file in a drop. Any exception while querying the data counts as no image.
        /// </summary>
        private static bool ClipboardLooksLikeImage(IDataObject? data)
        {
            if (data is null) return false;
            try
            {
                if (data.GetFormats(false).Any(format =>
                    format.Contains("bitmap", StringComparison.OrdinalIgnoreCase) ||
                    format.Contains("image", StringComparison.OrdinalIgnoreCase) ||
                    format.Contains("png", StringComparison.OrdinalIgnoreCase) ||
                    format.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
                    format.Contains("jfif", StringComparison.OrdinalIgnoreCase) ||
                    format.Contains("dib", StringComparison.OrdinalIgnoreCase) ||
                    format.Contains("metafile", StringComparison.OrdinalIgnoreCase)))
                    return true;
                if (data.GetDataPresent(DataFormats.Rtf) && data.GetData(DataFormats.Rtf) is string rtf && rtf.Contains(@"\pict", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (data.GetDataPresent(DataFormats.Html) && data.GetData(DataFormats.Html) is string html && html.Contains("<img", StringComparison.OrdinalIgnoreCase))
                    return true;
                return HasImageFiles(data);
            }
            catch { return false; }
        }

        /// <summary>
        /// Takes the N characters after \binN as bytes, keeping the low 8 bits of each character.
        /// When N runs past the end of the block, it stops at the end.
        /// </summary>
        private static bool TryExtractRtfBinaryPictImage(string block, out EmbeddedTicketImage image)
        {
            image = default;
            var match = RtfBinaryRegex.Match(block);
            if (!match.Success || !int.TryParse(match.Groups["length"].Value, out var length) || length <= 0) return false;
            var start = match.Index + match.Length;
            if (start < 0 || start >= block.Length) return false;
            var count = Math.Min(length, block.Length - start);
            if (count <= 0) return false;
            var bytes = new byte[count];
            for (var i = 0; i < count; i++) bytes[i] = (byte)block[start + i];
            return TryBuildEmbeddedImage(block, bytes, out image);
        }

        /// <summary>
        /// Blocks marked \jpegblip or \pngblip keep their bytes unchanged, with JPEG checked first.
        /// Anything else is tried as a DIB and re-encoded as PNG, and a decode failure returns
        /// false.
        /// </summary>
        private static bool TryBuildEmbeddedImage(string block, byte[] bytes, out EmbeddedTicketImage image)
        {
            image = default;
            if (bytes.Length == 0) return false;
            if (block.Contains(@"\jpegblip", StringComparison.OrdinalIgnoreCase))
            {
                image = new EmbeddedTicketImage(bytes, "image/jpeg", "jpg");
                return true;
            }
            if (block.Contains(@"\pngblip", StringComparison.OrdinalIgnoreCase))
            {
                image = new EmbeddedTicketImage(bytes, "image/png", "png");
                return true;
            }
            try
            {
                using var loaded = ImageFromBytes(bytes, DataFormats.Dib);
                if (loaded is null) return false;
                using var pngStream = new MemoryStream();
                loaded.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
                image = new EmbeddedTicketImage(pngStream.ToArray(), "image/png", "png");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Inserts the notes at insertAt, clamped to the text length. Each note gets a line break
        /// on both sides, and the notes are joined by one more line break.
        /// </summary>
        private void InsertImageNotes(int insertAt, IReadOnlyList<string> notes)
        {
            if (notes.Count == 0) return;
            SelectionStart = Math.Min(insertAt, TextLength);
            SelectionLength = 0;
            SelectedText = string.Join(Environment.NewLine, notes.Select(note => Environment.NewLine + note + Environment.NewLine));
        }

        /// <summary>
        /// Selects each character in turn to read its style, keeping only bold, italic, underline
        /// and strikeout. Whenever that set changes, all open tags are closed and the new set
        /// reopened, so bold followed by bold-italic emits &lt;/strong&gt;&lt;strong&gt;&lt;em&gt;.
        /// \r is skipped, \n becomes &lt;br&gt;, and every other character is HTML-encoded. The
        /// user's selection is restored afterwards, clamped to TextLength, and blank text returns
        /// an empty string.
        /// </summary>
        public string ToHtml()
        {
            var text = Text;
            if (string.IsNullOrWhiteSpace(text)) return "";

            var originalStart = SelectionStart;
            var originalLength = SelectionLength;
            var builder = new StringBuilder();
            var active = FontStyle.Regular;

            try
            {
                for (var i = 0; i < text.Length; i++)
                {
                    Select(i, 1);
                    var style = (SelectionFont?.Style ?? FontStyle.Regular) & (FontStyle.Bold | FontStyle.Italic | FontStyle.Underline | FontStyle.Strikeout);
                    if (style != active)
                    {
                        CloseStyle(builder, active);
                        OpenStyle(builder, style);
                        active = style;
                    }

                    var character = text[i];
                    if (character == '\r') continue;
                    if (character == '\n') builder.Append("<br>");
                    else builder.Append(WebUtility.HtmlEncode(character.ToString()));
                }
            }
            finally
            {
                Select(Math.Min(originalStart, TextLength), Math.Min(originalLength, Math.Max(0, TextLength - originalStart)));
            }

            CloseStyle(builder, active);
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Opens tags in the order bold, italic, underline, strikeout, and CloseStyle closes them
        /// in reverse so the HTML stays properly nested.
        /// </summary>
        private static void OpenStyle(StringBuilder builder, FontStyle style)
        {
            if (style.HasFlag(FontStyle.Bold)) builder.Append("<strong>");
            if (style.HasFlag(FontStyle.Italic)) builder.Append("<em>");
            if (style.HasFlag(FontStyle.Underline)) builder.Append("<u>");
            if (style.HasFlag(FontStyle.Strikeout)) builder.Append("<s>");
        }

        private static void CloseStyle(StringBuilder builder, FontStyle style)
        {
            if (style.HasFlag(FontStyle.Strikeout)) builder.Append("</s>");
            if (style.HasFlag(FontStyle.Underline)) builder.Append("</u>");
            if (style.HasFlag(FontStyle.Italic)) builder.Append("</em>");
            if (style.HasFlag(FontStyle.Bold)) builder.Append("</strong>");
        }

        public sealed record EmbeddedImageInspection(int TotalCount, IReadOnlyList<EmbeddedTicketImage> Images)
        {
            /// <summary>
            /// Never negative, even if more images than groups were reported.
            /// </summary>
            public int UnreadableCount => Math.Max(0, TotalCount - Images.Count);
        }

        public readonly record struct EmbeddedTicketImage(byte[] Content, string ContentType, string Extension);
    }
}
