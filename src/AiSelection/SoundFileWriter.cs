/*
 * Plays a notification sound through MCI, either the chosen file or a built-in sound extracted
 * once to the data folder, at a volume set here rather than by Windows; when the file is absent or
 * MCI fails, the Windows asterisk sound plays instead.
 */
using System.IO;
using System.Runtime.InteropServices;
using App.Planning;
using Resources;

namespace AiSelection;

/// <summary>Lit un son sélectionné, ou le son intégré, avec un volume indépendant du volume Windows.</summary>
internal static class SoundFileWriter {
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string commande, nint retour, int taille, nint rappel);

    private static string SonParDefaut() {
        // The extracted copy is reused, so the resource is only written when the cached file is
        // missing.
        string cache = Path.Combine(AppPaths.Donnees, StringResources.bav());
        if (File.Exists(cache)) {
            return cache;
        }

        Directory.CreateDirectory(AppPaths.Donnees);
        using Stream source = typeof(SoundFileWriter).Assembly.GetManifestResourceStream(StringResources.bav())!;
        using FileStream sortie = File.Create(cache);
        source.CopyTo(sortie);
        return cache;
    }

    public static void Lire(string? chemin, int volume) {
        // Zero or negative volume means silence, with no fallback sound.
        if (volume <= 0) {
            return;
        }
        try {
            string fichier = string.IsNullOrWhiteSpace(chemin) ? SonParDefaut() : chemin.Trim('"');
            // Closing the alias first frees any sound still open under that name; the error code
            // on first use is ignored.
            mciSendString("close FinConfirmee", 0, 0, 0);
            if (File.Exists(fichier) && mciSendString("open \"" + fichier + "\" type mpegvideo alias FinConfirmee", 0, 0, 0) == 0) {
                // Volume 0–100 maps onto MCI's 0–1000 scale: 35 becomes 350.
                mciSendString($"setaudio FinConfirmee volume to {Math.Clamp(volume, 0, 100) * 10}", 0, 0, 0);
                if (mciSendString("play FinConfirmee", 0, 0, 0) == 0) {
                    return;
                }
            }
        } catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException) {
            // File errors are reported, then still fall through to the system sound.
            ErrorReporter.Signaler(erreur, true);
        }
        System.Media.SystemSounds.Asterisk.Play();
    }
}
