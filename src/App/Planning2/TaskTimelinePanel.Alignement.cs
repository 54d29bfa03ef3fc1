using System.Drawing;
using App.Planning;
using Domain;

namespace App.Planning2;

internal sealed partial class TaskTimelinePanel
{
    /// <summary>
    /// The alignment counter of a task in an improvement loop: the last score and the round, as a
    /// chip whose right edge is <paramref name="droite"/>; returns its width.
    /// </summary>
    private int DrawAlignmentCounter(TaskOrchestrator orchestrateur, Project projet, Config2 tache, int droite, int y)
    {
        if (tache.Amelioration is not { } boucle)
            return 0;
        string texte = boucle.TexteScore + " · " + boucle.TexteTour;
        Color couleur = PanelBase.AlignmentState(orchestrateur, tache) ? Palette2.Vert : Palette2.Orange;
        int largeur = MeasureWidth(texte, Fonts.PetiteGras) + 16;
        return DrawBadge(texte, couleur, droite - largeur, y, false);
    }

    /// <summary>A certified (aligned) task's card gets a green frame; otherwise nothing is drawn.</summary>
    private void PointerCertificat(Rectangle carte, Config2 tache, bool aligne)
    {
        if (aligne)
            DrawRoundedBorder(carte, Palette2.Vert, 2f, 8);
    }
}
