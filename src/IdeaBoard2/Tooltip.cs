using System;
using System.Drawing;
using System.Windows.Forms;

using App.Planning;

using ClaudeRunner;

using Resources;

namespace IdeaBoard2;

// Bulle discrète qui indique, avant le clic, ce que fera un bouton.
// Une seule étiquette, réutilisée d'un survol à l'autre.
internal static class Tooltip
{
    // Police de l'étiquette, qui sert à mesurer la bulle tant qu'elle
    // n'existe pas encore.
    private static readonly Font PoliceMesure = new(StringResources.GetString164(), 9.5f);

    private static TooltipForm? etiquette;

    // Tant qu'elle est coupée, la bulle n'est ni créée ni affichée, mais le
    // texte et la place restent calculés.
    public static bool Coupe { get; set; }

    public static string? Dernier { get; private set; }

    public static Rectangle DernierePlace { get; private set; }

    /// <summary>
    /// Computes the place even while the bubble is switched off, so that Dernier and DernierePlace
    /// stay current for callers that read them without anything being shown.
    /// </summary>
    public static void Show3(string texte, Point pointeur,
        Rectangle? barre = null)
    {
        Dernier = texte;
        if (!Coupe)
        {
            // A form closed by the system is disposed, so a new one is built rather than reusing
            // the dead handle.
            if (etiquette == null || etiquette.IsDisposed)
            {
                etiquette = new TooltipForm();
            }
        }
        // The text is set before the size is read, because the AutoSize form resizes itself to the
        // new text.
        etiquette?.SetText(StringResources.GetString5669() + texte);
        Rectangle ecran = Placement.GetWorkingAreaAt(pointeur);
        // Without a live form, the size is estimated from the font plus 22 by 12 pixels, roughly
        // the label's padding.
        Size taille = etiquette?.Size
            ?? TextRenderer.MeasureText(
                StringResources.GetString5669() + texte, PoliceMesure) + new Size(22, 12);
        // The bubble goes right of the pointer if it fits, otherwise left. For example, with
        // pointer X 1000, width 200 and screen right 1200, 1218 overflows, so x becomes 1000 - 12
        // - 200 = 788.
        int x = pointeur.X + 18 + taille.Width <= ecran.Right ? pointeur.X + 18
            : pointeur.X - 12 - taille.Width;
        // Same choice vertically: below the pointer if it fits, otherwise above it.
        int y = pointeur.Y + 14 + taille.Height <= ecran.Bottom ? pointeur.Y + 14
            : pointeur.Y - 10 - taille.Height;
        // Clamping comes after the flip, so a bubble larger than the gap on either side still ends
        // up inside the working area.
        Rectangle place = Placement.ClampRectangleInside(
            new Rectangle(x, y, taille.Width, taille.Height), ecran);
        // Si la bulle recouvre la zone indiquée, elle passe dessous, ou
        // au-dessus quand la place manque en bas de l'écran.
        if (barre != null)
        {
            Rectangle zone = barre.GetValueOrDefault();
            if (place.IntersectsWith(zone))
            {
                // The 8-pixel gap keeps the bubble clear of the zone's edge.
                int dessous = zone.Bottom + 8;
                // When it fits neither below nor above, it is pinned to the screen top and may
                // still overlap the zone.
                place.Y = dessous + place.Height <= ecran.Bottom ? dessous
                    : Math.Max(ecran.Top, zone.Top - 8 - place.Height);
            }
        }
        // This is recorded before the Coupe check, so it holds the computed place even when
        // nothing is shown.
        DernierePlace = place;
        if (Coupe || etiquette == null)
        {
            return;
        }
        etiquette.Location = place.Location;
        // Show is called only once. Later calls just move the bubble, which avoids flicker.
        if (!etiquette.Visible)
        {
            etiquette.Show();
        }
    }

    public static void Hide2()
    {
        TooltipForm? courante = etiquette;
        // The form may have been disposed or never created. Hiding only needs to touch a live,
        // visible instance.
        if (courante != null && !courante.IsDisposed && courante.Visible)
        {
            courante.Hide();
        }
    }

    // Fenêtre sans bordure qui ne prend pas le clavier.
    private sealed class TooltipForm : Form
    {
        private readonly Label texte = new()
        {
            AutoSize = true,
            ForeColor = Color.White,
            Font = new(StringResources.GetString164(), 9.5f),
            Padding = new Padding(10, 6, 12, 6),
            Margin = Padding.Empty
        };

        public TooltipForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Palette2.Bleu;
            // Slight transparency so the content under the bubble stays readable.
            Opacity = 0.90;
            // Dimensionnée sur son texte.
            AutoSize = true;
            // GrowAndShrink lets the bubble get smaller again for a shorter text, not only larger.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(texte);
        }

        public void SetText(string valeur)
        {
            // Le même texte n'est pas réécrit, pour éviter de repeindre.
            if (texte.Text != valeur)
            {
                texte.Text = valeur;
            }
        }

        /// <summary>
        /// Together with the extended styles, this keeps focus in the window the user is working in
        /// when the bubble appears.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parametres = base.CreateParams;
                // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
                parametres.ExStyle |= 0x0800_00A0;
                return parametres;
            }
        }
    }
}
