using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.Drawing
{
    /// <summary>
    /// Bandeau d'un moteur : un trait de la couleur du moteur, son libellé et un renvoi vers la licence.
    /// </summary>
    ///
    /// <remarks>
    /// Amovible : un clic sur le bandeau le ferme, pour ne pas gêner la lecture.
    /// </remarks>
    internal sealed class NotificationBanner : Control
    {
        private readonly Font police = new Font(StringResources.GetString162(), 9f);
        private readonly Font policeLien = new Font(StringResources.GetString164(), 9f);

        private string moteur = StringResources.mz();

        /// <summary>Couleur du fond autour de la carte du bandeau.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color FondAutour { get; set; } = Palette2.Fond;

        /// <summary>Déclenché quand l'utilisateur clique sur le bandeau pour le fermer.</summary>
        public event Action? Ferme;

        public NotificationBanner()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            Height = Ch(60);
        }

        /// <summary>Nom du moteur affiché.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Moteur
        {
            get => moteur;
            set
            {
                moteur = value;
                // The displayed label can wrap differently from the previous one, so the height is
                // recomputed.
                Text = StatusDisplay.LocalizedLabel(value);
                AccessibleName = Text;
                AjusterHauteur();
                Invalidate();
            }
        }

        /// <summary>Mise à l'échelle d'une dimension selon le zoom courant.</summary>
        private static int Ch(int aa) => ZoomState.ScaleValue(aa);

        private string Lien => Translator.Translate(StringResources.NA());

        private int LargeurLien => TextRenderer.MeasureText(Lien, policeLien).Width;

        /// <summary>
        /// Zone du libellé du moteur : de la marge de gauche jusqu'à la gauche du renvoi de licence.
        ///
        /// La largeur ne descend jamais sous un minimum, pour que le libellé reste dessiné.
        /// </summary>
        private Rectangle Zone(int largeur)
        {
            // Height stays 0 because only the width is used for measuring. For example, at unit
            // scale a width of 408 with a 60-pixel link gives 408 - 20 - 60 - 22 = 306. The width
            // never drops below 60.
            return new(Ch(20), Ch(8), Math.Max(Ch(60), largeur - Ch(20) - LargeurLien - Ch(22)), 0);
        }

        /// <summary>
        /// Hauteur du bandeau pour cette largeur : la hauteur du libellé du moteur, renvoyé à la ligne au besoin,
        /// ajoutée aux marges.
        /// </summary>
        public int MeasureHeight(int largeur)
        {
            Rectangle zone = Zone(largeur);
            // The 16 covers the text's top and bottom margins inside the card. The 6 is the strip
            // left below the card in OnPaint, so both must change together.
            return TextRenderer.MeasureText(Text, police, new Size(zone.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Ch(16) + Ch(6);
        }

        private void AjusterHauteur()
        {
            // Setting Height raises OnResize, which calls back here, so the flag stops that
            // re-entry. When docked to Fill, the parent sets the height and the control must not
            // fight it.
            if (EnAjustement || Width <= 0 || Dock == DockStyle.Fill) return;

            EnAjustement = true;
            try
            {
                int voulue = MeasureHeight(Width);
                if (Height != voulue) Height = voulue;
            }
            finally
            {
                EnAjustement = false;
            }
        }

        private bool EnAjustement;

        protected override void OnResize(EventArgs aa)
        {
            base.OnResize(aa);
            AjusterHauteur();
        }

        protected override void OnMouseUp(MouseEventArgs aa)
        {
            base.OnMouseUp(aa);
            // Only the left button closes the banner; other buttons are ignored.
            if (aa.Button != MouseButtons.Left) return;
            // Un clic n'importe où sur le bandeau le ferme : il est amovible.
            if (ClientRectangle.Contains(aa.Location)) Ferme?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs aa)
        {
            Graphics graph = aa.Graphics;
            graph.Clear(FondAutour);
            graph.SmoothingMode = SmoothingMode.AntiAlias;

            // The bottom Ch(6) of the control is left outside the card and shows FondAutour as a
            // gap.
            Rectangle carte = new(0, 0, Width - 1, Height - 1 - Ch(6));
            // Below 10 scaled pixels on either side the card is not drawn, and nothing else is
            // painted either.
            if (carte.Width < Ch(10) || carte.Height < Ch(10)) return;

            using (GraphicsPath contour = Arrondi(carte, Ch(8)))
            using (SolidBrush remplissage = new SolidBrush(CARTE))
                graph.FillPath(remplissage, contour);

            // Le trait de couleur, la seule marque de couleur du bandeau.
            Color couleur = StatusDisplay.AccentColor(moteur);
            using (SolidBrush pastille = new SolidBrush(couleur))
            using (GraphicsPath cœur = Arrondi(new(carte.X + Ch(8), carte.Y + Ch(8), Ch(3), Math.Max(Ch(4), carte.Height - Ch(16))), Ch(1)))
                graph.FillPath(pastille, cœur);

            Rectangle zone = Zone(Width);
            // Zone returns a zero height, so the drawing height is set here from the card, less
            // top and bottom margins.
            zone.Height = carte.Height - Ch(14);
            TextRenderer.DrawText(graph, Text, police, zone, Palette2.Texte,
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);

            // Le lien vers la licence, à droite, dans la couleur du moteur.
            Rectangle zoneLien = new(carte.Right - LargeurLien - Ch(12), carte.Y, LargeurLien + Ch(4),
                carte.Height);
            TextRenderer.DrawText(graph, Lien, policeLien, zoneLien, couleur, TextFormatFlags.TextBoxControl | TextFormatFlags.VerticalCenter);
        }

        private static GraphicsPath Arrondi(Rectangle rectangle, int rayon)
        {
            // The diameter is capped by the rectangle's smaller side so the arcs never overlap,
            // and it is at least 2. For example, radius 1 on the 3-pixel stripe gives min(2, 3) =
            // 2, and radius 8 on a 3-pixel-wide shape gives 3.
            int diametre = Math.Max(2, Math.Min(rayon * 2, Math.Min(rectangle.Width, rectangle.Height)));
            GraphicsPath chemin = new GraphicsPath();
            chemin.AddArc(rectangle.X, rectangle.Y, diametre, diametre, 180, 90);
            chemin.AddArc(rectangle.Right - diametre, rectangle.Y, diametre, diametre, 270, 90);
            chemin.AddArc(rectangle.Right - diametre, rectangle.Bottom - diametre, diametre, diametre, 0, 90);
            chemin.AddArc(rectangle.X, rectangle.Bottom - diametre, diametre, diametre, 90, 90);
            chemin.CloseFigure();
            return chemin;
        }

        protected override void Dispose(bool aa)
        {
            if (aa)
            {
                police.Dispose();
                policeLien.Dispose();
            }

            base.Dispose(aa);
        }

        private static readonly Color CARTE = Color.FromArgb(44, 46, 52);
    }

    /// <summary>
    /// Fenêtre amovible portant le bandeau d'un moteur.
    /// </summary>
    ///
    /// <remarks>
    /// Une fenêtre d'outil sans prise du focus (<c>WS_EX_NOACTIVATE</c>) : apparaître et se fermer ne change pas la
    /// fenêtre active.
    ///
    /// Un seul bandeau ouvert à la fois (<see cref="Ouverte"/>) : l'ouverture d'un nouveau bandeau ferme d'abord le
    /// précédent (<see cref="ShowNear(Control, string)"/>).
    /// </remarks>
    internal sealed class BannerForm : Form
    {
        private const int WsExNoacheminer = 0x08000000;
        private const int WsExWindowOutil = 0x00000080;

        /// <summary>Le bandeau actuellement ouvert sur un moteur, ou <see langword="null"/>.</summary>
        internal static BannerForm? Ouverte { get; private set; }

        /// <summary>
        /// Délai de fermeture automatique : 30 secondes.
        /// </summary>
        private readonly System.Windows.Forms.Timer depart = new System.Windows.Forms.Timer { Interval = 30_000 };

        /// <summary>
        /// Fill docking makes the form's padding the only margin around the banner. AjusterHauteur
        /// then leaves its height alone.
        /// </summary>
        internal NotificationBanner Bandeau { get; } = new NotificationBanner { Dock = DockStyle.Fill };

        private BannerForm(string moteur)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Palette2.Fond;
            Font = new Font(StringResources.GetString162(), 9f);

            Padding = new(ZoomState.ScaleValue(6), ZoomState.ScaleValue(6), ZoomState.ScaleValue(6), 0);

            Bandeau.FondAutour = Palette2.Fond;
            Bandeau.Moteur = moteur;
            // A click on the banner closes the whole form, not just the control.
            Bandeau.Ferme += Close;
            Controls.Add(Bandeau);

            depart.Tick += Departer;
            // Le minuteur libéré à la fermeture : laissé armé, il tirerait sur une fenêtre disposée.
            FormClosed += Fermee;
        }

        /// <summary>
        /// This works together with the NOACTIVATE style, so Show does not take focus from the
        /// current window either.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parametres = base.CreateParams;
                // NOACTIVATE + TOOLWINDOW : jamais de focus, jamais dans la barre des tâches.
                parametres.ExStyle |= WsExNoacheminer | WsExWindowOutil;
                return parametres;
            }
        }

        protected override void WndProc(ref Message aa)
        {
            const int RaccrochageSouris = 0x21; // WM_MOUSEACTIVATE
            const int MaNoActivate = 3; // MA_NOACTIVATE
            // Un clic sur le bandeau ne doit pas lui donner le focus.
            if (aa.Msg == RaccrochageSouris)
            {
                // The message is answered without passing it to the base, so Windows does not
                // activate the form on a click.
                aa.Result = (IntPtr)MaNoActivate;
                return;
            }

            base.WndProc(ref aa);
        }

        /// <summary>
        /// Affiche le bandeau du moteur au-dessus de son contrôle, ou en dessous s'il n'y a pas la place.
        ///
        /// Un bandeau déjà ouvert est d'abord fermé : un seul bandeau à la fois, jamais deux empilés.
        /// </summary>
        public static void ShowNear(Control marque, string moteur)
        {
            // Closing runs Fermee, which clears Ouverte before the new banner is assigned.
            Ouverte?.Close();

            BannerForm bandeau = new BannerForm(moteur);

            int largeur = ZoomState.ScaleValue(420);
            // The banner is measured at the form's inner width, because the form's padding
            // surrounds the docked control. Vertical padding is only the top 6, since the bottom
            // is 0.
            int hauteur = bandeau.Bandeau.MeasureHeight(largeur - bandeau.Padding.Horizontal) + bandeau.Padding.Vertical;

            Rectangle zone = Screen.FromControl(marque).WorkingArea;
            // Without a handle the control has no screen position, so the cursor point is used as
            // a zero-size anchor.
            Rectangle emplacementMarque = marque.IsHandleCreated ? marque.RectangleToScreen(marque.ClientRectangle) : new(Cursor.Position, Size.Empty);

            // The banner goes above the control with a 6-pixel gap if it fits inside the working
            // area, otherwise below.
            int haut = emplacementMarque.Top - hauteur - ZoomState.ScaleValue(6) >= zone.Top ? emplacementMarque.Top - hauteur - ZoomState.ScaleValue(6) : emplacementMarque.Bottom + ZoomState.ScaleValue(6);
            // Math.Max keeps the clamp's upper bound from falling below its lower bound when the
            // working area is smaller than the banner. Math.Clamp throws in that case.
            bandeau.Bounds = new(Math.Clamp(emplacementMarque.Left, zone.Left, Math.Max(zone.Left, zone.Right - largeur)), Math.Clamp(haut, zone.Top, Math.Max(zone.Top, zone.Bottom - hauteur)), largeur, hauteur);

            // Posé sur le formulaire propriétaire s'il existe : il passe ainsi toujours devant lui.
            Ouverte = bandeau;
            Form? proprio = marque.FindForm();
            if (proprio is not null && !proprio.IsDisposed) bandeau.Show(proprio);
            else bandeau.Show();
            // Armé en dernier, sur un bandeau déjà affiché : la durée mesurée ne comprend pas son montage.
            bandeau.depart.Start();
        }

        /// <summary>
        /// Fermeture automatique à l'échéance du minuteur.
        /// </summary>
        private void Departer(object? aa, EventArgs aaa)
        {
            Close();
        }

        private void Fermee(object? aa, FormClosedEventArgs aaa)
        {
            // Disposing here also stops the timer, so Departer cannot fire after closing.
            depart.Dispose();
            // The comparison keeps a newer banner registered when an older one finishes closing
            // after it was replaced.
            if (Ouverte == this) Ouverte = null;
        }
    }
}
