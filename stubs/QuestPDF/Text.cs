// Stand-in for QuestPDF (not served by any registry here): text spans measured with SkiaSharp and
// wrapped word by word inside their box. A font family this machine lacks falls back to the
// default typeface.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class TextSpan
{
    public string Text = "";
    public bool PageNumber;
    public TextStyle Style = new();
}

internal sealed partial class TextBlock : Node
{
    public List<TextSpan> Spans = new();

    private sealed record Run(string Text, SKFont Font, SKColor Color, float X, float Width);
    private sealed class Line
    {
        public List<Run> Runs = new();
        public float Width, Height, Ascent;
    }

    private static readonly ConcurrentDictionary<(string?, int, bool), SKTypeface> Faces = new();
    private static readonly ConcurrentDictionary<(SKTypeface, float, int), SKFont> Fonts = new();

    private static SKTypeface Face(string? family, int weight, bool italic) => Faces.GetOrAdd((family, weight, italic), _ =>
    {
        var style = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        return (family == null ? null : SKFontManager.Default.MatchFamily(family, style))
            ?? SKFontManager.Default.MatchFamily(null, style)
            ?? SKTypeface.FromFamilyName(null, style)
            ?? SKTypeface.Default;
    });

    [GeneratedRegex(@"\n|[^\S\n]+|[^\s]+")]
    private static partial Regex Tokens();

    private List<Line> Lay(float maxWidth)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Over(Layout.Style ?? TextStyle.Default).Over(TextStyle.Default);
            var weight = style.Weight!.Value;
            var face = Face(style.Family, weight, style.Italic!.Value);
            var font = Fonts.GetOrAdd((face, style.Size!.Value, weight), k => new SKFont(k.Item1, k.Item2)
            {
                // A family without a heavier face is emboldened instead.
                Embolden = k.Item3 >= 600 && k.Item1.FontWeight < k.Item3 - 150,
                // Unhinted metrics: a PDF has no pixel grid to round advances to.
                Subpixel = true, Hinting = SKFontHinting.None, LinearMetrics = true,
            });
            var color = SKColor.Parse(style.Color);
            font.GetFontMetrics(out var m);
            float lineHeight = font.Spacing * style.Height!.Value;
            string text = span.PageNumber ? Layout.Page.ToString() : span.Text.Replace("\r\n", "\n");

            void Grow(Line line)
            {
                line.Height = Math.Max(line.Height, lineHeight);
                line.Ascent = Math.Max(line.Ascent, -m.Ascent);
            }
            Grow(lines[^1]);
            foreach (Match token in Tokens().Matches(text))
            {
                var line = lines[^1];
                if (token.Value == "\n")
                {
                    lines.Add(new());
                    Grow(lines[^1]);
                    continue;
                }
                bool space = char.IsWhiteSpace(token.Value[0]);
                float width = font.MeasureText(token.Value);
                if (line.Width + width > maxWidth + Layout.Eps && line.Runs.Count > 0)
                {
                    // Spaces at a wrap are dropped; a word goes to the next line.
                    if (space) continue;
                    line = new Line();
                    lines.Add(line);
                    Grow(line);
                }
                var word = token.Value;
                // A word wider than the whole box is cut where it reaches the edge.
                while (!space && width > maxWidth + Layout.Eps && word.Length > 1)
                {
                    int n = Math.Max(1, (int)font.BreakText(word, maxWidth - line.Width));
                    if (n >= word.Length) break;
                    line.Runs.Add(new(word[..n], font, color, line.Width, font.MeasureText(word[..n])));
                    line.Width += line.Runs[^1].Width;
                    line = new Line();
                    lines.Add(line);
                    Grow(line);
                    word = word[n..];
                    width = font.MeasureText(word);
                }
                line.Runs.Add(new(word, font, color, line.Width, width));
                line.Width += width;
            }
        }
        return lines;
    }

    /// <summary>Line width without its trailing spaces.</summary>
    private static float Visible(Line line)
    {
        var last = line.Runs.LastOrDefault(r => !string.IsNullOrWhiteSpace(r.Text));
        return last == null ? 0 : last.X + last.Width;
    }

    internal override SKSize Measure(float w, float h)
    {
        var lines = Lay(w);
        return new(lines.Max(Visible), lines.Sum(l => l.Height));
    }

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        float top = r.Top;
        foreach (var line in Lay(r.Width))
        {
            float descent = line.Runs.Select(run => run.Font.Metrics.Descent).DefaultIfEmpty(0).Max();
            float baseline = top + (line.Height - line.Ascent - descent) / 2 + line.Ascent;
            float left = r.Left + (r.Width - Visible(line)) * Layout.TextAlign / 2;
            foreach (var run in line.Runs.Where(run => !string.IsNullOrWhiteSpace(run.Text)))
            {
                using var paint = new SKPaint { Color = run.Color, IsAntialias = true };
                canvas.DrawText(run.Text, left + run.X, baseline, SKTextAlign.Left, run.Font, paint);
            }
            top += line.Height;
        }
    }
}
