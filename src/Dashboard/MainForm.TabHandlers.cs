using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Animation;
using App.Drawing;
using App.Planning;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>Menu des pages ouvert par le bouton de recherche (<see cref="ShowPageMenu()"/>) :
    /// la saisie filtre les pages par nom, Entrée ouvre la première trouvée.</summary>
    private sealed class SearchMenu
    {
        public MainForm window;
        public ContextMenuStrip menu;
        public ToolStripTextBox recherche;
        public List<(ToolStripMenuItem Entree, ToolStripMenuItem Titre, TaskListPanel Page)> trouvables;
        public ToolStripMenuItem rien;

        internal void OnSearchTextChanged(object sender, EventArgs e)
        {
            string texte = recherche.Text.Trim();
            foreach (var (entree, _, page) in trouvables)
                entree.Visible = texte.Length == 0 || page.Projet.Nom.IndexOf(texte, StringComparison.CurrentCultureIgnoreCase) >= 0;
            // A category title stays only while one of its entries does.
            foreach (var titre in trouvables.Select(t => t.Titre).Distinct())
                titre.Visible = trouvables.Any(t => t.Titre == titre && t.Entree.Visible);
            rien.Visible = !trouvables.Any(t => t.Entree.Visible);
        }

        internal void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                menu.Close();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            if (trouvables.FirstOrDefault(t => t.Entree.Visible) is { Page: { } page })
            {
                menu.Close();
                window.NavigateToPage(page);
            }
        }

        internal void OnSearchFocus(object sender, EventArgs e) => recherche.Focus();

        /// <summary>Cherche le texte saisi dans les tâches et les échanges de tous les projets.</summary>
        internal void OnSearchRefreshClick(object sender, EventArgs e) => window.OpenSearchWindow(null, recherche.Text.Trim());

        /// <summary>Ouvre le sélecteur de projets avec tous les projets, fermés compris.</summary>
        internal void OnMenuOpening(object sender, EventArgs e) => window.OpenSearchPanel(null, recherche.Text.Trim(), true);

        internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e) => window.BeginInvoke(new Action(menu.Dispose));
    }

    /// <summary>Entrée d'une page ouverte dans le menu des pages.</summary>
    private sealed class MenuFocusPageA
    {
        public SearchMenu parentMenu;
        public TaskListPanel page;

        internal void OnFocusPage(object sender, EventArgs e) => parentMenu.window.NavigateToPage(page);
    }

    /// <summary>Entrée d'une page dont l'onglet est fermé : l'onglet est rouvert, puis la page affichée.</summary>
    private sealed class MenuFocusPageB
    {
        public SearchMenu parentMenu;
        public TaskListPanel page;

        internal void OnFocusPageFromMenu(object sender, EventArgs e) => parentMenu.window.SelectProjectPage(page.Projet);
    }

    /// <summary>En-tête d'une catégorie dans la bande des onglets.</summary>
    private sealed class GroupMenuHandler
    {
        public MainForm window;
        public string groupe;

        /// <summary>Un clic ouvre la catégorie, ou la referme si elle est déjà ouverte.</summary>
        internal void OnGroupClick(object sender, EventArgs e) => window.ToggleGroup(groupe);

        /// <summary>L'en-tête lâché après un glisser : la catégorie prend sa nouvelle place.</summary>
        internal void ShowGroupMenu(PillButton entete, Point ecran) => window.ReorderGroup(groupe, ecran);
    }

    private sealed class GroupHeaderMouse
    {
        public GroupMenuHandler owner;
        public PillButton entete;

        /// <summary>Clic droit sur l'en-tête : le menu de la catégorie.</summary>
        internal void OnGroupHeaderMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                owner.window.ShowGroupMenu(entete, owner.groupe);
        }
    }

    private sealed class GroupFilter
    {
        public string groupe;

        internal bool MatchesGroup(TaskListPanel page) => ModListStore.NamesEqual(page.Projet.NomGroupe, groupe);
    }

    private sealed class dbv
    {
        public string groupe;

        internal bool MatchesGroupName(string nom) => ModListStore.NamesEqual(nom, groupe);
    }

    private sealed class dbw
    {
        public string groupe;

        internal bool MatchesHeaderGroup(PillButton onglet) => onglet.Tag is EnteteGroupe entete && ModListStore.NamesEqual(entete.Nom, groupe);
    }

    private sealed class dbx
    {
        public Point ecran;

        internal bool IsHeaderAtPoint(PillButton onglet) => onglet.Tag is EnteteGroupe && onglet.RectangleToScreen(onglet.ClientRectangle).Contains(ecran);
    }

    /// <summary>Nouvelle lecture des IA marquées absentes (<see cref="CheckProvidersAbsentAsync"/>).</summary>
    private sealed class AbsenceChecker
    {
        public AppSettings conf;
        public bool[] absentes;

        internal bool IsAbsent(IdeaBoard2.AiProvider ia) => WriteGate.IsAbsent(ia);

        /// <summary>Relit l'état de l'outil : absent tant qu'il demande l'attention de l'utilisateur.</summary>
        internal async System.Threading.Tasks.Task<bool> CheckAbsentAsync(IdeaBoard2.AiProvider ia)
            => NeedsIaAttention(ia, await IdeaBoard2.ModelRouter.GetProviderStatusAsync(conf, ia));

        internal (IdeaBoard2.AiProvider, bool) PairWithAbsence(IdeaBoard2.AiProvider ia, int rang) => (ia, absentes[rang]);
    }

    /// <summary>Fenêtres de quota dont on attend le reset : actives et arrivées au seuil.</summary>
    private sealed class ResetWindowFilter
    {
        public SuiviClaude.Mesure? mesure;
        public double seuil;

        internal bool IsNearReset(SuiviClaude.Fenetre? fenetre) => fenetre is { Active: true } && fenetre.Pourcentage >= seuil;
    }
}
