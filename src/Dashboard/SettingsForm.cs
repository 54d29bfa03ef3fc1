using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dashboard;

internal sealed partial class SettingsForm : Form
{
    private const int LargeurChamp = 320;

    // Largeur d'une carte d'outil : volontairement plus étroite que les barres de champs.
    private const int LargeurCarte = 760;

        private readonly Dictionary<string, Func<string>> valeurs;
        private readonly PriorityToggle suivi;
        private readonly PriorityToggle demarrage;
        private SuiviClaude.ChoixOptions choix;
        // Barre latérale gauche : boutons d'onglets (barreOnglets) et menu de navigation.
        private readonly Panel lateral;
        private readonly FlowLayoutPanel barreOnglets;
        private readonly FlowLayoutPanel menu;
        // Zone de contenu à droite.
        private readonly Panel contenu;
        /// <summary>
        /// Each tab keeps its name, sidebar button and content panel together in one entry.
        /// </summary>
        private readonly List<(string Nom, SidebarButton Bouton, FlowLayoutPanel Panneau)> onglets;
        // Cartes d'outil et page associée.
        private readonly List<(CardDescriptor Carte, string Page)> cartes;
        // Page d'accueil courante.
        private string nomPage;
        private readonly HashSet<string> pagesSpeciales;
        private bool accesSpecial;
        private readonly TextBox recherche;
        private readonly FlowLayoutPanel pageRecherche;
        private FlowLayoutPanel page;
        private TableLayoutPanel grille;

        /// <summary>
        /// Static, so the value is shared by every instance of the form and outlives any single
        /// window.
        /// </summary>
        private static string dernierOnglet;

        /// <summary>
        /// Win32 WS_EX_COMPOSITED: the window and its children paint double-buffered, bottom to
        /// top, which cuts flicker.
        /// </summary>
        private const int WsExComposited = 0x02000000;

        private ScrollMode molette;

        private const int RetraitGroupe = 50;

    /// <summary>Case à cocher des réglages, aux couleurs de la fenêtre ; <see cref="Poids"/> porte le
    /// poids de l'effet qu'elle règle (1 à 3, voir <see cref="ClaudeRunner.EffectCatalog.Effet"/>).</summary>
    /// <summary>Onglet de la barre latérale : une icône (un symbole) et un titre ; l'onglet affiché
    /// est <see cref="Actif"/>.</summary>
    internal sealed class SidebarButton : Button
    {
        private bool actif;
        private string icone = "";

        public SidebarButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            Width = 210;
            Height = 36;
            Margin = new Padding(0, 0, 0, 2);
            ForeColor = App.Planning.Palette2.TexteDiscret;
            BackColor = App.Planning.Palette2.Barre;
            Cursor = Cursors.Hand;
        }

        public string Icone
        {
            get => icone;
            set { icone = value ?? ""; Invalidate(); }
        }

        public bool Actif
        {
            get => actif;
            set
            {
                actif = value;
                BackColor = value ? App.Planning.Palette2.FondBloc : App.Planning.Palette2.Barre;
                ForeColor = value ? App.Planning.Palette2.Texte : App.Planning.Palette2.TexteDiscret;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (actif)
                using (var trait = new System.Drawing.SolidBrush(App.Planning.Palette2.Vert))
                    e.Graphics.FillRectangle(trait, 0, 6, 3, Height - 12);
            TextRenderer.DrawText(e.Graphics, (icone.Length > 0 ? icone + "  " : "") + Text, Font,
                new System.Drawing.Rectangle(14, 0, Width - 18, Height), ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>Filtre de la molette tant que la fenêtre est ouverte : la molette fait défiler la
    /// zone sous le curseur plutôt que le contrôle qui a le focus.</summary>
    private sealed class ScrollMode : IMessageFilter
    {
        private const int WmMouseWheel = 0x020A;
        private readonly Form fenetre;

        public ScrollMode(Form fenetre) => this.fenetre = fenetre;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WmMouseWheel || !fenetre.Visible || Form.ActiveForm != fenetre)
                return false;
            Control? sous = fenetre.GetChildAtPoint(fenetre.PointToClient(Cursor.Position), GetChildAtPointSkip.Invisible);
            // The deepest scrollable panel under the cursor takes the wheel.
            ScrollableControl? cible = null;
            for (Control? c = sous; c != null; c = c.GetChildAtPoint(c.PointToClient(Cursor.Position), GetChildAtPointSkip.Invisible))
                if (c is ScrollableControl { AutoScroll: true } defilable) cible = defilable;
            if (cible == null)
                return false;
            int delta = (short)((long)m.WParam >> 16);
            Point position = cible.AutoScrollPosition;
            cible.AutoScrollPosition = new Point(-position.X, -position.Y - delta);
            return true;
        }
    }

    internal sealed class PriorityToggle : CheckBox
    {
        public int Poids { get; set; } = 1;

        public PriorityToggle()
        {
            AutoSize = true;
            FlatStyle = FlatStyle.Flat;
            ForeColor = App.Planning.Palette2.Texte;
            Cursor = Cursors.Hand;
        }
    }
}
