// Stand-in for QuestPDF: settings, licence type, text style, colours and page sizes that
// InvoicePdfGenerator uses. Written from the generator's calls; not QuestPDF's code.
using QuestPDF.Helpers;
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// A document is generated only once the licence type has been declared.
        /// </summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    /// <summary>
    /// Text style: values left unset are taken from the page's default style.
    /// </summary>
    public record TextStyle
    {
        internal string? Family { get; init; }
        internal TextStyle? FallbackStyle { get; init; }
        internal float? Size { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal bool? IsUnderline { get; init; }
        internal Color? TextColor { get; init; }

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle Fallback(Func<TextStyle, TextStyle> handler) => this with { FallbackStyle = handler(new TextStyle()) };
        public TextStyle FontSize(float size) => this with { Size = size };

        internal TextStyle Over(TextStyle defaults) => new()
        {
            Family = Family ?? defaults.Family,
            FallbackStyle = FallbackStyle ?? defaults.FallbackStyle,
            Size = Size ?? defaults.Size,
            IsBold = IsBold ?? defaults.IsBold,
            IsItalic = IsItalic ?? defaults.IsItalic,
            IsUnderline = IsUnderline ?? defaults.IsUnderline,
            TextColor = TextColor ?? defaults.TextColor
        };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>
    /// An ARGB colour, e.g. 0xFF000000 for black.
    /// </summary>
    public readonly record struct Color(uint Argb)
    {
        internal SKColor ToSkia() => new SKColor(Argb);
    }

    public static class Colors
    {
        public static readonly Color White = new(0xFFFFFFFF);

        public static class Grey
        {
            public static readonly Color Lighten1 = new(0xFFBDBDBD);
            public static readonly Color Lighten2 = new(0xFFE0E0E0);
            public static readonly Color Lighten3 = new(0xFFEEEEEE);
        }

        public static class Blue
        {
            public static readonly Color Medium = new(0xFF2196F3);
        }

        public static class Red
        {
            public static readonly Color Medium = new(0xFFF44336);
        }
    }

    /// <summary>
    /// Page size in points (1/72 inch).
    /// </summary>
    public readonly record struct PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f);
    }
}
