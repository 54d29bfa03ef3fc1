using System;
using System.Collections.Generic;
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
}
