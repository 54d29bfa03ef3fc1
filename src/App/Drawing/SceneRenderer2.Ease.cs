namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Courbe douce en S (départ et arrivée lents) d'une part de 0 à 1 ; une part hors de
    /// [0, 1] est ramenée au bord, de sorte qu'une animation finie reste à sa place.
    /// </summary>
    internal static double Ease(double part)
    {
        double t = Math.Clamp(part, 0d, 1d);
        return t * t * (3d - 2d * t);
    }
}
