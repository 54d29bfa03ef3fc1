using System.IO;
using App.Planning;

namespace Animation;

/// <summary>
/// Watches the settings file and raises <see cref="Relu"/> whenever it is written, by the app
/// itself or from outside, so that holders of a settings copy reload it. The watch starts with
/// the first subscriber. The event is raised on a worker thread.
/// </summary>
internal static class SettingsWatcher
{
    private static readonly object Verrou = new();
    private static FileSystemWatcher? veille;
    private static Action? relu;

    public static event Action Relu
    {
        add { lock (Verrou) { relu += value; Start(); } }
        remove { lock (Verrou) relu -= value; }
    }

    private static void Start()
    {
        if (veille != null) return;
        string chemin = AppPaths.Config;
        string? dossier = Path.GetDirectoryName(chemin);
        if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return;
        veille = new FileSystemWatcher(dossier, Path.GetFileName(chemin))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
        };
        // Settings are written through a twin file that is then moved over the target, which shows
        // up as a rename or a creation rather than a change.
        veille.Changed += (_, _) => Raise();
        veille.Created += (_, _) => Raise();
        veille.Renamed += (_, e) => { if (string.Equals(e.FullPath, chemin, StringComparison.OrdinalIgnoreCase)) Raise(); };
        veille.EnableRaisingEvents = true;
    }

    private static void Raise()
    {
        Action? abonnes;
        lock (Verrou) abonnes = relu;
        abonnes?.Invoke();
    }
}
