using System.Drawing;
using System.Drawing.Drawing2D;
using ClaudeRunner;

namespace IdeaBoard2;

/// <summary>Les chemins des formes arrondies que les contrôles dessinés partagent.</summary>
internal static class PathHelper
{
    /// <summary>
    /// Un rectangle aux coins arrondis du rayon donné ; le tracé est celui de
    /// <see cref="ProviderIcons2.CreateRoundedPath"/>, et l'appelant libère le chemin rendu.
    /// </summary>
    public static GraphicsPath CreateRoundedRect(RectangleF zone, float rayon) => ProviderIcons2.CreateRoundedPath(zone, rayon);
}
