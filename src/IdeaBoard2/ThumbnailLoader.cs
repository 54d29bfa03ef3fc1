/*
 * Produces a thumbnail image for a file path without blocking the caller. Each request runs on its
 * own background STA thread, which first tries to decode image files directly with GDI+ and
 * otherwise asks the Windows shell for a thumbnail through COM. Shell results arrive as GDI bitmap
 * handles, which are copied into managed bitmaps, checked for usable alpha and then freed. The
 * exception types caught in the worker are reported and give a null result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Planning;
using Resources;

#nullable disable
namespace IdeaBoard2
{
  internal static class ThumbnailLoader
  {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string p0, IntPtr p1, ref Guid p2, [MarshalAs(UnmanagedType.Interface)] out ThumbnailLoader.IShellItemImage fabrique);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr p0);

    /// <summary>
    /// The returned task completes with null when the file is missing or no thumbnail can be made.
    /// The STA apartment is set before Start because the shell COM calls run on this thread.
    /// </summary>
    public static Task<Image> CreateThumbnailAsync(string path, int size)
    {
      ThumbnailLoader.LoadJob job = new ThumbnailLoader.LoadJob();
      job.chemin = path;
      job.taille = size;
      job.Completion = new TaskCompletionSource<Image>();
      Thread thread = new Thread(new ThreadStart(job.Run));
      thread.IsBackground = true;
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return job.Completion.Task;
    }

    /// <summary>
    /// The size argument only affects the shell path. Directly decoded images are instead capped at
    /// 1600 pixels on their longer side.
    /// </summary>
    private static Image LoadThumbnail(string path, int size)
    {
      if (!File.Exists(path))
        return null;
      // Files ending with the resource-provided suffix skip direct decoding and go straight to the
      // shell.
      if (AttachmentHelper.IsImageFile(path) && !path.EndsWith(StringResources.aEM(), StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(path));
          Image image = Image.FromStream(memoryStream);
          // Animated images are returned unscaled and their stream is left open, since GDI+ keeps
          // reading frames from it.
          if (ImageAnimator.CanAnimate(image))
            return image;
          using (memoryStream)
          {
            using (image)
            {
              // For a 3200x1000 image the scale is 0.5, giving 1600x500. Smaller images keep a
              // scale of 1.0, and each side is kept at least 1 pixel.
              double scale = Math.Min(1.0, 1600.0 / Math.Max(image.Width, image.Height));
              return new Bitmap(image, Math.Max(1, (int) (image.Width * scale)), Math.Max(1, (int) (image.Height * scale)));
            }
          }
        }
        catch (ArgumentException)
        {
        }
      }
      return ThumbnailLoader.LoadShellThumbnail(path, size);
    }

    private static Image LoadShellThumbnail(string path, int size)
    {
      Guid guid = typeof (ThumbnailLoader.IShellItemImage).GUID;
      ThumbnailLoader.IShellItemImage fabrique;
      if (ThumbnailLoader.SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out fabrique) != 0 || fabrique == null)
        return null;
      try
      {
        // Two flag values are tried in order with a square size-by-size request. The first call
        // that succeeds with a non-zero handle wins.
        foreach (int num in new int[2]{ 9, 1 })
        {
          ThumbnailLoader.ThumbnailSize thumbnailSize = new ThumbnailLoader.ThumbnailSize();
          thumbnailSize.Largeur = size;
          thumbnailSize.Hauteur = size;
          IntPtr p2;
          if (fabrique.GetThumbnail(thumbnailSize, num, out p2) == 0 && p2 != IntPtr.Zero)
          {
            try
            {
              return ThumbnailLoader.ConvertHBitmap(p2);
            }
            finally
            {
              // The GDI handle is freed even if conversion throws.
              ThumbnailLoader.DeleteObject(p2);
            }
          }
        }
        return null;
      }
      finally
      {
        // Released on every exit path, including the return from inside the loop.
        Marshal.ReleaseComObject(fabrique);
      }
    }

    /// <summary>
    /// FromHbitmap drops alpha, so for 32-bit handles the raw bits are reread as premultiplied ARGB
    /// and copied before the lock is released.
    /// </summary>
    private static Bitmap ConvertHBitmap(IntPtr handle)
    {
      using (Bitmap bitmap1 = Image.FromHbitmap(handle))
      {
        if (Image.GetPixelFormatSize(bitmap1.PixelFormat) < 32)
          return new Bitmap(bitmap1);
        Bitmap bitmap2;
        BitmapData data = bitmap1.LockBits(new Rectangle(0, 0, bitmap1.Width, bitmap1.Height), ImageLockMode.ReadOnly, bitmap1.PixelFormat);
        try
        {
          using (Bitmap bitmap3 = new Bitmap(bitmap1.Width, bitmap1.Height, data.Stride, PixelFormat.Format32bppPArgb, data.Scan0))
            bitmap2 = new Bitmap(bitmap3);
        }
        finally
        {
          bitmap1.UnlockBits(data);
        }
        bool flag = false;
        // Samples a coarse grid rather than every pixel. For a width of 100 the step is 12, so
        // columns 0, 12 and so on up to 96 are tested.
        int num1 = Math.Max(1, bitmap2.Height / 8);
        int num2 = Math.Max(1, bitmap2.Width / 8);
        for (int index1 = 0; index1 < bitmap2.Height && !flag; index1 += num1)
        {
          for (int index2 = 0; index2 < bitmap2.Width && !flag; index2 += num2)
            flag = bitmap2.GetPixel(index2, index1).A > 0;
        }
        if (flag)
          return bitmap2;
        // If every sampled pixel is fully transparent, the alpha channel is treated as empty and
        // the opaque copy is used instead.
        bitmap2.Dispose();
        return new Bitmap(bitmap1);
      }
    }

    private sealed class LoadJob
    {
      public TaskCompletionSource<Image> Completion;
      public string chemin;
      public int taille;

      public LoadJob()
      {
      }

      internal void Run()
      {
        try
        {
          // Runs on the worker thread. The exception types listed below are reported and complete
          // the task with null.
          this.Completion.SetResult(ThumbnailLoader.LoadThumbnail(this.chemin, this.taille));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is ExternalException || ex is OutOfMemoryException)
        {
          ErrorReporter.Report(ex, false);
          this.Completion.SetResult(null);
        }
      }
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImage
    {
      [PreserveSig]
      int GetThumbnail(ThumbnailLoader.ThumbnailSize p0, int p1, out IntPtr p2);
    }

    /// <summary>
    /// Passed by value as the requested width and height.
    /// </summary>
    private struct ThumbnailSize
    {
      public int Largeur;
      public int Hauteur;
    }
  }
}
