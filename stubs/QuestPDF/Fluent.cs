// Stand-in for QuestPDF (not served by any registry here): the fluent methods and descriptors the
// report classes call. Each method puts one element of Elements.cs into the slot it is called on
// and returns the slot inside that element.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    private static T Put<T>(IContainer slot, T node) where T : Node
    {
        ((Container)slot).Child = node;
        return node;
    }

    public static void Element(this IContainer slot, Action<IContainer> build) => build(slot);

    public static void Column(this IContainer slot, Action<ColumnDescriptor> build) =>
        build(new ColumnDescriptor(Put(slot, new Column())));

    public static void Row(this IContainer slot, Action<RowDescriptor> build) =>
        build(new RowDescriptor(Put(slot, new Row())));

    public static void Table(this IContainer slot, Action<TableDescriptor> build) =>
        build(new TableDescriptor(Put(slot, new Table())));

    public static TextSpanDescriptor Text(this IContainer slot, string? text)
    {
        var span = new TextSpan { Text = text ?? "" };
        Put(slot, new TextBlock()).Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public static void Text(this IContainer slot, Action<TextDescriptor> build) =>
        build(new TextDescriptor(Put(slot, new TextBlock())));

    public static ImageDescriptor Image(this IContainer slot, byte[] data) =>
        new(Put(slot, new ImageNode(data)));

    public static IContainer Padding(this IContainer slot, float all) => Put(slot, new Padding(all, all, all, all));
    public static IContainer PaddingTop(this IContainer slot, float value) => Put(slot, new Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer slot, float value) => Put(slot, new Padding(0, 0, 0, value));
    public static IContainer PaddingHorizontal(this IContainer slot, float value) => Put(slot, new Padding(value, 0, value, 0));

    public static IContainer Border(this IContainer slot, float width) => Put(slot, new Border { Top = width, Bottom = width, Left = width, Right = width });
    public static IContainer BorderTop(this IContainer slot, float width) => Put(slot, new Border { Top = width });
    public static IContainer BorderBottom(this IContainer slot, float width) => Put(slot, new Border { Bottom = width });

    /// <summary>Colours the border this is called on.</summary>
    public static IContainer BorderColor(this IContainer slot, string color)
    {
        // Called on anything but a border, this stub ignores the colour. QuestPDF itself puts a
        // new border element, which carries the colour, into that slot.
        if (slot is Border border) border.Color = color;
        return slot;
    }

    public static IContainer Background(this IContainer slot, string color) => Put(slot, new Background { Color = color });

    public static IContainer AlignLeft(this IContainer slot) => Put(slot, new Align { H = -1 });
    public static IContainer AlignCenter(this IContainer slot) => Put(slot, new Align { H = 0 });
    public static IContainer AlignRight(this IContainer slot) => Put(slot, new Align { H = 1 });
    public static IContainer AlignMiddle(this IContainer slot) => Put(slot, new Align { V = 0 });
    public static IContainer AlignBottom(this IContainer slot) => Put(slot, new Align { V = 1 });

    public static IContainer Width(this IContainer slot, float value) => Put(slot, new Fixed { W = value });
    public static IContainer Height(this IContainer slot, float value) => Put(slot, new Fixed { H = value });

    /// <summary>Keeps the content whole: it moves to the next page rather than split.</summary>
    public static IContainer ShowEntire(this IContainer slot) => Put(slot, new ShowEntire());

    public static void PageBreak(this IContainer slot) => Put(slot, new PageBreak());

    public static IContainer ColumnSpan(this ITableCellContainer cell, int span)
    {
        ((TableCell)cell).Span = Math.Max(1, span);
        return cell;
    }
}

public sealed class ColumnDescriptor
{
    private readonly Column column;
    internal ColumnDescriptor(Column column) => this.column = column;

    public void Spacing(float value) => column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Container();
        column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    private readonly Row row;
    internal RowDescriptor(Row row) => this.row = row;

    public IContainer RelativeItem(float size = 1) => Add(size, true);
    public IContainer ConstantItem(float size) => Add(size, false);

    private IContainer Add(float size, bool relative)
    {
        var slot = new Container();
        row.Items.Add((size, relative, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    private readonly Table table;
    internal TableDescriptor(Table table) => this.table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> build) =>
        build(new TableColumnsDefinitionDescriptor(table));

    /// <summary>The next cell; cells fill the columns left to right, row by row.</summary>
    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table table;
    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;

    public void ConstantColumn(float width) => table.Columns.Add((width, false));
    public void RelativeColumn(float size = 1) => table.Columns.Add((size, true));
}

public sealed class TextDescriptor
{
    private readonly TextBlock block;
    internal TextDescriptor(TextBlock block) => this.block = block;

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? "" });

    /// <summary>Prints the number of the page it is drawn on.</summary>
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { PageNumber = true });

    private TextSpanDescriptor Add(TextSpan span)
    {
        block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan span;
    internal TextSpanDescriptor(TextSpan span) => this.span = span;

    private TextSpanDescriptor Edit(Func<TextStyle, TextStyle> edit)
    {
        span.Style = edit(span.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => Edit(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => Edit(s => s.FontColor(color));
    public TextSpanDescriptor Bold() => Edit(s => s with { Weight = 700 });
    public TextSpanDescriptor SemiBold() => Edit(s => s with { Weight = 600 });
    public TextSpanDescriptor Italic() => Edit(s => s with { Italic = true });
    /// <summary>Line spacing as a multiple of the font's own line spacing.</summary>
    public TextSpanDescriptor LineHeight(float factor) => Edit(s => s with { Height = factor });
}

public sealed class ImageDescriptor
{
    private readonly ImageNode image;
    internal ImageDescriptor(ImageNode image) => this.image = image;

    private ImageDescriptor Fit(ImageFit fit)
    {
        image.Fit = fit;
        return this;
    }

    public ImageDescriptor FitArea() => Fit(ImageFit.Area);
    public ImageDescriptor FitWidth() => Fit(ImageFit.Width);
    public ImageDescriptor FitHeight() => Fit(ImageFit.Height);
    public ImageDescriptor FitUnproportionally() => Fit(ImageFit.Stretch);
    /// <summary>Embeds the image bytes as given (this stand-in never resamples).</summary>
    public ImageDescriptor UseOriginalImage() => this;
}
