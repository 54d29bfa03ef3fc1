/*
 * Shows one ProjectRun as a panel row: a status on the right, the project and step on the left,
 * and then a progress bar. SetItem stores the run, shows or hides the row, fixes its height and
 * asks for a new layout. PoserContenu draws the content and returns the height it used.
 * LireEmpreinte includes the current second, so with a run its value changes every second.
 */
using System;
using System.Drawing;
using App.Drawing;
using App.Planning;
using Domain;
using Resources;

// Rangée de progression : pourcentage et durée, projet et étape, puis barre.
// Masquée sans job.
namespace TransferRows
{
    internal sealed class TransferRow : PanelBase
    {
        private ProjectRun verification;
        /// <summary>
        /// The row stays hidden until SetItem receives a non-null run.
        /// </summary>
        public TransferRow() { AutoScroll = false; Visible = false; }

        public void SetItem(ProjectRun item)
        {
            verification = item;
            Visible = item != null;
            // The height is assigned only when it differs from Hauteur.
            if (Height != Hauteur) { Height = Hauteur; }
            RefreshLayout();
        }

        /// Hauteur de la rangée affichée.
        public static int Hauteur
            => PanelBase.HauteurTransfert + ZoomState.ScaleValue(36);

        /// <summary>
        /// Joins Valeur to three decimals, the step, the end time and the wall-clock second.
        /// </summary>
        protected override string LireEmpreinte()
        {
            ProjectRun t = verification;
            return t == null
                ? StringResources.GetString138()
                : $"{t.Valeur:0.000}{StringResources.GetString296()}{t.Etape}{StringResources.GetString296()}{t.EndedAt}{StringResources.GetString296()}{DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// n is the available width; the method returns the content height, or 0 when there is no
        /// run.
        /// </summary>
        protected override int PoserContenu(int n)
        {
            ProjectRun r = verification;
            if (r == null)
            {
                return 0;
            }

            // Leaves a 10 px margin on each side.
            int utile = n - 20;
            int y = 8;
            string etat = r.EndedAt.HasValue
                ? StringResources.GetString9050()
                : $"{r.Valeur * 100:0}{StringResources.GetString9594()}{TextFormatter.FormatDuration(DateTimeOffset.Now - r.Debut)}";
            int largeurEtat = PanelBase.MeasureWidth(etat, Fonts.PetiteGras) + 4;
            DrawText(etat, Fonts.PetiteGras, Palette2.Vert, 10 + utile - largeurEtat, y + 1, largeurEtat, true);
            // The caption stops 10 px before the status text, and y moves down by the caption's
            // drawn height plus 4.
            y += DrawText(Feedback.ProjectSiteName(r.Projet) + StringResources.GetString314() + r.Etape, Fonts.Gras, Palette2.Vert, 10, y, utile - largeurEtat - 10, true) + 4;
            DrawProgress(new Rectangle(10, y, utile, PanelBase.HauteurTransfert), StringResources.GetString9595() + r.Projet.Nom, r.Valeur, Palette2.Vert, r.Debut, PanelBase.EncresVertes, r.EndedAt);
            return y + PanelBase.HauteurTransfert + 4;
        }
    }
}
