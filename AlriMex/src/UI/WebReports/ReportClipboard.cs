namespace AlriMex.UI.WebReports;

using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>Puts report fragments and charts on the clipboard.</summary>
internal static class ReportClipboard
{
    private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    private const string Before = "<html><body>\r\n<!--StartFragment-->";
    private const string After = "<!--EndFragment-->\r\n</body></html>";

    /// <summary>The clipboard's HTML format: a header giving the UTF-8 byte offsets of the document and of the fragment.</summary>
    internal static string EncodeHtml(string fragment)
    {
        int headerLength = string.Format(CultureInfo.InvariantCulture, Header, 0, 0, 0, 0).Length;
        int startFragment = headerLength + Encoding.UTF8.GetByteCount(Before);
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        int endHtml = endFragment + Encoding.UTF8.GetByteCount(After);
        return string.Format(CultureInfo.InvariantCulture, Header, headerLength, endHtml, startFragment, endFragment) + Before + fragment + After;
    }

    /// <summary>
    /// Adds the SVG (as "image/svg+xml") and the PNG (a data URI, as "PNG" and as a bitmap) to
    /// <paramref name="data"/>, then puts it on the clipboard.
    /// </summary>
    internal static void Publish(DataObject data, string? svg, string? png)
    {
        if (svg != null) data.SetData("image/svg+xml", false, new MemoryStream(Encoding.UTF8.GetBytes(svg)));
        const string prefix = "data:image/png;base64,";
        if (png != null && png.StartsWith(prefix, StringComparison.Ordinal))
        {
            var bytes = Convert.FromBase64String(png.Substring(prefix.Length));
            data.SetData("PNG", false, new MemoryStream(bytes));
            using var image = Image.FromStream(new MemoryStream(bytes));
            data.SetData(DataFormats.Bitmap, true, new Bitmap(image));
        }
        Clipboard.SetDataObject(data, true);
    }
}
