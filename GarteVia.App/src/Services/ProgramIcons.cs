using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarteVia.Platform.Apps;

namespace GarteVia.App.Services;

/// <summary>
/// Installed-program icons for the Software upgrades rows.
///
/// The extraction runs on a background STA thread and is converted to a frozen WPF image there,
/// so the rows only ever wait on a frozen source. Results, failures included, are cached per
/// (source, size).
/// </summary>
internal static class ProgramIcons
{
    /// <summary>
    /// Keyed after clamping, so 8 and 16 share one entry; a null result is cached too, so a failed
    /// source is never read again.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Source, int Size), Task<ImageSource?>> Cache = new();

    /// <summary>
    /// One-at-a-time work queue for the worker thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    private static readonly Lazy<Thread> Worker = new(StartWorker);

    /// <summary>
    /// Starts the single worker that reads icons one at a time.
    /// </summary>
    private static Thread StartWorker()
    {
        // One STA thread handles every read, so icon extraction never runs in parallel.
        Thread worker = new(() =>
        {
            foreach (Action work in Work.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // one bad entry can't take the rest of the queue with it
                }
            }
        })
        {
            // A background thread, so the never-ending queue loop doesn't keep the process alive
            // at exit.
            IsBackground = true,
            Name = "Program icons",
            Priority = ThreadPriority.BelowNormal,
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();

        return worker;
    }

    /// <summary>
    /// The icon at the given size in pixels; null when the source has no usable icon.
    /// </summary>
    public static Task<ImageSource?> GetAsync(string source, int sizePx)
    {
        ArgumentNullException.ThrowIfNull(source);
        sizePx = Math.Clamp(sizePx, 16, 256);
        // GetOrAdd can run the factory more than once under a race; only one task is stored, but
        // an extra read may be queued.
        return Cache.GetOrAdd((source, sizePx), key =>
        {
            // the queue buffers whatever gets here before the thread is up
            _ = Worker.Value;
            TaskCompletionSource<ImageSource?> done =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            Work.Add(() =>
            {
                ImageSource? image = null;
                try
                {
                    image = ToImage(ProgramIconReader.Read(key.Source, key.Size));
                }
                finally
                {
                    // Set in finally so callers always complete, with null when reading or
                    // conversion throws.
                    done.TrySetResult(image);
                }
            });

            return done.Task;
        });
    }

    /// <summary>
    /// Wraps the premultiplied BGRA pixels in a frozen bitmap.
    /// </summary>
    private static ImageSource? ToImage(IconPixels? icon)
    {
        if (icon == null)
        {
            return null;
        }

        BitmapSource image = BitmapSource.Create(icon.Width, icon.Height, 96, 96,
            PixelFormats.Pbgra32, null, icon.Pbgra, icon.Width * 4);
        // Frozen, so the UI thread can use an image created on the worker thread.
        image.Freeze();

        return image;
    }
}
