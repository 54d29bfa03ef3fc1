using App.Drawing;
using ClaudeRunner;

namespace Animation;

/// <summary>
/// Le mode de départ des tâches en vigueur (un des choix de StartupOptions) ; prévient quand il a
/// été changé et relu.
/// </summary>
internal static class StartupChoice
{
    public static event Action? Relu;

    /// <summary>La clé du choix en vigueur, relue dans les réglages à chaque usage.</summary>
    public static string CleActuelle => StartupOptions.FindOption(AppSettings.LoadSettings()).Key;

    /// <summary>Enregistre le choix demandé s'il est au catalogue ; renvoie faux sinon.</summary>
    public static bool Choisir(string cle)
    {
        if (!StartupOptions.Choix.Any(option => option.Key == cle)) return false;
        StartupOptions.StoreDepartKey(cle);
        Relu?.Invoke();
        return true;
    }
}
