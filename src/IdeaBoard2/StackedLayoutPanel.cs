using System;
using System.Drawing;
using System.Windows.Forms;

using Domain;

namespace IdeaBoard2;

/// <summary>
/// Panneau dont la hauteur préférée est celle de la barre d'outils et de la
/// liste visibles, plus une marge mise à l'échelle du zoom.
/// </summary>
internal sealed class StackedLayoutPanel : TableLayoutPanel
{
    private readonly Control liste;
    private readonly Control? outils;

    public StackedLayoutPanel(Control controle, Control? outils = null)
    {
        liste = controle;
        this.outils = outils;
    }

    public override Size GetPreferredSize(Size taille)
    {
        // Only the width comes from the table's own layout. The height is rebuilt from the visible
        // children.
        int largeur = base.GetPreferredSize(taille).Width;
        Control? barre = outils;
        return new Size(largeur, (barre != null && barre.Visible
            ? barre.GetPreferredSize(Size.Empty).Height +
              barre.Margin.Vertical : 0)
            + (liste.Visible
            ? liste.GetPreferredSize(new Size(
                Math.Max(1, taille.Width), 0)).Height +
              liste.Margin.Vertical : 0) +
            ZoomState.ScaleValue(32 + 24));
    }
}
