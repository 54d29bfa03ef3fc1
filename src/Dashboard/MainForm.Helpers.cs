using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>Ce que DropBloc transmet à ResolveSurface : copie ou déplacement, et le bloc.</summary>
    private struct CopyState
    {
        public bool copie;
        public MainForm owner;
        public CollapsiblePanel bloc;
    }

    /// <summary>Un bureau tel qu'il est enregistré : son id, son nom et sa disposition écrite.</summary>
    private static SavedDesktop ToSavedDesktop(Workspace bureau) =>
        new() { Id = bureau.Id, Nom = bureau.Nom, Disposition = bureau.Disposition.SerializeLayout() };

    /// <summary>La page de projet qu'on montre faute de page visible : la première dont l'onglet est ouvert.</summary>
    private static bool IsDefaultPage(TaskListPanel page) => !page.Projet.OngletFerme;

    /// <summary>Une page peut recevoir une demande tant que l'onglet de son projet est ouvert.</summary>
    private static bool AcceptsRequests(TaskListPanel page) => !page.Projet.OngletFerme;

    /// <summary>
    /// Vrai quand aucune IA n'est joignable : aucune des IA utilisables n'a son outil installé
    /// et son compte connecté.
    /// </summary>
    private async Task<bool> IsNoIaReachableAsync()
    {
        AppSettings conf = config;
        foreach (AiProvider ia in ModelRouter.AvailableProviders(conf))
            if (await ModelRouter.GetProviderStatusAsync(conf, ia) is { Installe: true, Connecte: true })
                return false;
        return true;
    }

    /// <summary>Une fenêtre au-dessus de la limite du projet (la plus basse des deux limites), dans la fenêtre que le projet surveille.</summary>
    private static bool IsLimitReached((string Nom, Fenetre? Fenetre, TimeSpan Duree) ligne, Project projet, double limiteGlobale, double limitePropre) =>
        ligne.Fenetre is { Active: true } fenetre
        && MatchesWindowFilter(ligne.Nom, projet.LimiteFenetre)
        && fenetre.Pourcentage >= Math.Min(limiteGlobale, limitePropre);

    /// <summary>Une tâche que la reprise au crédit concerne : celle qui tourne sur cette IA.</summary>
    private bool IsEligibleTask(Config2 tache, AiProvider ia) => orchestrateur.IsAiRunning(tache, ia);

    /// <summary>Le texte prêt d'un formulaire de consigne part dans la conversation principale.</summary>
    private async void SendChatMessageAsync(string texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return;
        saisieChat.Text = texte;
        await SubmitChatAsync();
    }

    /// <summary>Ouvre un groupe de projets (son tiroir et sa page la plus récente).</summary>
    private Task SwitchGroupAsync(string groupe)
    {
        OpenCategory(groupe, false);
        return Task.CompletedTask;
    }

    /// <summary>Les pages dont le projet a une tâche en cours : ce sont elles que la fermeture annonce.</summary>
    private bool ShouldClosePage(TaskListPanel page) => page.Projet.Taches.Any(orchestrateur.IsRunning);

    /// <summary>Range le projet dans le groupe et affiche ce groupe.</summary>
    private void ShowProjectGroup(Project projet, string groupe)
    {
        TaskListPanel? page = pagesProjets.FirstOrDefault(p => ReferenceEquals(p.Projet, projet));
        if (page != null) MoveToGroup(page, groupe);
    }
    /// <summary>Cache ou montre une catégorie sur le tableau des idées ; le réglage est enregistré puis relu.</summary>
    private void SetIdeaCategoryHidden(string nom, bool cachee)
    {
        HashSet<string> cachees = config.IdeesCategoriesCachees.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (cachee) cachees.Add(nom);
        else cachees.Remove(nom);
        AppSettings.SaveOverrides(new Dictionary<string, string>
        {
            [Resources.StringResources.GetString1524()] = string.Join(Resources.StringResources.GetString366(), cachees)
        });
        config = AppSettings.LoadSettings();
        bulles.CategoriesCachees = config.IdeesCategoriesCachees;
        bulles.Rebuild();
        RefreshCategoryButton();
    }

    /// <summary>Le « nouveau projet » d'un menu : la fiche du nouveau projet s'ouvre une fois le menu refermé.</summary>
    private void ScheduleNewProject() =>
        BeginInvoke(new Action(() => new ToolbarHandlers { window = this }.OnRefreshAsyncClick(this, EventArgs.Empty)));

    /// <summary>
    /// Les nouveautés de la version installée : elles comptent dès lors comme vues (le bouton des
    /// nouveautés disparaît), puis les notes de sa publication sont montrées quand la source des
    /// mises à jour les donne.
    /// </summary>
    private async Task SaveStateAsync(bool auto)
    {
        Version actuelle = UpdateService.Actuelle;
        AppSettings.SaveOverrides(UpdateNotifier.BuildVersionOnlyData(actuelle));
        config = AppSettings.LoadSettings();
        HideNotification();
        UpdateService.Publication? publication;
        try
        {
            publication = await UpdateService.FindLatestPublicationAsync(config, System.Threading.CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Opened at start-up, a failed read stays silent; asked for, it is reported.
            if (!auto) ErrorReporter.Report(ex, false);
            return;
        }
        if (publication is { } notes && notes.Numero == actuelle && !string.IsNullOrWhiteSpace(notes.Notes) && !IsDisposed)
            MessageDialog.Ask(this, notes.Notes.Trim(), Resources.StringResources.AppTitle());
    }

    /// <summary>Lie ou délie les projets d'une catégorie (même geste que le menu du groupe).</summary>
    private void ToggleCategoryLink(string groupe) =>
        new CategoryMenuState { owner = this, groupe = groupe }.ToggleGroupLink();

    /// <summary>Reprend une tâche dans une conversation claude.ai : le compte rendu de la tâche ouvre une nouvelle conversation.</summary>
    private void ContinueOnClaudeAi(Project projet, Config2 tache)
    {
        ShowBloc(Resources.StringResources.Jp());
        GetActivePage().NavigateTo(Resources.StringResources.GetString4800() + Uri.EscapeDataString(ConversationStore.Truncate(BuildTaskReport(projet, tache), 6000)));
    }
}
