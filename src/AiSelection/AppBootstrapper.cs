using System.Windows.Forms;

namespace Patterns;

/// <summary>
/// Ce qui s'applique une fois avant la première fenêtre : styles visuels et rendu du texte.
/// </summary>
internal static class AppBootstrapper
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
