using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InterviewCopilot.Services;

/// <summary>Screenshots as PNG bytes, and back to pictures for the history and the viewer.</summary>
public static class ScreenshotCodec
{
    /// <summary>PNG keeps screen text sharp, which is what a code review reads.</summary>
    public static byte[] ToPng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The picture at its own size.</summary>
    public static ImageSource Read(string path) => Read(path, 0);

    /// <summary>
    /// The picture decoded <paramref name="width"/> pixels wide (0 for its own width). It is decoded
    /// whole on load and frozen, so the file is not kept open and a worker thread may build it for
    /// the UI thread.
    /// </summary>
    public static ImageSource Read(string path, int width)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
