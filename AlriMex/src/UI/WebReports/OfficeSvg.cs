/*
 * Rewrites SVG text elements as filled path outlines built from GDI+ font geometry, keeping each
 * label readable through aria-label and title. ForClipboard parses the markup with DTDs prohibited
 * and hands each text element to Outline. Outline accepts a label only when its content and layout
 * are plain and its font resolves with every glyph present, then renders it into a GraphicsPath
 * that PathData turns into path data. Inherited and Declared resolve presentation properties up
 * the ancestor chain, with style declarations taking priority on each element. Unsupported text is
 * left in place, and a parse failure or a size overrun returns the input string unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace AlriMex.UI.WebReports;

internal static class OfficeSvg
{
    /// <summary>
    /// Applied to the UTF-8 byte count of the input and of the result, and to a running character
    /// estimate during rewriting.
    /// </summary>
    private const int MaximumBytes = 20_000_000;
    private const int MaximumLabelLength = 4096;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Accepts a bare number with an optional exponent and an optional "px" suffix; "12.5px" yields
    /// "12.5", while "12pt", "1em", "50%" or a list such as "10 20" fail, and that label is
    /// skipped.
    /// </summary>
    private static readonly Regex Length = new(@"^([+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)(?:px)?$", RegexOptions.CultureInvariant);

    // Returns the SVG unchanged when no text label can be converted to
    // path geometry.
    internal static string ForClipboard(string svg)
    {
        // && binds tighter than ||, so the input returns as is when empty, when neither "<text"
        // nor a prefixed ":text" appears, or when too large.
        if (string.IsNullOrEmpty(svg) || !svg.Contains("<text", StringComparison.Ordinal) &&
            !svg.Contains(":text", StringComparison.Ordinal) || Encoding.UTF8.GetByteCount(svg) > MaximumBytes)
            return svg;

        XDocument document;
        XNamespace ns;
        bool changed;
        int size;
        string result;
        try
        {
            using var reader = new StringReader(svg);
            using var xml = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes });
            document = XDocument.Load(xml, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException) { return svg; }

        ns = "http://www.w3.org/2000/svg";
        // Styling from a style element is invisible to Inherited, so any such element leaves the
        // whole document untouched.
        if (document.Root?.Name != ns + "svg" || document.Descendants(ns + "style").Any()) return svg;
        changed = false;
        size = svg.Length;

        // ToArray snapshots the elements because ReplaceWith changes the tree during the loop.
        foreach (var text in document.Descendants(ns + "text").ToArray())
        {
            var path = Outline(text, ns);
            if (path == null) continue;
            // The estimate adds the length difference of each replacement, so the loop stops as
            // soon as the projected output grows too large.
            size += path.ToString(SaveOptions.DisableFormatting).Length - text.ToString(SaveOptions.DisableFormatting).Length;
            if (size > MaximumBytes) return svg;
            text.ReplaceWith(path);
            changed = true;
        }

        if (!changed) return svg;
        result = document.ToString(SaveOptions.DisableFormatting);
        // The running estimate counts characters, so the serialized result is measured again in
        // UTF-8 bytes.
        return Encoding.UTF8.GetByteCount(result) <= MaximumBytes ? result : svg;
    }

    private static XElement? Outline(XElement text, XNamespace ns)
    {
        // Rejects labels with child elements such as tspan, labels that are too long, a style
        // attribute on the text itself, per-glyph positioning, and any non-default layout
        // property; an unset property counts as default.
        if (text.HasElements || text.Value.Length > MaximumLabelLength || text.Attribute("style") != null ||
            new[] { "dx", "dy", "rotate", "textLength", "lengthAdjust" }.Any(name => text.Attribute(name) != null) ||
            !Default(text, "text-anchor", "start") || !Default(text, "writing-mode", "horizontal-tb") ||
            !Default(text, "dominant-baseline", "auto", "alphabetic") ||
            !Default(text, "alignment-baseline", "auto", "baseline") ||
            !Default(text, "baseline-shift", "baseline", "0") ||
            !Default(text, "letter-spacing", "normal", "0") || !Default(text, "word-spacing", "normal", "0"))
            return null;

        // Missing x or y defaults to 0; font-size must be a plain number above 0 and at most 1024.
        if (!Number(text.Attribute("x")?.Value ?? "0", out var x) || !Number(text.Attribute("y")?.Value ?? "0", out var y) ||
            !Number(Inherited(text, "font-size"), out var size) || size <= 0 || size > 1024)
            return null;

        var typeface = Inherited(text, "font-family");
        if (string.IsNullOrWhiteSpace(typeface)) return null;
        var style = FontStyle.Regular;
        var weight = Inherited(text, "font-weight");
        // "bold" or a number from 600 to 900 selects Bold, 100 to 599 stays regular, and any other
        // value such as "bolder" rejects the label.
        if (!string.IsNullOrEmpty(weight) && weight != "normal")
        {
            if (weight == "bold") style |= FontStyle.Bold;
            else if (int.TryParse(weight, NumberStyles.Integer, Invariant, out var numeric) && numeric is >= 100 and <= 900)
            {
                if (numeric >= 600) style |= FontStyle.Bold;
            }
            else return null;
        }

        var slant = Inherited(text, "font-style");
        if (slant == "italic") style |= FontStyle.Italic;
        else if (!string.IsNullOrEmpty(slant) && slant != "normal") return null;

        using var family = Family(typeface);
        if (family == null || !family.IsStyleAvailable(style)) return null;

        var label = text.Value;
        // Under xml:space="preserve" whitespace is kept except tab, CR and LF, which reject the
        // label; otherwise runs collapse to single spaces and ends are trimmed, so "  A\n  B "
        // becomes "A B".
        if (Inherited(text, XNamespace.Xml + "space") == "preserve")
            { if (label.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0) return null; }
        else label = Regex.Replace(label, @"[\t\r\n ]+", " ").Trim(' ');
        if (label.Length == 0) return null;

        try
        {
            using var path = new GraphicsPath();
            using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Trailing spaces keep their advance, and the label stays on one line.
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            if (LacksGlyph(label, family, style, size, format)) return null;
            // SVG anchors text by the alphabetic baseline, while GDI+ draws
            // from a line rectangle. Convert that deterministically.
            float ascent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
            path.AddString(label, family, (int)style, size, new PointF(x, y - ascent), format);
            var data = PathData(path);
            if (data == null) return null;
            // Font, layout, position and xml:space attributes are dropped because the geometry
            // already encodes them; namespace declarations are skipped, and other attributes such
            // as fill or transform are copied.
            var result = new XElement(ns + "path", text.Attributes().Where(a => !a.IsNamespaceDeclaration &&
                a.Name.LocalName is not "font-family" and not "font-weight" and not "text-anchor" and not "font-size" and not "font-style" and not "dominant-baseline" and not "alignment-baseline" and not "baseline-shift" and not "letter-spacing" and not "word-spacing" and not "writing-mode" and not "x" and not "y" && a.Name != XNamespace.Xml + "space").Select(a => new XAttribute(a)));
            result.SetAttributeValue("d", data);
            result.SetAttributeValue("fill-rule", "nonzero");
            // An existing aria-label is kept, and a title child carries the label text.
            if (result.Attribute("aria-label") == null) result.SetAttributeValue("aria-label", label);
            result.Add(new XElement(ns + "title", label));
            return result;
        }
        catch (ArgumentException) { return null; }
    }

    private static bool LacksGlyph(string label, FontFamily family, FontStyle style, float size, StringFormat format)
    {
        // Surrogates are rejected outright, so labels with characters outside the Basic
        // Multilingual Plane are never outlined.
        if (label.Any(char.IsSurrogate)) return true;
        // A substituted missing glyph still yields a contour. U+0530 is an
        // unassigned code point, so its outline is the missing-glyph shape;
        // any non-space character with an equal outline is treated as missing.
        var missing = Glyph("\u0530", family, style, size, format);
        // If the font draws nothing for the probe character, missing glyphs cannot be detected and
        // every character is assumed present.
        if (missing.Length == 0) return false;
        foreach (var character in label.Distinct())
        {
            if (char.IsWhiteSpace(character)) continue;
            var candidate = Glyph(character.ToString(), family, style, size, format);
            // Only an exact match of every path point counts as the missing-glyph shape.
            if (candidate.Length == missing.Length && candidate.SequenceEqual(missing)) return true;
        }
        return false;
    }

    private static PointF[] Glyph(string text, FontFamily family, FontStyle style, float size, StringFormat format)
    {
        using var path = new GraphicsPath();
        path.AddString(text, family, (int)style, size, PointF.Empty, format);
        return path.PointCount == 0 ? Array.Empty<PointF>() : path.PathPoints;
    }

    private static string? Inherited(XElement element, XName name)
    {
        // Mimics SVG inheritance by taking the nearest non-blank value on the element or its
        // ancestors; on one element a declaration in its style attribute wins over the attribute.
        return element.AncestorsAndSelf().Select(e => Declared(e, name) ?? (string?)e.Attribute(name)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Splits the style on ';' and each declaration at its first ':'; the last matching one wins,
    /// so "font-size:12px;font-size:14px" gives "14px". For xml:space the name renders with its
    /// namespace URI and never matches, so only the attribute is read.
    /// </summary>
    private static string? Declared(XElement element, XName name) =>
        ((string?)element.Attribute("style") ?? "").Split(';').Select(declaration => declaration.Split(new[] { ':' }, 2))
            .LastOrDefault(parts => parts.Length == 2 && parts[0].Trim() == name.ToString())?[1].Trim();

    private static bool Default(XElement element, string name, params string[] values)
    {
        var value = Inherited(element, name);
        // Inherited never returns blank values, so an empty result means the property is unset on
        // every ancestor; matching is case-sensitive.
        return string.IsNullOrEmpty(value) || values.Contains(value, StringComparer.Ordinal);
    }

    private static bool Number(string? value, out float result)
    {
        var match = Length.Match(value?.Trim() ?? "");
        result = 0;
        // A value such as "1e40" parses to infinity as a float and is rejected.
        return match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.Float, Invariant, out result) && !float.IsNaN(result) && !float.IsInfinity(result);
    }

    private static FontFamily? Family(string list)
    {
        // Names are tried in order; a constructor that throws ArgumentException moves on to the
        // next name, and the first family created is returned.
        foreach (var raw in list.Split(','))
        {
            var name = raw.Trim().Trim('\'', '"');
            try
            {
                return name.ToLowerInvariant() switch
                {
                    "sans-serif" or "system-ui" => FontFamily.GenericSansSerif,
                    "serif" => FontFamily.GenericSerif,
                    "monospace" => FontFamily.GenericMonospace,
                    _ => new FontFamily(name)
                };
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    private static string? PathData(GraphicsPath path)
    {
        var points = path.PathPoints;
        var types = path.PathTypes;
        if (points.Length == 0) return null;
        var result = new StringBuilder();
        void Point(int index) => result.Append(points[index].X.ToString("R", Invariant)).Append(' ').Append(points[index].Y.ToString("R", Invariant)).Append(' ');
        for (int i = 0; i < points.Length; i++)
        {
            // The low three bits give the point type; Bezier points come in triples that become
            // one C command.
            int point = types[i] & 7;
            if (point == (int)PathPointType.Start) { result.Append('M'); Point(i); }
            else if (point == (int)PathPointType.Line) { result.Append('L'); Point(i); }
            else if (point == (int)PathPointType.Bezier)
            {
                if (i + 2 >= points.Length || (types[i + 1] & 7) != (int)PathPointType.Bezier || (types[i + 2] & 7) != (int)PathPointType.Bezier) return null;
                result.Append('C'); Point(i); Point(i + 1); Point(i + 2); i += 2;
            }
            else return null;
            // After a Bezier triple i points at its last point, which is where the close-subpath
            // flag is read.
            if ((types[i] & (int)PathPointType.CloseSubpath) != 0) result.Append('Z');
        }
        return result.ToString();
    }
}
