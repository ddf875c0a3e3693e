// Stand-in for ScottPlot.WPF's WpfPlot, which no registry here serves (see README). It holds a
// ScottPlot Plot and shows it as a bitmap rendered at the control's own size; it has no mouse
// pan or zoom of its own, so UserInputProcessor only records whether input is wanted.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : ContentControl
{
    private readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.Fill };

    public WpfPlot()
    {
        Content = _image;
        ClipToBounds = true;
        SizeChanged += (_, _) => Refresh();
    }

    public Plot Plot { get; } = new();

    public PlotInput UserInputProcessor { get; } = new();

    /// <summary>Renders the plot at the control's current size into the bitmap it shows.</summary>
    public void Refresh()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width < 1 || height < 1) return;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }
}

public sealed class PlotInput
{
    public bool IsEnabled { get; set; } = true;
}
