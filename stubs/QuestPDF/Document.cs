// Stand-in for QuestPDF (not served by any registry here): the document, page and settings types
// the report classes call. Pages are laid out by the element tree in Elements.cs and drawn into a
// PDF through SkiaSharp's SKDocument.CreatePdf.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Must be set before a document is generated.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum ImageCompressionQuality { High, Best }

    public sealed class DocumentSettings
    {
        public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
        public int ImageRasterDpi { get; set; } = 72;
    }

    /// <summary>Page size in points (1/72 inch).</summary>
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
        public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
    }

    /// <summary>A text style; unset parts come from the page's default style.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal string? Color { get; init; }
        internal int? Weight { get; init; }
        internal bool? Italic { get; init; }
        internal float? Height { get; init; }

        internal static readonly TextStyle Default = new()
            { Size = 12, Color = "#000000", Weight = 400, Italic = false, Height = 1 };

        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle under) => new()
        {
            Size = Size ?? under.Size, Family = Family ?? under.Family, Color = Color ?? under.Color,
            Weight = Weight ?? under.Weight, Italic = Italic ?? under.Italic, Height = Height ?? under.Height,
        };
    }

    /// <summary>A slot that holds one element; the fluent methods fill it.</summary>
    public interface IContainer { }

    /// <summary>A table cell's slot; ColumnSpan widens it.</summary>
    public interface ITableCellContainer : IContainer { }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}

namespace QuestPDF.Fluent
{
    public sealed class DocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
        public void Page(Action<PageDescriptor> build)
        {
            var page = new PageDescriptor();
            build(page);
            Pages.Add(page);
        }
    }

    public sealed class Document
    {
        private readonly DocumentContainer container = new();
        private DocumentSettings settings = new();

        public static Document Create(Action<DocumentContainer> build)
        {
            var doc = new Document();
            build(doc.container);
            return doc;
        }

        public Document WithSettings(DocumentSettings value)
        {
            settings = value;
            return this;
        }

        public void GeneratePdf(string path)
        {
            if (Settings.License is null)
                throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
            using var file = File.Create(path);
            var meta = SKDocumentPdfMetadata.Default;
            meta.RasterDpi = settings.ImageRasterDpi;
            // 101 is lossless in Skia's PDF backend.
            meta.EncodingQuality = settings.ImageCompressionQuality == ImageCompressionQuality.Best ? 101 : 90;
            using var pdf = SKDocument.CreatePdf(file, meta);
            int number = 0;
            foreach (var page in container.Pages)
                number = page.Render(pdf, number);
            pdf.Close();
        }
    }

    public sealed class PageDescriptor
    {
        private PageSize size = Helpers.PageSizes.A4;
        private float top, left, right, bottom;
        private TextStyle style = new();
        private readonly Container header = new(), footer = new(), content = new();

        public void Size(PageSize value) => size = value;
        public void Margin(float value) => top = left = right = bottom = value;
        public void MarginTop(float value) => top = value;
        public void MarginLeft(float value) => left = value;
        public void MarginRight(float value) => right = value;
        public void MarginBottom(float value) => bottom = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> edit) => style = edit(style);
        public IContainer Header() => header;
        public IContainer Footer() => footer;
        public IContainer Content() => content;

        /// <summary>Draws this page template onto as many pages as its content needs; returns the last page number.</summary>
        internal int Render(SKDocument pdf, int number)
        {
            float w = size.Width - left - right, h = size.Height - top - bottom;
            Layout.Style = style.Over(TextStyle.Default);
            Node? rest = content;
            while (rest != null)
            {
                Layout.Page = ++number;
                float hh = header.Measure(w, h).Height, fh = footer.Measure(w, h).Height;
                float ch = Math.Max(0, h - hh - fh);
                // Forced: the first item of a page is placed even when it is taller than the page.
                var (head, next) = rest.Split(w, ch, true);
                var canvas = pdf.BeginPage(size.Width, size.Height);
                header.Draw(canvas, SKRect.Create(left, top, w, hh));
                head?.Draw(canvas, SKRect.Create(left, top + hh, w, ch));
                footer.Draw(canvas, SKRect.Create(left, top + h - fh, w, fh));
                pdf.EndPage();
                rest = head == null ? null : next;
            }
            return number;
        }
    }
}
