using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace App.Planning;

/// <summary>Les retouches d'une image jointe : conversion en PNG des formats que l'IA ne lit pas, et redressement selon l'EXIF.</summary>
internal static class ImageTools
{
    /// <summary>L'étiquette EXIF de l'orientation de la prise de vue.</summary>
    private const int Orientation = 0x0112;

    private static readonly string[] AConvertir = [".bmp", ".tif", ".tiff", ".ico"];

    /// <summary>Vrai pour une image dans un format à convertir en PNG avant de la joindre.</summary>
    public static bool IsConvertible(string chemin) =>
        AConvertir.Contains(Path.GetExtension(chemin).ToLowerInvariant());

    /// <summary>Enregistre l'image en PNG ; faux, sans fichier laissé derrière, si elle ne se lit pas.</summary>
    public static bool SaveAsPng(string source, string cible)
    {
        try
        {
            using Image image = Image.FromFile(source);
            image.Save(cible, ImageFormat.Png);
            return true;
        }
        catch (Exception ex) when (ex is OutOfMemoryException or ExternalException or IOException or ArgumentException)
        {
            // GDI+ reports an unreadable image as OutOfMemoryException.
            if (File.Exists(cible))
                File.Delete(cible);
            return false;
        }
    }

    /// <summary>Tourne la photo comme l'indique son EXIF puis retire l'indication, pour qu'elle s'affiche droite partout.</summary>
    public static void ApplyExifRotation(string chemin)
    {
        try
        {
            RotateFlipType rotation;
            byte[] octets = File.ReadAllBytes(chemin);
            using (MemoryStream flux = new(octets))
            using (Image image = Image.FromStream(flux))
            {
                if (!image.PropertyIdList.Contains(Orientation))
                    return;
                rotation = image.GetPropertyItem(Orientation)!.Value![0] switch
                {
                    2 => RotateFlipType.RotateNoneFlipX,
                    3 => RotateFlipType.Rotate180FlipNone,
                    4 => RotateFlipType.Rotate180FlipX,
                    5 => RotateFlipType.Rotate90FlipX,
                    6 => RotateFlipType.Rotate90FlipNone,
                    7 => RotateFlipType.Rotate270FlipX,
                    8 => RotateFlipType.Rotate270FlipNone,
                    _ => RotateFlipType.RotateNoneFlipNone,
                };
                if (rotation == RotateFlipType.RotateNoneFlipNone)
                    return;
                ImageFormat format = image.RawFormat;
                image.RotateFlip(rotation);
                image.RemovePropertyItem(Orientation);
                // The file was read into memory first, so it can be overwritten while the image
                // is still open.
                image.Save(chemin, format);
            }
        }
        catch (Exception ex) when (ex is OutOfMemoryException or ExternalException or IOException or ArgumentException)
        {
            // An image that cannot be read or rewritten is joined as it is.
        }
    }
}
