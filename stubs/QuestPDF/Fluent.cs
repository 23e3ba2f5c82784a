// Stand-in for QuestPDF: the fluent API that InvoicePdfGenerator calls, building elements for
// Layout.cs and writing the PDF through SkiaSharp. Written from the generator's calls; not
// QuestPDF's code.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        public void GeneratePdf(string filePath)
        {
            if (Settings.License == null)
                throw new InvalidOperationException("Declare the licence type in QuestPDF.Settings.License before generating a document.");

            var context = new Context();
            var pages = _pages.SelectMany(page => page.Paginate(context).Select(blocks => (page, blocks))).ToList();
            context.TotalPages = pages.Count;

            using var document = SKDocument.CreatePdf(filePath);
            foreach (var (page, blocks) in pages)
            {
                context.Page++;
                context.Canvas = document.BeginPage(page.PageSize.Width, page.PageSize.Height);
                page.Render(context, blocks);
                document.EndPage();
            }
            document.Close();
        }
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        private float _margin;
        private TextStyle _style = new();
        private readonly Slot _content = new();
        private readonly Slot _footer = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value) => _margin = value;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(new TextStyle());

        public IContainer Content() => _content;

        public IContainer Footer() => _footer;

        private float Width => PageSize.Width - 2 * _margin;

        /// <summary>
        /// Places the content's blocks top to bottom above the footer, starting a new page where a
        /// block does not fit or a page break stands.
        /// </summary>
        internal List<List<(Block Block, float Y)>> Paginate(Context c)
        {
            c.DefaultStyle = _style;
            var available = PageSize.Height - 2 * _margin - _footer.Measure(c, Width);
            var pages = new List<List<(Block, float)>>();
            var page = new List<(Block, float)>();
            float y = 0;
            foreach (var block in _content.Blocks(c, Width))
            {
                // A block taller than the space on an empty page is still placed there and extends
                // past the area kept above the footer, whereas QuestPDF stops with a layout
                // exception when content cannot fit even on a new page.
                if (page.Count > 0 && (block.PageBreak || y + block.Height > available))
                {
                    pages.Add(page);
                    page = new List<(Block, float)>();
                    y = 0;
                }
                if (block.PageBreak) continue;
                page.Add((block, y));
                y += block.Height;
            }
            pages.Add(page);
            return pages;
        }

        internal void Render(Context c, List<(Block Block, float Y)> blocks)
        {
            c.DefaultStyle = _style;
            foreach (var (block, y) in blocks)
                block.Draw(_margin, _margin + y);
            var footerHeight = _footer.Measure(c, Width);
            _footer.Draw(c, _margin, PageSize.Height - _margin - footerHeight, Width, footerHeight);
        }
    }

    /// <summary>Items stacked top to bottom; a page may end between them.</summary>
    public class ColumnDescriptor : Element
    {
        private readonly List<Slot> _items = new();

        public IContainer Item()
        {
            var item = new Slot();
            _items.Add(item);
            return item;
        }

        internal override float Measure(Context c, float width) => _items.Sum(i => i.Measure(c, width));

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            foreach (var item in _items)
            {
                var itemHeight = item.Measure(c, width);
                item.Draw(c, x, y, width, itemHeight);
                y += itemHeight;
            }
        }

        internal override float NaturalWidth(Context c, float width) =>
            _items.Select(i => i.NaturalWidth(c, width)).DefaultIfEmpty(0).Max();

        internal override IEnumerable<Block> Blocks(Context c, float width) => _items.SelectMany(i => i.Blocks(c, width));
    }

    /// <summary>Items side by side: constant widths first, the rest shared by relative weight.</summary>
    public class RowDescriptor : Element
    {
        private readonly List<(Slot Slot, float Size, bool Constant)> _items = new();

        public IContainer RelativeItem(float size = 1) => Add(size, false);

        public IContainer ConstantItem(float size) => Add(size, true);

        private IContainer Add(float size, bool constant)
        {
            var item = new Slot();
            _items.Add((item, size, constant));
            return item;
        }

        private float[] ItemWidths(float width) => Widths(_items.Select(i => (i.Size, i.Constant)).ToList(), width);

        internal override float Measure(Context c, float width)
        {
            var widths = ItemWidths(width);
            return _items.Select((i, n) => i.Slot.Measure(c, widths[n])).DefaultIfEmpty(0).Max();
        }

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            var widths = ItemWidths(width);
            for (var n = 0; n < _items.Count; n++)
            {
                _items[n].Slot.Draw(c, x, y, widths[n], height);
                x += widths[n];
            }
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float Size, bool Constant)> Columns = new();

        public void ConstantColumn(float width) => Columns.Add((width, true));

        public void RelativeColumn(float width = 1) => Columns.Add((width, false));
    }

    public class TableCellDescriptor
    {
        internal readonly List<Slot> Cells = new();

        public IContainer Cell()
        {
            var cell = new Slot();
            Cells.Add(cell);
            return cell;
        }
    }

    /// <summary>
    /// Header cells, then cells, fill the columns left to right; a row is as tall as its tallest
    /// cell, and a page may end between rows.
    /// </summary>
    public class TableDescriptor : Element
    {
        private readonly TableColumnsDefinitionDescriptor _columns = new();
        private readonly TableCellDescriptor _header = new();
        private readonly TableCellDescriptor _body = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);

        public void Header(Action<TableCellDescriptor> handler) => handler(_header);

        public IContainer Cell() => _body.Cell();

        internal override float Measure(Context c, float width) => Blocks(c, width).Sum(b => b.Height);

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            foreach (var block in Blocks(c, width))
            {
                block.Draw(x, y);
                y += block.Height;
            }
        }

        internal override IEnumerable<Block> Blocks(Context c, float width)
        {
            var widths = Widths(_columns.Columns, width);
            if (widths.Length == 0) yield break;
            // Header cells are laid out once as the table's first rows, so they appear only on the
            // page where the table starts, unlike QuestPDF, which repeats a table's header on each
            // page the table spans.
            foreach (var row in _header.Cells.Concat(_body.Cells).Chunk(widths.Length))
            {
                var height = row.Select((cell, n) => cell.Measure(c, widths[n])).Max();
                yield return new Block(height, (x, y) =>
                {
                    for (var n = 0; n < row.Length; n++)
                    {
                        row[n].Draw(c, x, y, widths[n], height);
                        x += widths[n];
                    }
                });
            }
        }
    }

    /// <summary>A paragraph of spans, wrapped to the width it has; a page may end between lines.</summary>
    public class TextDescriptor : Element
    {
        private readonly List<Span> _spans = new();

        public TextSpanDescriptor Span(string text) => Add(new Span { Text = text });

        public TextSpanDescriptor CurrentPageNumber() => Add(new Span { Number = c => c.Page });

        public TextSpanDescriptor TotalPages() => Add(new Span { Number = c => c.TotalPages });

        private TextSpanDescriptor Add(Span span)
        {
            _spans.Add(span);
            return new TextSpanDescriptor(span);
        }

        internal override float Measure(Context c, float width) => TextLayout.Lines(c, _spans, width).Sum(l => l.Height);

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            foreach (var line in TextLayout.Lines(c, _spans, width))
            {
                line.Draw(c, x, y);
                y += line.Height;
            }
        }

        // A little over the widest line, so that wrapping again at this width gives the same lines.
        internal override float NaturalWidth(Context c, float width) =>
            Math.Min(width, TextLayout.Lines(c, _spans, width).Max(l => l.Width) + 0.01f);

        internal override IEnumerable<Block> Blocks(Context c, float width) =>
            TextLayout.Lines(c, _spans, width).Select(line => new Block(line.Height, (x, y) => line.Draw(c, x, y)));
    }

    public class TextSpanDescriptor
    {
        private readonly Span _span;

        internal TextSpanDescriptor(Span span) => _span = span;

        private TextSpanDescriptor Style(Func<TextStyle, TextStyle> change)
        {
            _span.Style = change(_span.Style);
            return this;
        }

        public TextSpanDescriptor FontSize(float size) => Style(s => s.FontSize(size));

        public TextSpanDescriptor Bold() => Style(s => s with { IsBold = true });

        public TextSpanDescriptor Italic() => Style(s => s with { IsItalic = true });

        public TextSpanDescriptor Underline() => Style(s => s with { IsUnderline = true });

        public TextSpanDescriptor FontColor(Color color) => Style(s => s with { TextColor = color });
    }

    public class LineDescriptor : Element
    {
        private readonly float _thickness;
        private Color _color = new(0xFF000000);

        internal LineDescriptor(float thickness) => _thickness = thickness;

        public LineDescriptor LineColor(Color color)
        {
            _color = color;
            return this;
        }

        internal override float Measure(Context c, float width) => _thickness;

        internal override void Draw(Context c, float x, float y, float width, float height)
        {
            using var paint = new SKPaint { Color = _color.ToSkia() };
            c.Canvas.DrawRect(x, y, width, _thickness, paint);
        }
    }

    public static class ContainerExtensions
    {
        /// <summary>
        /// A second call on the same container silently replaces its child in this stub, whereas
        /// QuestPDF throws when more than one child is assigned to a single-child container.
        /// </summary>
        private static T Set<T>(IContainer container, T element) where T : Element
        {
            ((Slot)container).Child = element;
            return element;
        }

        public static IContainer Padding(this IContainer container, float value) =>
            Set(container, new Padding { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer PaddingTop(this IContainer container, float value) => Set(container, new Padding { Top = value });

        public static IContainer PaddingLeft(this IContainer container, float value) => Set(container, new Padding { Left = value });

        public static IContainer PaddingVertical(this IContainer container, float value) =>
            Set(container, new Padding { Top = value, Bottom = value });

        public static IContainer AlignRight(this IContainer container) => Set(container, new Align { Position = 1 });

        public static IContainer AlignCenter(this IContainer container) => Set(container, new Align { Position = 0.5f });

        public static IContainer Border(this IContainer container, float width) => Set(container, new Border { Width = width });

        public static IContainer BorderColor(this IContainer container, Color color)
        {
            var border = container as Border ?? Set(container, new Border());
            border.Color = color;
            return border;
        }

        public static IContainer Background(this IContainer container, Color color) => Set(container, new Background { Color = color });

        public static IContainer Hyperlink(this IContainer container, string url) => Set(container, new Link { Url = url });

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
            Set(container, new LineDescriptor(thickness));

        public static void Image(this IContainer container, byte[] imageData) => Set(container, new ImageElement(imageData));

        public static void PageBreak(this IContainer container) => Set(container, new PageBreak());

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
            handler(Set(container, new ColumnDescriptor()));

        public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(Set(container, new RowDescriptor()));

        public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
            handler(Set(container, new TableDescriptor()));

        public static TextSpanDescriptor Text(this IContainer container, string text) => Set(container, new TextDescriptor()).Span(text);

        public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(Set(container, new TextDescriptor()));
    }
}
