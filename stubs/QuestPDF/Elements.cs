// Stand-in for QuestPDF (not served by any registry here): the element tree behind the fluent
// methods. Two passes: Measure gives an element's size in the space offered, Draw paints it into
// the rectangle its parent gives it. Split cuts content at a page end: columns between items,
// tables between rows; anything else moves whole to the next page.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>State of the page being laid out.</summary>
internal static class Layout
{
    [ThreadStatic] public static TextStyle? Style;
    [ThreadStatic] public static int Page;
    /// <summary>Text lines' alignment (0 left, 1 centre, 2 right), set by the nearest Align around them.</summary>
    [ThreadStatic] public static int TextAlign;
    public const float Eps = 0.01f;
}

public abstract class Node
{
    internal abstract SKSize Measure(float w, float h);
    internal abstract void Draw(SKCanvas canvas, SKRect r);

    /// <summary>
    /// The part that fits in w × h and the rest for the next page (either may be null). With force
    /// (top of a fresh page) something is always placed.
    /// </summary>
    internal virtual (Node? Head, Node? Next) Split(float w, float h, bool force) =>
        force || Measure(w, h).Height <= h + Layout.Eps ? (this, null) : (null, this);
}

/// <summary>A slot holding one child; the base of every single-child element.</summary>
internal class Container : Node, IContainer
{
    public Node? Child;
    protected virtual bool Splits => true;
    protected virtual SKRect Inner(SKRect r) => r;

    internal override SKSize Measure(float w, float h)
    {
        var inner = Inner(SKRect.Create(0, 0, w, h));
        var s = Child?.Measure(inner.Width, inner.Height) ?? SKSize.Empty;
        return new(s.Width + w - inner.Width, s.Height + h - inner.Height);
    }

    internal override void Draw(SKCanvas canvas, SKRect r) => Child?.Draw(canvas, Inner(r));

    internal override (Node?, Node?) Split(float w, float h, bool force)
    {
        if (Child == null || !Splits || Measure(w, h).Height <= h + Layout.Eps)
            return base.Split(w, h, force);
        var inner = Inner(SKRect.Create(0, 0, w, h));
        var (a, b) = Child.Split(inner.Width, inner.Height, force);
        return (a == null ? null : With(a), b == null ? null : With(b));
    }

    private Container With(Node child)
    {
        var copy = (Container)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Container
{
    protected override SKRect Inner(SKRect r) =>
        new(r.Left + left, r.Top + top, Math.Max(r.Left + left, r.Right - right), Math.Max(r.Top + top, r.Bottom - bottom));
}

internal sealed class Background : Container
{
    public string Color = "#FFFFFF";

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(Color), IsAntialias = true };
        canvas.DrawRect(r, paint);
        base.Draw(canvas, r);
    }
}

/// <summary>Lines centred on the edges of the whole rectangle; they take no layout space.</summary>
internal sealed class Border : Container
{
    public float Top, Bottom, Left, Right;
    public string Color = "#000000";

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        base.Draw(canvas, r);
        using var paint = new SKPaint { Color = SKColor.Parse(Color), IsAntialias = true };
        float l = Left / 2, t = Top / 2, ri = Right / 2, b = Bottom / 2;
        if (Top > 0) canvas.DrawRect(new SKRect(r.Left - l, r.Top - t, r.Right + ri, r.Top + t), paint);
        if (Bottom > 0) canvas.DrawRect(new SKRect(r.Left - l, r.Bottom - b, r.Right + ri, r.Bottom + b), paint);
        if (Left > 0) canvas.DrawRect(new SKRect(r.Left - l, r.Top - t, r.Left + l, r.Bottom + b), paint);
        if (Right > 0) canvas.DrawRect(new SKRect(r.Right - ri, r.Top - t, r.Right + ri, r.Bottom + b), paint);
    }
}

/// <summary>
/// Places the child at its own size: H/V -1 start, 0 centre, 1 end; null fills that way. Lines of
/// text inside follow H.
/// </summary>
internal sealed class Align : Container
{
    public int? H, V;
    protected override bool Splits => false;

    internal override SKSize Measure(float w, float h) => Child?.Measure(w, h) ?? SKSize.Empty;

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        if (Child == null) return;
        var s = Child.Measure(r.Width, r.Height);
        float w = H == null ? r.Width : Math.Min(s.Width, r.Width);
        float h = V == null ? r.Height : Math.Min(s.Height, r.Height);
        float x = r.Left + (H is int hx ? (r.Width - w) * (hx + 1) / 2 : 0);
        float y = r.Top + (V is int vy ? (r.Height - h) * (vy + 1) / 2 : 0);
        int outer = Layout.TextAlign;
        Layout.TextAlign = H + 1 ?? outer;
        Child.Draw(canvas, SKRect.Create(x, y, w, h));
        Layout.TextAlign = outer;
    }
}

