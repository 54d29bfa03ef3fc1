using System.Diagnostics;
using AiSelection;
using Animation;
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;
using SuiviClaude;

namespace Dashboard;

/// <summary>
/// Les petits filtres, sélecteurs et actions sans état de la fenêtre principale et de ses
/// réglages, écrits une fois et partagés (<see cref="Instance"/>, aussi appelé <see cref="ino"/>).
/// Les délégués dont un appelant garde la copie ont leur champ ici.
/// </summary>
internal sealed class DelegateCache
{
    public static readonly DelegateCache Instance = new();

    /// <summary>Le même recueil, sous le nom qu'emploient la barre d'onglets et le menu des pages.</summary>
    public static readonly DelegateCache ino = Instance;

    public static Func<EffectCatalog.Groupe, IEnumerable<string>>? FeatureKeys;
    public static Func<EffectCatalog.Effet, string>? EffectKey;
    public static Func<KeyValuePair<string, string>, (string, string)>? EntryToPair;

    /// <summary>Une entrée du dictionnaire des phrases, en paire (entendu, voulu).</summary>
    public (string, string) ToPair(KeyValuePair<string, string> entree) => (entree.Key, entree.Value);

    // ---- onglets, pages et groupes ----

    /// <summary>L'onglet actif.</summary>
    public bool IsActiveTab(PillButton onglet) => onglet.Actif;

    /// <summary>Le nom d'un groupe de projets.</summary>
    public string GroupName(ModEntry groupe) => groupe.Nom;

    public string CategoryName(ModEntry groupe) => groupe.Nom;

    /// <summary>Une page dont l'onglet est ouvert.</summary>
    public bool IsTabOpen(TaskListPanel page) => !page.Projet.OngletFerme;

    /// <summary>Une page dont l'onglet est fermé.</summary>
    public bool IsTabClosed(TaskListPanel page) => page.Projet.OngletFerme;

    /// <summary>Une tâche qui attend son tour.</summary>
    public bool IsWaiting(Config2 tache) => tache.Statut == JobState.EnAttente && !tache.Finie && !tache.Retiree;

    /// <summary>Une tâche finie.</summary>
    public bool IsCompleted(Config2 tache) => tache.Finie;

    /// <summary>Un nom qui n'est pas vide.</summary>
    public bool IsNotBlank(string nom) => !string.IsNullOrWhiteSpace(nom);

    public bool HasText(string nom) => !string.IsNullOrWhiteSpace(nom);

    /// <summary>Un projet ouvert où une tâche travaille.</summary>
    public bool HasActivity(Project projet) => projet.Taches.Any(t => t.Statut == JobState.EnCours);

    // ---- projets ----

    public string FormatInstructionType(string type) => type;
    public string ProjectLogName(Project projet) => projet.Nom;
    public string ProjectDisplayName(Project projet) => projet.Nom;
    public string ProjectName(Project projet) => projet.Nom;

    /// <summary>Un projet dont l'onglet est ouvert.</summary>
    public bool IsListedProject(Project projet) => !projet.OngletFerme;
    public bool IsShownProject(Project projet) => !projet.OngletFerme;

    /// <summary>Le projet « à ranger », qui reçoit les sujets qu'aucun nom de projet ne précède.</summary>
    public bool IsDelegated(Project projet) => projet.ARanger;
    public bool IsTargetedProject(Project projet) => projet.ARanger;

    public bool IsFinished(Config2 tache) => tache.Finie;
    public bool IsInError(Config2 tache) => tache.Statut == JobState.Echec;
    public int CountPassages(Config2 tache) => tache.Echanges.Count;

    // ---- fournisseurs montrés en cartes ----

    // Claude has its own gauges; the other providers each get a quota card.
    public bool IsScopeActive(IdeaBoard2.AiProvider ia) => ia != IdeaBoard2.AiProvider.Claude;
    public bool IsScopeSet(IdeaBoard2.AiProvider ia) => ia != IdeaBoard2.AiProvider.Claude;
    public bool IsScopeEnabled(IdeaBoard2.AiProvider ia) => ia != IdeaBoard2.AiProvider.Claude;

    // ---- consommation ----

    public bool HasKnownUsage((Project Projet, Config2 Onglet, double Pourcentage) charge) => charge.Pourcentage > 0;
    public double UsagePercent((Project Projet, Config2 Onglet, double Pourcentage) charge) => charge.Pourcentage;

    /// <summary>Les tâches d'un projet qui attendent de (re)partir, avec la part de session qu'elles ont prise.</summary>
    public IEnumerable<(Project Projet, Config2 Onglet, double Pourcentage)> PendingLoads(Project projet) =>
        projet.Taches.Where(t => !t.Finie && !t.Retiree && t.Statut is JobState.EnAttente or JobState.AttenteReset)
            .Select(t => (projet, t, App.Drawing.UsageTracker.TaskSessionShare(t)));

    public bool HasPendingStart((Project Projet, Config2 Onglet, double Pourcentage) charge) => charge.Pourcentage > 0;
    public double PendingStart((Project Projet, Config2 Onglet, double Pourcentage) charge) => charge.Pourcentage;

    public Fenetre? WindowOf((string Nom, Fenetre? Fenetre, TimeSpan Duree) ligne) => ligne.Fenetre;
    public DateTimeOffset ResetOf(Fenetre? fenetre) => fenetre?.Reset ?? default;

    // ---- blocs et contrôles ----

    public bool IsActivityBlock(CollapsiblePanel bloc) => bloc.Contenu is ActivityPanel;

    /// <summary>Le bloc qui montre les jauges des fournisseurs d'IA.</summary>
    public bool IsProviderBlock(CollapsiblePanel bloc) =>
        bloc.Contenu.Controls.OfType<UsageCard>().Any() || bloc.Contenu.Controls.OfType<AiSelection.QuotaCard>().Any();

    /// <summary>Le bouton de recherche de la bande de droite.</summary>
    public bool IsSearchAnchor(Control controle) => controle.Visible && controle is PillButton bouton && bouton.Text == StringResources.asp();

    // The guided tour points at these controls of the project page.
    public Control HeaderOf(TaskListPanel page) => page.BoutonAutonomie;
    public Control MenuOf(TaskListPanel page) => page.BoutonIa;
    public Control StatusOf(TaskListPanel page) => page.BoutonConversation;
    public Control ToolbarOf(TaskListPanel page) => page.BoutonEspaces;

    /// <summary>Un message de l'assistant (tout ce qui n'est pas de l'utilisateur).</summary>
    public bool IsReply(MessageChat message) => message.Role != StringResources.gs();

    // ---- actions ----

    /// <summary>Ouvre le dossier des données dans l'explorateur.</summary>
    public Task StaticMenuActionAsync()
    {
        Process.Start(new ProcessStartInfo(AppPaths.Dossier) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>Le bouton « joindre » de la feuille reçoit son vrai travail juste après sa création.</summary>
    public void OnSheetButtonClick(object? sender, EventArgs e) { }

    /// <summary>La taille du dossier des données, en octets.</summary>
    public long GetDossierSize() => FolderRelocator.MeasureFolderSize(AppPaths.Dossier);

    // ---- réglages des effets ----

    public IEnumerable<string> KeysOf(EffectCatalog.Groupe groupe) => groupe.Cles;
    public string KeyOf(EffectCatalog.Effet effet) => effet.Cle;
}
