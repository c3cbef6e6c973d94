namespace GarteVia.App.Services;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarteVia.App.Views;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;
using Microsoft.Win32;

/// <summary>
/// Renders the picture view to an image and saves or copies it, data straight out of the model.
/// Measuring and rendering the view off-screen reproduces what it shows on screen.
/// </summary>
public sealed class WpfResultPictures : IResultPictures
{
    public Task<string?> SaveAsync(ResultPicture picture, string suggestedName)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            Filter = $"{Loc.T("PNG picture")} (*.png)|*.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // Cancelling the dialog returns null and writes nothing.
        if (dialog.ShowDialog(Application.Current.MainWindow) != true)
            return Task.FromResult<string?>(null);

        File.WriteAllBytes(dialog.FileName, Png(Render(picture)));
        return Task.FromResult<string?>(dialog.FileName);
    }

    public bool Copy(ResultPicture picture)
    {
        var bitmap = Render(picture);

        // Image plus PNG, so paste targets that read either format get the picture.
        var data = new DataObject();
        data.SetImage(bitmap);
        // The PNG is stored as a stream under the format name "PNG".
        data.SetData("PNG", new MemoryStream(Png(bitmap)));
        // Another process may hold the clipboard open and cause a COMException. Up to 5 tries, 50
        // ms apart, block this thread for about 250 ms before returning false.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try { Clipboard.SetDataObject(data, copy: true); return true; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(50); }
        }

        return false;
    }

    /// <summary>The view before it is ever shown, measured at its own fixed size.</summary>
    public static BitmapSource Render(ResultPicture picture)
    {
        var view = new ResultPictureView { DataContext = picture };
        // The size comes from the view's own Width and Height, so the view must set both.
        var size = new Size(view.Width, view.Height);

        view.Measure(size);
        view.Arrange(new Rect(size));
        view.UpdateLayout();

        const double Dpi = 96;
        // At 96 DPI one unit is one pixel, so an 800×450 view gives 800×450 pixels. Fractional
        // sizes are truncated.
        var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, Dpi, Dpi, PixelFormats.Pbgra32);
        bitmap.Render(view);
        // Frozen so the bitmap can be used from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    private static byte[] Png(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