/// <summary>A fixed width and/or height.</summary>
internal sealed class Fixed : Container
{
    public float? W, H;
    protected override bool Splits => false;

    internal override SKSize Measure(float w, float h)
    {
        var s = Child?.Measure(W ?? w, H ?? h) ?? SKSize.Empty;
        return new(W ?? s.Width, H ?? s.Height);
    }

    internal override void Draw(SKCanvas canvas, SKRect r) =>
        Child?.Draw(canvas, SKRect.Create(r.Left, r.Top, W ?? r.Width, H ?? r.Height));
}

internal sealed class ShowEntire : Container
{
    /// <summary>
    /// This stub only turns off splitting, so the content moves whole to the next page. On a fresh
    /// page it is placed even when taller than the page, whereas QuestPDF throws a layout exception
    /// when ShowEntire content cannot fit on an empty page.
    /// </summary>
    protected override bool Splits => false;
}

internal sealed class PageBreak : Node
{
    internal override SKSize Measure(float w, float h) => SKSize.Empty;
    internal override void Draw(SKCanvas canvas, SKRect r) { }
}

internal sealed class Column : Node
{
    public float Spacing;
    public List<Container> Items = new();

    private static bool IsBreak(Container item) => item.Child is PageBreak;

    /// <summary>Each drawn item with its top and height.</summary>
    private IEnumerable<(Container Item, float Y, float H)> Place(float w, float h)
    {
        float y = 0;
        bool first = true;
        foreach (var item in Items.Where(i => !IsBreak(i)))
        {
            if (!first) y += Spacing;
            var ih = item.Measure(w, Math.Max(0, h - y)).Height;
            yield return (item, y, ih);
            y += ih;
            first = false;
        }
    }

    internal override SKSize Measure(float w, float h)
    {
        float width = 0, height = 0;
        foreach (var (item, y, ih) in Place(w, h))
        {
            width = Math.Max(width, item.Measure(w, ih).Width);
            height = y + ih;
        }
        return new(width, height);
    }

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        foreach (var (item, y, ih) in Place(r.Width, r.Height))
            item.Draw(canvas, SKRect.Create(r.Left, r.Top + y, r.Width, ih));
    }

    internal override (Node?, Node?) Split(float w, float h, bool force)
    {
        var head = new List<Container>();
        float y = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (IsBreak(item))
            {
                // A break at the top of a page does nothing.
                if (head.Count == 0) continue;
                return (Part(head), Part(Items.Skip(i + 1)));
            }
            float gap = head.Count > 0 ? Spacing : 0;
            float room = h - y - gap;
            float ih = item.Measure(w, Math.Max(0, room)).Height;
            if (ih <= room + Layout.Eps)
            {
                head.Add(item);
                y += gap + ih;
                continue;
            }
            var (a, b) = item.Split(w, Math.Max(0, room), force && head.Count == 0);
            if (a != null) head.Add((Container)a);
            var rest = (b == null ? [] : new[] { (Container)b }).Concat(Items.Skip(i + 1));
            return (Part(head), Part(rest));
        }
        return (Part(head), null);
    }

    /// <summary>A column of some of the items; null when there are none, so no blank page follows.</summary>
    private Column? Part(IEnumerable<Container> items)
    {
        var list = items.ToList();
        return list.Count == 0 ? null : new() { Spacing = Spacing, Items = list };
    }
}

internal sealed class Row : Node
{
    public List<(float Size, bool Relative, Container Slot)> Items = new();

    private float[] Widths(float w)
    {
        float fixedW = Items.Where(i => !i.Relative).Sum(i => i.Size);
        float parts = Items.Where(i => i.Relative).Sum(i => i.Size);
        float unit = parts > 0 ? Math.Max(0, w - fixedW) / parts : 0;
        return Items.Select(i => i.Relative ? i.Size * unit : i.Size).ToArray();
    }

    internal override SKSize Measure(float w, float h)
    {
        var widths = Widths(w);
        float height = Items.Select((i, k) => i.Slot.Measure(widths[k], h).Height).DefaultIfEmpty(0).Max();
        return new(Items.Any(i => i.Relative) ? w : widths.Sum(), height);
    }

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        var widths = Widths(r.Width);
        float x = r.Left;
        for (int k = 0; k < Items.Count; k++)
        {
            Items[k].Slot.Draw(canvas, SKRect.Create(x, r.Top, widths[k], r.Height));
            x += widths[k];
        }
    }
}

