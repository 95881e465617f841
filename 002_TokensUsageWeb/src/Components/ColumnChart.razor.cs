using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace TokensUsage.Web.Components;

/// <summary>
/// Přenositelný SVG sloupcový graf. Dostane data už namapovaná do <see cref="ChartPoint"/>
/// s lokalizovanými popisky a formátovanými hodnotami — graf tedy neví nic o typu dat ani
/// dimenzi, jen o pořadí, popisku, hodnotě a zobrazovacím textu.
///
/// <para>Geometrie je DVĚ skutečné SVG v jednom stromu: wide (viewBox 1000×244) a narrow
/// (viewBox 360×220). Přepínají se v CSS pod šířkovým breakpointem — narrow je vlastní
/// SVG, ne zoom wide. Osa Y má 5 rovnoměrně rozmístěných značek 0, step, 2·step, 3·step,
/// 4·step; step je „hezké" číslo a maximum 4·step je vždy ≥ maximu dat, takže nejvyšší
/// sloupec nepřesáhne horní hranu plochy. Levý okraj se rozšíří podle nejdelšího popisku
/// osy Y. Hodnota sloupce je hodnotou bodu, nikdy výškou nakresleného sloupce.</para>
///
/// <para>Popisky osy X se ředí: ve wide jich je nejvýš 6, v narrow nejvýš 5, vždy každý
/// N-tý sloupec od prvního.</para>
///
/// <para>Tabulka dat jde za grafem jako <c>&lt;details&gt;</c> (bez JavaScriptu), buď
/// v pořadí bodů, nebo obráceně (<see cref="NewestFirst"/>).</para>
/// </summary>
public class ColumnChart : ComponentBase
{
    private Layout wide = default!;
    private Layout narrow = default!;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter, EditorRequired] public IReadOnlyList<ChartPoint> Points { get; set; } = Array.Empty<ChartPoint>();
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter, EditorRequired] public string Summary { get; set; } = "";
    [Parameter, EditorRequired] public string LabelHeader { get; set; } = "";
    [Parameter, EditorRequired] public string ValueHeader { get; set; } = "";

    /// <summary>Formátování popisků osy Y: zobrazovací hodnota → text.</summary>
    [Parameter] public Func<decimal, string> AxisFormat { get; set; } = v => v.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>Popisek zvýrazněného posledního sloupce, null = bez zvýraznění.</summary>
    [Parameter] public string? HighlightLabel { get; set; }

    /// <summary>
    /// Pořadí tabulky: true = od nejnovějšího (první), false = od nejstarého (pořadí bodů).
    /// </summary>
    [Parameter] public bool NewestFirst { get; set; } = true;

    private static readonly Geometry WideGeometry = new(
        Width: 1000, Height: 244, Left: 80, Right: 8, Top: 20, Bottom: 32, MaxLabels: 6);

    private static readonly Geometry NarrowGeometry = new(
        Width: 360, Height: 220, Left: 74, Right: 6, Top: 22, Bottom: 32, MaxLabels: 5);

    /// <summary>
    /// Reverse produces a reversed sequence and leaves Points untouched.
    /// </summary>
    private IEnumerable<ChartPoint> OrderedForTable =>
        NewestFirst ? Points.Reverse() : Points;

    /// <summary>
    /// Both layouts are rebuilt whenever parameters change because they depend on Points,
    /// AxisFormat and HighlightLabel. The render code reads them without recomputing.
    /// </summary>
    protected override void OnParametersSet()
    {
        wide = Build(WideGeometry);
        narrow = Build(NarrowGeometry);
    }

    private Layout Build(Geometry baseGeometry)
    {
        // Levý okraj se rozšíří podle nejdelšího naformátovaného popisku osy Y.
        var (stepPrimitive, _) = NiceScale(Points.Count == 0 ? 0m : Points.Max(p => p.Value));
        int formattedMaxLen = Enumerable.Range(0, 5).Max(i => AxisFormat(stepPrimitive * i).Length);
        // The margin estimate is about 7.2 units per character plus 14 of padding, and it can only
        // widen the base margin. A 5-character label needs 50, so the margin stays 80. A
        // 10-character label needs 86.
        var g = baseGeometry with { Left = Math.Max(baseGeometry.Left, Math.Ceiling(formattedMaxLen * 7.2) + 14) };
        double plotW = g.Width - g.Left - g.Right;
        double plotH = g.Height - g.Top - g.Bottom;
        double baseline = g.Top + plotH;

        // Škála: 5 rovnoměrných značek 0…4·step, maximum je ≥ maximu dat.
        var (step, maxValue) = NiceScale(Points.Count == 0 ? 0m : Points.Max(p => p.Value));
        var ticks = Enumerable.Range(0, 5)
            .Select(i => new Tick(step * i, baseline - plotH * i / 4.0))
            .ToList();

        // Popisky osy X se ředí krokem stride, aby jich nebylo víc než MaxLabels.
        int count = Math.Max(Points.Count, 1);
        double slot = plotW / count;
        // Each bar takes 64 % of its slot but never more than 28 units, so sparse data does not
        // produce very wide bars.
        double barW = Math.Min(slot * 0.64, 28);
        var bars = new List<Bar>();
        var xLabels = new List<XLabel>();
        // Worked example: 30 points with MaxLabels 6 give a stride of 5, labelling indexes 0, 5,
        // …, 25, which is six labels. The stride is always at least 1, so the modulo below never
        // divides by zero.
        int stride = (int)Math.Ceiling((double)count / g.MaxLabels);
        for (int i = 0; i < Points.Count; i++)
        {
            var p = Points[i];
            double cx = g.Left + slot * (i + 0.5);
            // Kladná hodnota má výšku alespoň 2 jednotky, aby sloupec nezmizel.
            double barH = p.Value <= 0m ? 0 : Math.Max(2, (double)(p.Value / maxValue) * plotH);
            bars.Add(new Bar(
                X: cx - barW / 2,
                Y: baseline - barH,
                W: barW,
                H: barH,
                Highlight: HighlightLabel != null && i == Points.Count - 1,
                Tooltip: $"{p.Label}: {p.ValueText}"));
            if (i % stride == 0) xLabels.Add(new XLabel(cx, p.AxisLabel));
        }

        return new Layout(g, ticks, bars, xLabels);
    }

    private RenderFragment Svg(Layout l, string cssClass) => builder =>
    {
        var g = l.G;
        var sb = new StringBuilder();
        // All user-provided text goes through HtmlEncode because the SVG is inserted as raw markup
        // rather than through the render tree.
        sb.Append($"<svg class=\"column-chart {cssClass}\" role=\"img\" aria-label=\"{WebUtility.HtmlEncode(Summary)}\" " +
                  $"viewBox=\"0 0 {Num(g.Width)} {Num(g.Height)}\" preserveAspectRatio=\"xMidYMid meet\">");
        sb.Append("<g class=\"chart-grid\">");
        foreach (var t in l.Ticks)
            sb.Append($"<line x1=\"{Num(g.Left)}\" y1=\"{Num(t.Y)}\" x2=\"{Num(g.Width - g.Right)}\" y2=\"{Num(t.Y)}\"></line>");
        sb.Append("</g><g class=\"chart-axis-y\" text-anchor=\"end\">");
        foreach (var t in l.Ticks)
            sb.Append(Txt(g.Left - 8, t.Y + 4, null, AxisFormat(t.Value)));
        sb.Append("</g><g class=\"chart-bars\">");
        foreach (var b in l.Bars)
            sb.Append($"<rect class=\"{(b.Highlight ? "bar is-highlight" : "bar")}\" x=\"{Num(b.X)}\" y=\"{Num(b.Y)}\" width=\"{Num(b.W)}\" height=\"{Num(b.H)}\" rx=\"3\">" +
                      $"<title>{WebUtility.HtmlEncode(b.Tooltip)}</title></rect>");
        sb.Append("</g><g class=\"chart-axis-x\" text-anchor=\"middle\">");
        foreach (var xl in l.XLabels)
            sb.Append(Txt(xl.X, g.Height - 8, null, xl.Text));
        if (HighlightLabel != null && l.Bars.Count > 0)
        {
            var last = l.Bars[^1];
            // The highlight text is clamped to stay 22 units inside the right edge and at least 12
            // units below the top, so it is not clipped.
            sb.Append(Txt(Math.Min(last.X + last.W / 2, g.Width - 22), Math.Max(last.Y - 6, 12), "chart-highlight", HighlightLabel));
        }
        sb.Append("</g></svg>");
        builder.AddMarkupContent(0, sb.ToString());
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chart");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "chart-scroll");
        // Both SVGs are always emitted. Only the stylesheet decides which one is visible at a
        // given width.
        builder.AddContent(4, Svg(wide, "is-wide"));
        builder.AddContent(5, Svg(narrow, "is-narrow"));
        builder.CloseElement();

        builder.OpenElement(6, "details");
        builder.AddAttribute(7, "class", "chart-table");
        builder.OpenElement(8, "summary");
        builder.AddContent(9, L["ViewTable"].Value);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "table-scroll");
        builder.OpenElement(12, "table");

        builder.OpenElement(13, "caption");
        builder.AddContent(14, Title);
        builder.CloseElement();

        builder.OpenElement(15, "thead");
        builder.OpenElement(16, "tr");
        builder.OpenElement(17, "th");
        builder.AddAttribute(18, "scope", "col");
        builder.AddContent(19, LabelHeader);
        builder.CloseElement();
        builder.OpenElement(20, "th");
        builder.AddAttribute(21, "scope", "col");
        builder.AddAttribute(22, "class", "num");
        builder.AddContent(23, ValueHeader);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "tbody");
        // Rows reuse the same sequence numbers on every iteration, which the render tree allows
        // inside a loop. They have no keys, so rows are diffed by position.
        foreach (var point in OrderedForTable)
        {
            builder.OpenElement(25, "tr");
            builder.OpenElement(26, "td");
            builder.AddContent(27, point.Label);
            builder.CloseElement();
            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "class", "num");
            builder.AddContent(30, point.ValueText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// „Hezký" krok osy Y: <c>max/4</c> se zaokrouhlí nahoru na 1/2/2,5/5/10násobek
    /// příslušného řádu, takže pět značek 0…4·step má maximum ≥ maximu dat.
    /// </summary>
    private static (decimal primitiveStep, decimal maxLabel) NiceScale(decimal max)
    {
        // Zero, negative or missing data gets a fixed scale of step 1 with ticks 0 to 4. This also
        // keeps the later division by maxValue away from zero.
        if (max <= 0m) return (1m, 4m);
        // Worked example: a max of 930 gives kOver 232.5 and order m 100. The candidates are 100,
        // 200 and 250, so the step is 250 and the top tick is 1000, which is at least 930.
        double kOver = (double)max / 4.0;
        double m = Math.Pow(10, Math.Floor(Math.Log10(kOver)));
        foreach (double mul in new[] { 1, 2, 2.5, 5, 10 })
        {
            double cand = mul * m;
            // The small tolerance lets a candidate that equals kOver still match despite
            // floating-point error. For example, a max of 800 gives a step of exactly 200.
            if (cand >= kOver - 1e-12)
            {
                // Rounding to 6 places removes binary noise such as 0.30000000000000004 before
                // converting to decimal, so axis labels format cleanly.
                decimal stepDecimal = (decimal)Math.Round(cand, 6);
                return (stepDecimal, stepDecimal * 4m);
            }
        }
        return ((decimal)kOver, max);
    }

    private static string Txt(double x, double y, string? cssClass, string content) =>
        $"<text{(cssClass == null ? "" : " class=\"" + cssClass + "\"")} x=\"{Num(x)}\" y=\"{Num(y)}\">{WebUtility.HtmlEncode(content)}</text>";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. A comma produced under cultures such
    /// as cs-CZ would break the SVG attributes.
    /// </summary>
    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private sealed record Geometry(double Width, double Height, double Left, double Right, double Top, double Bottom, int MaxLabels);
    private sealed record Tick(decimal Value, double Y);
    private sealed record Bar(double X, double Y, double W, double H, bool Highlight, string Tooltip);
    private sealed record XLabel(double X, string Text);
    private sealed record Layout(Geometry G, List<Tick> Ticks, List<Bar> Bars, List<XLabel> XLabels);
}
