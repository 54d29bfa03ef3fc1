using System.Drawing;
using System.Windows.Forms;
using AiSelection;

namespace App.Planning;

/// <summary>
/// Pendant qu'on glisse des fichiers au-dessus d'une zone, la saisie qui les recevra s'éclaire ;
/// elle reprend sa couleur quand le glisser sort ou se pose.
/// </summary>
internal static class SpotlightOverlay
{
    public static void TrackControl(Control controle, SpellCheckTextBox cible)
    {
        Color? couleur = null;
        Suivre(controle);

        void Suivre(Control element)
        {
            element.DragEnter += (_, e) =>
            {
                if (!AttachmentPanel.CanDrop(e.Data) || couleur != null || cible.IsDisposed)
                    return;
                couleur = cible.BackColor;
                cible.BackColor = Color.FromArgb(40, 70, 45);
            };
            element.DragLeave += (_, _) => Eteindre();
            element.DragDrop += (_, _) => Eteindre();
            element.ControlAdded += (_, e) => { if (e.Control != null) Suivre(e.Control); };
            foreach (Control enfant in element.Controls)
                Suivre(enfant);
        }

        void Eteindre()
        {
            if (couleur is { } avant && !cible.IsDisposed)
                cible.BackColor = avant;
            couleur = null;
        }
    }
}