internal sealed class TableCell : Container, ITableCellContainer
{
    public int Span = 1;
}

internal sealed class Table : Node
{
    public List<(float Size, bool Relative)> Columns = new();
    public List<TableCell> Cells = new();

    private float[] Widths(float w)
    {
        float fixedW = Columns.Where(c => !c.Relative).Sum(c => c.Size);
        float parts = Columns.Where(c => c.Relative).Sum(c => c.Size);
        float unit = parts > 0 ? Math.Max(0, w - fixedW) / parts : 0;
        return Columns.Select(c => c.Relative ? c.Size * unit : c.Size).ToArray();
    }

    /// <summary>Cells fill the columns left to right; a cell that does not fit the row starts the next.</summary>
    private List<List<(TableCell Cell, int Col, int Span)>> Rows()
    {
        var rows = new List<List<(TableCell, int, int)>>();
        int n = Math.Max(1, Columns.Count), col = n;
        foreach (var cell in Cells)
        {
            int span = Math.Min(cell.Span, n);
            if (col + span > n)
            {
                rows.Add(new());
                col = 0;
            }
            rows[^1].Add((cell, col, span));
            col += span;
        }
        return rows;
    }

    private static float RowHeight(List<(TableCell Cell, int Col, int Span)> row, float[] widths, float h) =>
        row.Max(c => c.Cell.Measure(widths.Skip(c.Col).Take(c.Span).Sum(), h).Height);

    internal override SKSize Measure(float w, float h)
    {
        var widths = Widths(w);
        return new(w, Rows().Sum(row => RowHeight(row, widths, h)));
    }

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        var widths = Widths(r.Width);
        float y = r.Top;
        foreach (var row in Rows())
        {
            float rh = RowHeight(row, widths, r.Height);
            // Each cell gets its whole cell: all spanned columns and the full row height.
            foreach (var (cell, col, span) in row)
                cell.Draw(canvas, SKRect.Create(r.Left + widths.Take(col).Sum(), y, widths.Skip(col).Take(span).Sum(), rh));
            y += rh;
        }
    }

    internal override (Node?, Node?) Split(float w, float h, bool force)
    {
        var widths = Widths(w);
        var rows = Rows();
        float y = 0;
        int fit = 0;
        while (fit < rows.Count && y + RowHeight(rows[fit], widths, h) <= h + Layout.Eps)
            y += RowHeight(rows[fit++], widths, h);
        if (fit == rows.Count) return (this, null);
        // A first row taller than the whole content area is placed whole here and overflows the
        // page. QuestPDF instead splits that row's content across pages, or throws a layout
        // exception for content that cannot fit on an empty page.
        if (fit == 0 && force) fit = 1;
        if (fit == 0) return (null, this);
        return (Part(rows.Take(fit)), Part(rows.Skip(fit)));
    }

    private Table Part(IEnumerable<List<(TableCell Cell, int Col, int Span)>> rows) =>
        new() { Columns = Columns, Cells = rows.SelectMany(r => r.Select(c => c.Cell)).ToList() };
}

internal enum ImageFit { Width, Height, Area, Stretch }

internal sealed class ImageNode(byte[] data) : Node
{
    public ImageFit Fit = ImageFit.Width;
    /// <summary>
    /// In this stub, empty data gives no image, so the image measures as zero size and draws
    /// nothing. QuestPDF throws when image data cannot be decoded.
    /// </summary>
    private readonly SKImage? image = data.Length == 0 ? null : SKImage.FromEncodedData(data);

    private SKSize Size(float w, float h)
    {
        if (image == null) return SKSize.Empty;
        float aspect = (float)image.Width / image.Height;
        return Fit switch
        {
            ImageFit.Stretch => new(w, h),
            // By height, but never wider than the box.
            ImageFit.Height => new(Math.Min(h * aspect, w), Math.Min(h * aspect, w) / aspect),
            ImageFit.Area => w / h > aspect ? new(h * aspect, h) : new(w, w / aspect),
            _ => new(w, w / aspect),
        };
    }

    internal override SKSize Measure(float w, float h) => Size(w, h);

    internal override void Draw(SKCanvas canvas, SKRect r)
    {
        if (image == null) return;
        var s = Size(r.Width, r.Height);
        canvas.DrawImage(image, SKRect.Create(r.Left, r.Top, s.Width, s.Height), new SKSamplingOptions(SKFilterMode.Linear));
    }
}
