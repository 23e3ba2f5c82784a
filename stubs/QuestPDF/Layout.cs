// Stand-in for QuestPDF: the small layout engine behind the fluent calls. Elements measure
// themselves for a width, draw on a SkiaSharp canvas, and split into blocks (column items, table
// rows, text lines) that the document places page by page. Written from the generator's calls;
// not QuestPDF's code.
using System.Text.RegularExpressions;
using QuestPDF.Helpers;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    public abstract class Element
    {
        internal abstract float Measure(Context c, float width);

        internal abstract void Draw(Context c, float x, float y, float width, float height);

        /// <summary>Width the content needs, at most the width it has.</summary>
        internal virtual float NaturalWidth(Context c, float width) => width;

        /// <summary>Vertical pieces that a page may end between; by default the whole element.</summary>
        internal virtual IEnumerable<Block> Blocks(Context c, float width)
        {
            var height = Measure(c, width);
            yield return new Block(height, (x, y) => Draw(c, x, y, width, height));
        }

        internal static float[] Widths(IReadOnlyList<(float Size, bool Constant)> definitions, float width)
        {
            var rest = Math.Max(0, width - definitions.Where(d => d.Constant).Sum(d => d.Size));
            var relative = definitions.Where(d => !d.Constant).Sum(d => d.Size);
            return definitions.Select(d => d.Constant ? d.Size : relative > 0 ? rest * d.Size / relative : 0).ToArray();
        }
    }

    internal readonly record struct Block(float Height, Action<float, float> Draw, bool PageBreak = false);

    /// <summary>Drawing state: the current page's canvas, page numbers, default style and fonts.</summary>
    internal sealed class Context
    {
        internal SKCanvas Canvas = null!;
        internal int Page;
        internal int TotalPages;
        internal TextStyle DefaultStyle = new();
        private readonly Dictionary<TextStyle, Font> _fonts = new();

        internal Font Font(TextStyle style)
        {
            style = style.Over(DefaultStyle);
            if (!_fonts.TryGetValue(style, out var font))
                _fonts[style] = font = new Font(style);
            return font;
        }
    }

    internal sealed class Font
    {
        internal readonly SKFont Skia;
        internal readonly SKPaint Paint;
        internal readonly bool Underline;
        internal readonly float Ascent;
        internal readonly float Descent;

        internal Font(TextStyle style)
        {
            var bold = style.IsBold == true;
            var italic = style.IsItalic == true;
            var fontStyle = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var typeface = Typeface(style, fontStyle);
            Skia = new SKFont(typeface, style.Size ?? 12)
            {
                Embolden = bold && !typeface.IsBold,
                SkewX = italic && !typeface.IsItalic ? -0.2f : 0
            };
            Paint = new SKPaint { Color = (style.TextColor ?? new Color(0xFF000000)).ToSkia(), IsAntialias = true };
            Underline = style.IsUnderline == true;
            Ascent = -Skia.Metrics.Ascent;
            Descent = Skia.Metrics.Descent;
        }

        /// <summary>The family, else its fallbacks, else the system's font for Polish text.</summary>
        private static SKTypeface Typeface(TextStyle style, SKFontStyle fontStyle)
        {
            for (var s = style; s != null; s = s.FallbackStyle)
                if (s.Family != null && SKFontManager.Default.MatchFamily(s.Family, fontStyle) is { } found)
                    return found;
            return SKFontManager.Default.MatchCharacter(null, fontStyle, null, 'ą') ?? SKTypeface.Default;
        }

        internal float Measure(string text) => Skia.MeasureText(text);
    }

    /// <summary>Holds one child; the decorators below derive from it.</summary>
    internal class Slot : Element, IContainer
    {
        internal Element? Child;

        internal override float Measure(Context c, float width) => Child?.Measure(c, width) ?? 0;

        internal override void Draw(Context c, float x, float y, float width, float height) =>
            Child?.Draw(c, x, y, width, height);

        internal override float NaturalWidth(Context c, float width) => Child?.NaturalWidth(c, width) ?? 0;

        internal override IEnumerable<Block> Blocks(Context c, float width) =>
            Child?.Blocks(c, width) ?? Enumerable.Empty<Block>();
    }

    internal sealed class Padding : Slot
    {
        internal float Left, Top, Right, Bottom;

        internal override float Measure(Context c, float width) => Top + Bottom + base.Measure(c, width - Left - Right);

        internal override void Draw(Context c, float x, float y, float width, float height) =>
            base.Draw(c, x + Left, y + Top, width - Left - Right, height - Top - Bottom);

        internal override float NaturalWidth(Context c, float width) =>
            Math.Min(width, base.NaturalWidth(c, width - Left - Right) + Left + Right);

        internal override IEnumerable<Block> Blocks(Context c, float width)
        {
            var inner = base.Blocks(c, width - Left - Right).ToList();
            if (inner.Count == 0)
                yield return new Block(Top + Bottom, (_, _) => { });
            for (var i = 0; i < inner.Count; i++)
            {
                var block = inner[i];
                var top = i == 0 ? Top : 0;
                var bottom = i == inner.Count - 1 ? Bottom : 0;
                yield return block with { Height = block.Height + top + bottom, Draw = (x, y) => block.Draw(x + Left, y + top) };
            }
        }
    }

    /// <summary>Places the child at its natural width: 0.5 centres it, 1 puts it at the right.</summary>
    internal sealed class Align : Slot
    {
        internal float Position;

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            var natural = Math.Min(width, base.NaturalWidth(c, width));
            base.Draw(c, x + (width - natural) * Position, y, natural, height);
        }
    }

    internal sealed class Border : Slot
    {
        internal float Width;
        internal Color Color = new(0xFF000000);

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            base.Draw(c, x, y, width, height);
            using var paint = new SKPaint { Color = Color.ToSkia(), Style = SKPaintStyle.Stroke, StrokeWidth = Width };
            if (Width > 0)
                c.Canvas.DrawRect(x, y, width, height, paint);
        }
    }

    internal sealed class Background : Slot
    {
        internal Color Color;

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            using var paint = new SKPaint { Color = Color.ToSkia() };
            c.Canvas.DrawRect(x, y, width, height, paint);
            base.Draw(c, x, y, width, height);
        }
    }

    /// <summary>Makes the area that the child covers a clickable link.</summary>
    internal sealed class Link : Slot
    {
        internal string Url = "";

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            base.Draw(c, x, y, width, height);
            c.Canvas.DrawUrlAnnotation(SKRect.Create(x, y, NaturalWidth(c, width), Measure(c, width)), Url);
        }
    }

    internal sealed class ImageElement : Element
    {
        private readonly SKImage _image;

        internal ImageElement(byte[] data)
        {
            _image = SKImage.FromEncodedData(data) ?? throw new ArgumentException("The image data cannot be decoded.", nameof(data));
        }

        internal override float Measure(Context c, float width) => width * _image.Height / _image.Width;

        internal override void Draw(Context c, float x, float y, float width, float height) =>
            c.Canvas.DrawImage(_image, SKRect.Create(x, y, width, Measure(c, width)), new SKSamplingOptions(SKFilterMode.Nearest));
    }

    internal sealed class PageBreak : Element
    {
        internal override float Measure(Context c, float width) => 0;

        internal override void Draw(Context c, float x, float y, float width, float height) { }

        internal override IEnumerable<Block> Blocks(Context c, float width)
        {
            yield return new Block(0, (_, _) => { }, PageBreak: true);
        }
    }

    internal sealed class Span
    {
        internal string Text = "";
        /// <summary>Set for the page number and the page count, which are known only when a page is drawn.</summary>
        internal Func<Context, int>? Number;
        internal TextStyle Style = new();
    }

    /// <summary>One line of a paragraph: runs of text in one font each, placed from the left.</summary>
    internal sealed class TextLine
    {
        internal readonly List<(string Text, Font Font, float X)> Runs = new();
        internal float Width, Ascent, Descent;
        internal float Height => Ascent + Descent;

        internal void Fit(Font font)
        {
            Ascent = Math.Max(Ascent, font.Ascent);
            Descent = Math.Max(Descent, font.Descent);
        }

        internal void Add(string text, Font font)
        {
            Fit(font);
            if (Runs.Count > 0 && Runs[^1].Font == font)
                Runs[^1] = (Runs[^1].Text + text, font, Runs[^1].X);
            else
                Runs.Add((text, font, Width));
            Width = Runs[^1].X + font.Measure(Runs[^1].Text);
        }

        internal void TrimEnd()
        {
            if (Runs.Count == 0) return;
            var (text, font, x) = Runs[^1];
            Runs[^1] = (text.TrimEnd(' '), font, x);
            Width = x + font.Measure(Runs[^1].Text);
        }

        internal void Draw(Context c, float x, float y)
        {
            foreach (var (text, font, runX) in Runs)
            {
                // Each run is measured and drawn as plain Skia text, without text shaping, so
                // ligatures and right-to-left scripts are not formed as they would be in QuestPDF,
                // which shapes text before placing it.
                c.Canvas.DrawText(text, x + runX, y + Ascent, font.Skia, font.Paint);
                if (font.Underline)
                {
                    var size = font.Skia.Size;
                    c.Canvas.DrawRect(x + runX, y + Ascent + size * 0.12f, font.Measure(text), Math.Max(0.5f, size * 0.06f), font.Paint);
                }
            }
        }
    }

    internal static class TextLayout
    {
        private static readonly Regex Tokens = new("(\n| +)");

        /// <summary>
        /// Wraps the spans at word boundaries to the width; "\n" starts a new line, and a word wider
        /// than the line is broken between letters.
        /// </summary>
        internal static List<TextLine> Lines(Context c, IEnumerable<Span> spans, float width)
        {
            var lines = new List<TextLine>();
            var line = new TextLine();
            var wrapped = false;
            void NewLine(Font font, bool wrap)
            {
                if (wrap) line.TrimEnd();
                lines.Add(line);
                line = new TextLine();
                line.Fit(font);
                wrapped = wrap;
            }

            foreach (var span in spans)
            {
                var font = c.Font(span.Style);
                line.Fit(font);
                var text = span.Number?.Invoke(c).ToString() ?? span.Text;
                foreach (var token in Tokens.Split(text).Where(t => t.Length > 0))
                {
                    if (token == "\n")
                    {
                        NewLine(font, false);
                        continue;
                    }
                    if (token[0] == ' ')
                    {
                        if (!wrapped || line.Runs.Count > 0)
                            line.Add(token, font);
                        continue;
                    }
                    if (line.Runs.Count > 0 && line.Width + font.Measure(token) > width)
                        NewLine(font, true);
                    var word = token;
                    while (word.Length > 1 && line.Width + font.Measure(word) > width)
                    {
                        var count = 1;
                        while (count < word.Length - 1 && line.Width + font.Measure(word[..(count + 1)]) <= width)
                            count++;
                        line.Add(word[..count], font);
                        word = word[count..];
                        NewLine(font, true);
                    }
                    line.Add(word, font);
                }
            }
            lines.Add(line);
            return lines;
        }
    }
}
