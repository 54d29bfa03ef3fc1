using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>Actions de la barre du haut (<see cref="BuildToolbar"/>) : flèches de défilement des
    /// onglets, recherche, jauge de quota, compte, options, débogage, mise à jour, bascule d'écran et
    /// nouveau projet.</summary>
    private sealed class ToolbarHandlers
    {
        public MainForm window;
        public PillButton nouveauProjet;
        public string texteNouveau;

        /// <summary>Flèche de défilement de la bande d'onglets ; <paramref name="sens"/> vaut -1 ou 1.
        /// Elle reste cachée tant que la bande tient dans sa place (<see cref="ScrollTabs"/>).</summary>
        internal Button CreateNavButton(string texte, int sens)
        {
            var fleche = new Button
            {
                Text = texte,
                Width = 26,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(2, 0, 2, 4),
                BackColor = Palette2.Barre,
                ForeColor = Palette2.Texte,
                TabStop = false,
                Visible = false,
            };
            fleche.FlatAppearance.BorderSize = 0;
            // Each click scrolls by half the visible band, at least one tab width.
            fleche.Click += (_, _) => window.ScrollTabs(sens * Math.Max(120, window.bandeOnglets.Width / 2));
            return fleche;
        }

        /// <summary>La bande visible a changé de taille : les limites de défilement sont recalculées.</summary>
        internal void OnPreviousClick(object sender, EventArgs e) => window.ScrollTabs(0);

        /// <summary>La barre d'onglets a changé de taille : les limites de défilement sont recalculées.</summary>
        internal void OnNextClick(object sender, EventArgs e) => window.ScrollTabs(0);

        /// <summary>Le bouton de recherche ouvre le menu des pages, ancré sur lui.</summary>
        internal void OnCurrentProjectClick(object sender, EventArgs e) => window.ShowPageMenu();

        internal void OnQuotaClick(object sender, EventArgs e) => window.ShowUsageBureau();

        internal SuiviClaude.Mesure GetLatestMesure() => window.etat.Derniere;

        internal AppSettings GetConfig() => window.config;

        /// <summary>L'onglet du compte ouvre la fenêtre du compte.</summary>
        internal void OnRefreshClick(object sender, EventArgs e) => window.ShowAccountDialog();

        internal void OnShowMenuClick(object sender, EventArgs e) => window.ShowOptionsDialog();

        /// <summary>L'onglet de débogage ouvre le rapport de diagnostic.</summary>
        internal void OnExportClick(object sender, EventArgs e) => window.ShowReport();

        /// <summary>Le badge de mise à jour propose d'installer la version annoncée.</summary>
        internal async void OnReloadClick(object sender, EventArgs e)
        {
            try { await window.LoadStateAsync(); }
            catch (Exception ex) { ErrorReporter.Report(ex, true); }
        }

        /// <summary>Passe de la vue complète à l'écran simplifié, et inversement.</summary>
        internal void OnShowAllClick(object sender, EventArgs e) => window.SwitchScreen(window.ecranSimple?.Visible != true);

        /// <summary>L'onglet « nouveau projet » : la fiche du projet, puis le projet créé, ajouté et
        /// affiché.</summary>
        internal async void OnRefreshAsyncClick(object sender, EventArgs e)
        {
            window.config = AppSettings.LoadSettings();
            var fiche = new NewProjectForm(window.config, null, window.GetProjects(), null, null, null, false, 0, window.projets);
            ChoixProjet? choix = fiche.ShowForResult(window);
            if (fiche.OptionsDemandees)
            {
                window.BeginInvoke(window.ShowOptionsDialog);
                return;
            }
            if (choix == null)
                return;
            try
            {
                Project? projet = await CreateProjectAsync(choix);
                if (projet != null && window.pagesProjets.FirstOrDefault(p => p.Projet == projet) is { } page)
                    window.NavigateToPage(page);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, true);
                MessageDialog.Ask(window, ex.Message, StringResources.ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Crée le projet choisi : dossier (et dépôt git) si demandé, catégorie, page et
        /// surface, puis l'enregistre.</summary>
        private async System.Threading.Tasks.Task<Project?> CreateProjectAsync(ChoixProjet choix)
        {
            string dossier = choix.CreerDossier ? Path.Combine(window.config.DossierProjets, choix.Nom) : choix.Dossier;
            // A project folder is registered once: choosing a folder already known opens that project.
            if (window.projets.FirstOrDefault(p => SameGroup(p.Dossier, dossier)) is { } existant)
                return existant;
            // A chosen folder that is not yet a repository is made one, and managed, as a new folder is;
            // an existing repository and its history are left as they are.
            bool depotCree = choix.CreerDossier || !await GitClient.IsRepositoryAsync(dossier);
            if (depotCree)
            {
                Directory.CreateDirectory(dossier);
                await GitClient.InitializeRepositoryAsync(dossier);
            }
            window.AddCategoryFromChoice(choix);
            var projet = new Project
            {
                Nom = choix.Nom,
                Description = choix.Description,
                Dossier = dossier,
                GitGereParApp = depotCree,
                Categorie = choix.Categorie,
                Groupe = choix.Groupe,
                NomMod = choix.NomMod,
                DossierLivraison = choix.Livraison,
                NexusUrl = choix.LienRetours,
                ModeleIa = choix.ModeleIa,
                EffortIa = choix.EffortIa,
                Consigne = choix.Consigne,
                ConsignesTypes = (choix.ConsignesTypes ?? Array.Empty<string>()).ToList(),
                LimiteCredit = choix.LimiteCredit,
                LimiteFenetre = choix.LimiteFenetre,
                Couleur = choix.Couleur,
                PauseLe = choix.PauseLe,
                EspacesLiesAutorises = choix.EspacesLies,
                ContinuerAuSeuil = !choix.Retenir,
            };
            window.ApplyAutonomySetting(projet);
            if (string.IsNullOrEmpty(projet.ModeleIa))
                ModelRouter.SelectDefaultProvider(window.config, projet);
            window.projets.Add(projet);
            window.ApplyLinkedProjects(projet, choix.Lies);
            RecentProjectStore.Record(projet, window.projets);
            ProjectStore.SaveProjects(window.projets);
            window.AddProjectPage(projet);
            window.RebuildTabs();
            window.LogEvent(StringResources.ProjectCreatedStart() + projet.Nom + StringResources.ProjectCreatedMiddle() + dossier + StringResources.SentenceEnd());
            return projet;
        }

        internal void OnResizeEvent(object sender, EventArgs e) => UpdateLayout();

        /// <summary>Sous la largeur du compte entier, l'onglet « nouveau projet » ne garde que son
        /// premier signe ; au-delà il reprend son texte.</summary>
        internal void UpdateLayout()
        {
            string texte = window.ClientSize.Width < LargeurCompteEntier && texteNouveau.Length > 0
                ? StringInfo.GetNextTextElement(texteNouveau)
                : texteNouveau;
            if (nouveauProjet.Text != texte)
                nouveauProjet.Text = texte;
        }
    }
}
