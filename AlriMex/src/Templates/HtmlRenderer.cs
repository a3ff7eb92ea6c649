namespace AlriMex.Templates;

using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AlriMex.Charting;

/// <summary>
/// Turns a report part into HTML. A report template's {name} takes the value of that name,
/// formatted by the host: {name:p} as a p value, {name:n} as a count, {name:t} as text, else
/// rounded. A template line naming a value the run did not produce is left out.
/// </summary>
public sealed class HtmlRenderer(ITemplateHost host) : IRenderableVisitor
{
    private static readonly Regex Placeholder = new(@"\{([A-Za-z_][A-Za-z0-9_]*)(?::([pnt]))?\}");
    private readonly StringBuilder html = new();

    public string Render(IRenderable renderable)
    {
        html.Clear();
        renderable.Accept(this);
        return html.ToString();
    }

    public void Visit(ReportTemplateAndParameters victim)
    {
        html.Append("<div class=\"alrimex-result\" data-operation=\"").Append(WebUtility.HtmlEncode(victim.Operation.Name)).Append("\"><h2>")
            .Append(WebUtility.HtmlEncode(victim.Operation.Title)).Append("</h2>\n");
        foreach (var line in (victim.Operation.Report ?? "").Split('\n'))
        {
            var complete = true;
            var filled = Placeholder.Replace(line, match =>
            {
                if (!victim.Parameters.TryGetValue(match.Groups[1].Value, out var value) || !value.HasData)
                {
                    complete = false;
                    return "";
                }
                return WebUtility.HtmlEncode(match.Groups[2].Value switch
                {
                    "p" => host.pval(value.AsDouble),
                    "n" => value.AsDouble.ToString("0", CultureInfo.InvariantCulture),
                    "t" => value.AsString,
                    _ => host.RoundU(value.AsDouble),
                });
            });
            if (complete) html.Append(filled).Append('\n');
        }
        html.Append("</div>\n");
    }

    public void Visit(ChartDefinition victim) =>
        html.Append("<figure class=\"alrimex-chart\"><figcaption>").Append(WebUtility.HtmlEncode(victim.Title)).Append("</figcaption></figure>\n");

    public void Visit(ReportPicture victim) =>
        html.Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(victim.Png)).Append("\" width=\"").Append(victim.Width)
            .Append("\" height=\"").Append(victim.Height).Append("\" alt=\"Chart\">\n");

    public void Visit(ReportVectorPicture victim) => html.Append(victim.Svg).Append('\n');
}
