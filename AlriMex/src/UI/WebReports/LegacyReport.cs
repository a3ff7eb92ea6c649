/*
 * Reads an RTF report from disk, checks its structure, converts it to HTML with RtfPipe and lifts
 * each embedded picture out into a separate list. Read rejects oversized files, runs Validate over
 * the raw bytes and then converts. During conversion each picture is given a random marker as its
 * image URI, and its bytes are kept as base64 with a format and a pixel size. Afterwards each img
 * tag carrying a marker is reduced to the bare marker, so the returned Document pairs HTML holding
 * markers with the pictures that resolve them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RtfPipe;

namespace AlriMex.UI.WebReports;

internal static class LegacyReport
{
    /// <summary>
    /// Runs before the first Read, so legacy Windows code pages named by RTF documents can be
    /// resolved while converting.
    /// </summary>
    static LegacyReport() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    internal static Document Read(string path)
    {
        // The size is checked from file metadata before ReadAllBytes, so an over-limit file is
        // never loaded into memory.
        if (new FileInfo(path).Length > 30000000)
            throw new InvalidDataException("This report exceeds the 30 MB report limit.");

        var bytes = File.ReadAllBytes(path);
        Validate(bytes);
        var pictures = new List<PictureData>();
        using var stream = new MemoryStream(bytes, writable: false);
        var html = Rtf.ToHtml(stream, new RtfHtmlSettings
        {
            ImageUriGetter = picture =>
            {
                // Throwing here aborts Rtf.ToHtml, so the whole Read fails once 200 pictures are
                // already collected or one picture exceeds 15,000,000 bytes.
                if (pictures.Count >= 200 || picture.Bytes.Length > 15000000)
                    throw new InvalidDataException("This report contains too much picture data.");

                // Unknown picture types are still recorded, tagged "unsupported", rather than
                // rejected.
                var format = picture.Type switch
                {
                    RtfPipe.Tokens.EmfBlip => "emf", RtfPipe.Tokens.WmMetafile => "wmf",
                    RtfPipe.Tokens.PngBlip => "png", RtfPipe.Tokens.JpegBlip => "jpeg",
                    _ => "unsupported"
                };
                // The "N" format gives 32 hex digits with no hyphens, so the marker has no regex
                // metacharacters and is concatenated into the pattern below unescaped.
                var marker = "ALRIMEX_PICTURE_" + Guid.NewGuid().ToString("N");
                pictures.Add(new PictureData(marker, format, Convert.ToBase64String(picture.Bytes), picture.Width.ToPx(), picture.Height.ToPx()));
                return marker;
            }
        });
        // Replace each generated image tag by its bare marker; the picture data
        // and dimensions travel separately in the picture list.
        foreach (var picture in pictures)
            html = Regex.Replace(html,
                "<img\\b[^>]*\\bsrc=[\"']" + picture.marker + "[\"'][^>]*>",
                picture.marker,
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
        return new Document(html, pictures);
    }

    /// <summary>
    /// Checks the "{\rtf" header, then scans every byte while tracking brace depth, failing past
    /// 128 levels or on an unmatched "}".
    /// </summary>
    private static void Validate(byte[] bytes)
    {
        if (bytes.Length < 6 || Encoding.ASCII.GetString(bytes, 0, 5) != @"{\rtf")
            throw new InvalidDataException("This is not an RTF report.");

        var depth = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            var value = bytes[i];
            if (value == (byte)'{' && ++depth > 128)
                throw new InvalidDataException("This RTF report is too deeply nested.");
            if (value == (byte)'}' && --depth < 0)
                throw new InvalidDataException("This RTF report has unbalanced groups.");
            if (value != (byte)'\\') continue;
            // A trailing lone backslash ends the scan, leaving only the final depth check.
            if (++i >= bytes.Length) break;
            // Escaped backslashes and braces are literal RTF text, not control words.
            if (bytes[i] is (byte)'\\' or (byte)'{' or (byte)'}')
                continue;

            // Binary data after \binN is skipped so that its bytes are not
            // counted as group delimiters.
            int start = i;
            while (i < bytes.Length && bytes[i] >= (byte)'a' && bytes[i] <= (byte)'z') i++;
            // For any word other than "bin", i steps back so the loop increment lands on the first
            // byte after the letters, which may itself be a brace to count.
            if (Encoding.ASCII.GetString(bytes, start, i - start) != "bin") { i--; continue; }
            int digits = i;
            while (i < bytes.Length && bytes[i] >= (byte)'0' && bytes[i] <= (byte)'9') i++;
            // TryParse fails on a bare "\bin" with no digits or on an overflowing count.
            if (!int.TryParse(Encoding.ASCII.GetString(bytes, digits, i - digits), out var length) || length < 0 || length > bytes.Length - i)
                throw new InvalidDataException("This RTF report has invalid binary picture data.");
            if (i < bytes.Length && bytes[i] == ' ') i++;
            if (length > bytes.Length - i) throw new InvalidDataException("This RTF report has truncated binary picture data.");
            // With "\bin3 abc}", i sits on 'a' after the space, moves to 'c', and the loop
            // increment then lands on '}'; with a count of 0, i steps back one and the increment
            // restores it.
            i += length - 1;
        }
        if (depth != 0) throw new InvalidDataException("This RTF report has unbalanced groups.");
    }

    /// <summary>
    /// The marker stands in the HTML where the image tag was; data is base64; width and height are
    /// in pixels.
    /// </summary>
    internal sealed record PictureData(string marker, string format, string data, double width, double height);
    internal sealed record Document(string html, List<PictureData> pictures);
}
