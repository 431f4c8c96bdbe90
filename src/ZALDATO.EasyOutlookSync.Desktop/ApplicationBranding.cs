using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZALDATO.EasyOutlookSync.Desktop;

public static class ApplicationBranding
{
    /// <summary>
    /// One shared instance for every window. The program art is missing, so this is a blank,
    /// transparent 16×16 placeholder; frozen so any thread may use it.
    /// </summary>
    public static ImageSource Icon { get; } = Blank();

    private static ImageSource Blank()
    {
        var image = BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
        image.Freeze();
        return image;
    }
}
