/*
 * Holds the dashboard form's shared state and handles update announcements, installing an update
 * from a file the user picks, community feedback posts turned into queued tasks, provider and
 * account labels for the account tab, and account changes and connection losses. A community post
 * moves between ItemStatus values: SendFeedbackItem and SendFeedbackItems queue a task through the
 * orchestrator and link the posts to it. ProcessCommunityItems returns posts whose task has
 * vanished, and ApplyCorrection closes a post. Each of these changes goes through RefreshProject,
 * which saves every project, writes the project report and refreshes the open community windows.
 * OnAccountChanged clears the back-off state that HandleConnectionLoss grows on each loss.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    private readonly Dictionary<string, WindowSlot> surfaces = [];
    private readonly Panel centreWorkspace;
    private readonly List<CollapsiblePanel> blocsGlobaux = [];
    private readonly Dictionary<CollapsiblePanel, PanelHostForm> fenetres = [];
    private readonly HashSet<string> connus = [];
    private readonly Dictionary<string, DateTimeOffset> utilises = [];
    private readonly SlidingTabPanel bandeSous = new();
    private readonly Panel tiroirModules;
    private readonly List<string> modulesRanges = [];
    private readonly System.Windows.Forms.Timer animationTiroir;
    private readonly Stopwatch horlogeTiroir = new();
    private readonly StatusBadge boutonConnexion;
    private readonly System.Windows.Forms.Timer veilleConnexions;
    private readonly MonitorState etat;
    private readonly List<Project> projets;
    private AppSettings config;
    private readonly FlowLayoutPanel barreOnglets;
    /// <summary>
    /// One tooltip component shared by the tab strip, the update badge and the account tab; tips
    /// appear after 500 ms.
    /// </summary>
    private readonly ToolTip bullesOnglets = new() { InitialDelay = 500 };
    private readonly Panel pages;
    private readonly TableLayoutPanel pageWorkspace;
    private readonly TableLayoutPanel bandeau;
    private readonly Panel bandeOnglets;
    private readonly FlowLayoutPanel droiteBandeau;
    private readonly PartStrip quotaMini;
    private readonly ChatView pageClaudeAi;
    private readonly TextBox barreSujet;
    private readonly List<(DateTime qui, string texte)> evenements = [];
    /// <summary>
    /// Ticks every 8000 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterieIdees = new() { Interval = 8000 };
    private System.Windows.Forms.Control[]? zoneIdees;
    /// <summary>
    /// One page per project; lookups match on Projet and take the first hit.
    /// </summary>
    private readonly List<TaskListPanel> pagesProjets = [];
    /// <summary>
    /// Read with GetValueOrDefault when a community window asks, so a project with no run yields
    /// the default value.
    /// </summary>
    private readonly Dictionary<Project, ProjectRun> veillesEnCours = [];
    /// <summary>
    /// Open community windows, at most one per project; each window removes itself on FormClosed.
    /// </summary>
    private readonly List<ProjectForm> fenetresCommunaute = [];
    private readonly Label resumeTaches;
    private readonly UsageCard blocCinqHeures;
    private readonly UsageCard blocSeptJours;
    private readonly Label statut;
    private readonly SpellCheckTextBox saisieChat;
    private readonly List<MessageChat> messages;
    private readonly NotifyIcon icone;
    private readonly System.Windows.Forms.Timer minuterie;
    private readonly System.Windows.Forms.Timer minuterieReset;
    /// <summary>
    /// Set to the current time each time OnAccountChanged runs.
    /// </summary>
    private DateTimeOffset compteLuLe;
    /// <summary>
    /// Reset to DateTimeOffset.MinValue on every account change.
    /// </summary>
    private DateTimeOffset derniereTentative;
    private readonly StatusBadge boutonMiseAJour;
    private DateTimeOffset miseAJourVerifieeLe;
    private readonly Dictionary<Project, string> etatsSeuil = [];
    private readonly Panel reperePlace;
    private readonly Label consommation;
    private string? bulleQuota;
    private readonly HashSet<string> logicielsVerifies = [];
    private DateTimeOffset licenceEssayeeLe;
    private readonly List<(UsageCard cinq, UsageCard sept, Label consommation)> quotas = [];
    private readonly List<(TaskDashboard.ProjectOverviewPanel Carte, Label Titre)> projetsVues = new();
    private readonly List<Dashboard2.ActivityTimeline> historiques;
    private readonly Dictionary<CollapsiblePanel, Action> nettoyages = [];
    private readonly List<string> annulations;
    private readonly List<string> retablissements;
    private readonly List<PinnedNote> memos;
    private DateTime memosCachesJusquA;
    private DateTime prochaineBascule;

    /// <summary>
    /// Compares the version number with the publication already stored, so a repeated announcement
    /// of the same number refreshes the badge and tooltip but notifies only once.
    /// </summary>
    private void ShowUpdateAvailable(UpdateService.Publication publication)
    {
        bool dejaAnnoncee = miseAJourDisponible?.Numero == publication.Numero;
        miseAJourDisponible = publication;
        // Three fields of the version, for example 2.4.1.
        string numero = publication.Numero.ToString(3);
        boutonMiseAJour.ShowMessage(numero);
        // After line endings are normalised and the text is split on '\n', lines are trimmed and
        // blanks dropped. The first remaining line is skipped, at most four more are kept, and
        // leading '-', '*' and spaces are stripped from each. Notes such as "Title", "- A", "", "*
        // B" give "A" and "B".
        string notes = string.Join(StringResources.CR(), publication.Notes.ReplaceLineEndings(StringResources.CR()).Split('\n')
            .Select(ligne => ligne.Trim())
            .Where(ligne => ligne.Length > 0)
            .Skip(1)
            .Take(4)
            .Select(ligne => ligne.TrimStart('-', '*', ' ')));
        // The notes are added to the tooltip only when the joined text differs from
        // StringResources.BR().
        bullesOnglets.SetToolTip(boutonMiseAJour,
            Translator.Translate(StringResources.dA() + numero + StringResources.arL() + UpdateService.NomActuel + StringResources.arl())
            + (notes != StringResources.BR() ? StringResources.cH() + notes : StringResources.BR()));
        if (!dejaAnnoncee)
        {
            Notify(StringResources.arM() + numero + StringResources.arm());
        }
    }

    private void PickAndInstallUpdate(IWin32Window proprietaire)
    {
        // The user profile's downloads folder is the starting directory only when it exists.
        string telechargements = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.aiP());
        using OpenFileDialog dialogue = new()
        {
            Title = Translator.Translate(StringResources.arN()),
            Filter = Translator.Translate(StringResources.arn()) + StringResources.arO(),
            InitialDirectory = Directory.Exists(telechargements) ? telechargements : StringResources.BR(),
        };
        // Cancelling the dialog leaves everything untouched.
        if (dialogue.ShowDialog(proprietaire) != DialogResult.OK)
        {
            return;
        }

        Version version;
        // PrepareInstaller returns the installer's version. I/O, invalid-data and access errors
        // are shown as a warning; any other exception propagates.
        try
        {
            version = UpdateService.PrepareInstaller(dialogue.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageDialog.Ask(proprietaire, ex.Message, StringResources.bc(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string actuelle = UpdateService.Actuelle.ToString(3);
        // The wording depends on whether the picked version is strictly newer than the running
        // one; picking 2.4.0 while 2.4.1 runs takes the first branch.
        string question = !(version > UpdateService.Actuelle)
            ? StringResources.aro() + version.ToString(3) + StringResources.arP() + actuelle + StringResources.arp()
            : StringResources.arQ() + version.ToString(3) + StringResources.arq() + actuelle + StringResources.arR();
        // Declining removes the prepared download.
        if (MessageDialog.Ask(proprietaire, question, StringResources.bc(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            UpdateService.CleanupDownloads();
            return;
        }

        // If the restart cannot be arranged, the download is removed and the message shown, and
        // the application keeps running.
        try
        {
            UpdateService.RestartApplication();
        }
        catch (InvalidOperationException ex)
        {
            UpdateService.CleanupDownloads();
            MessageDialog.Ask(proprietaire, ex.Message, StringResources.bc(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        (Form.ActiveForm as SettingsForm)?.Close();
        // The flag is set before Quit is queued with BeginInvoke, so Quit runs only after this
        // handler has returned.
        installationMiseAJour = true;
        BeginInvoke(new Action(Quit));
    }

    /// <summary>
    /// Calls both generators and completes once both tasks finish; a fault in either one shows up
    /// in the combined task.
    /// </summary>
    private Task WaitForBackgroundTasks() => Task.WhenAll(GenerateResumesAsync(), GenerateReportsAsync());

    /// <summary>
    /// Does nothing when no page exists for the project; otherwise it navigates first and then
    /// shows the task if one is given.
    /// </summary>
    private void FocusTaskPage(Project projet, Config2? tache)
    {
        TaskListPanel? page = pagesProjets.FirstOrDefault(p => p.Projet == projet);
        if (page is null)
        {
            return;
        }

        NavigateToPage(page);
        if (tache is not null)
        {
            page.ShowTask(tache);
        }
    }

    /// <summary>
    /// A post still EnCours whose TacheId matches no task of its project goes back to ATraiter. A
    /// project is refreshed only if one of its posts changed, and each refresh saves the whole
    /// project list.
    /// </summary>
    private void ProcessCommunityItems()
    {
        foreach (Project projet in projets)
        {
            List<CommunityPost> orphelins = projet.Communaute
                .Where(f => f.Etat == ItemStatus.EnCours && !projet.Taches.Any(t => t.Id == f.TacheId))
                .ToList();
            foreach (CommunityPost item in orphelins)
            {
                item.Etat = ItemStatus.ATraiter;
            }
            if (orphelins.Count > 0)
            {
                RefreshProject(projet);
            }
        }
    }

    /// <summary>
    /// Corrige is set before the dialog opens. The log line reads ReponduLe after the dialog
    /// closes, so an answer given there adds the extra text.
    /// </summary>
    private void ApplyCorrection(Project projet, Config2 tache, CommunityPost eleve)
    {
        eleve.Etat = ItemStatus.Corrige;
        AnswerDialog.ShowAnswerDialog(ActiveForm ?? this, projet, eleve, tache, GetConfig);
        RefreshProject(projet);
        LogEvent(StringResources.arr() + projet.Nom + StringResources.acc() + eleve.Titre + StringResources.arS() + (eleve.ReponduLe.HasValue ? StringResources.ars() : StringResources.BR()) + StringResources.CM());
    }

    /// <summary>
    /// Saves the full project list, not only this project. A failure to write the report is handed
    /// to ErrorReporter, and the windows are refreshed anyway.
    /// </summary>
    private void RefreshProject(Project projet)
    {
        ProjectStore.SaveProjects(projets);
        try { Feedback.WriteProjectReport(projet); } catch (IOException ex) { ErrorReporter.Report(ex, true); } catch (UnauthorizedAccessException ex) { ErrorReporter.Report(ex, true); }
        RefreshCommunityWindows();
    }

    private void RefreshCommunityWindows()
    {
        // Every open community window is refreshed, whichever project changed.
        foreach (ProjectForm f in fenetresCommunaute) f.RefreshView();
        RefreshStatus();
    }

    private void OpenProjectCommunity(TaskListPanel p) => OpenCommunityWindow(p.Projet);

    /// <summary>
    /// Reuses the window already open for this project. Otherwise it builds one wired to this
    /// form's callbacks, with the configuration resolved for that project on each call.
    /// </summary>
    private void OpenCommunityWindow(Project projet)
    {
        ProjectForm? existante = fenetresCommunaute.FirstOrDefault(f => f.Projet == projet);
        if (existante is not null) { existante.Activate(); return; }
        ProjectForm fenetre = new(projet, VerifyProjectAsync, SendFeedbackItem, SendFeedbackItems, RefreshProject, p => veillesEnCours.GetValueOrDefault(p), () => ResolveConfig(projet));
        fenetre.FormClosed += (_, _) => fenetresCommunaute.Remove(fenetre);
        fenetresCommunaute.Add(fenetre);
        fenetre.Show(this);
    }

    /// <summary>
    /// The user edits the generated prompt; a null result (cancelled) aborts before anything
    /// changes.
    /// </summary>
    private void SendFeedbackItem(Project projet, CommunityPost eleve)
    {
        string? consigne = InputDialog.ShowInputDialog(
            ActiveForm ?? (IWin32Window)this,
            StringResources.arT(),
            StringResources.art(),
            Feedback.BuildFeedbackPrompt(projet, eleve).TrimEnd() + StringResources.arU(),
            true,
            false);
        if (consigne is null) return;
        // Line endings are normalised before the pattern replacement, so it sees one kind of line
        // break.
        consigne = Regex.Replace(consigne.ReplaceLineEndings(StringResources.CR()), StringResources.aru(), StringResources.BR());
        // The queue is enabled before the task is created in the EnAttente state.
        orchestrateur.EnableQueue(projet);
        orchestrateur.CreateTask(projet, consigne, JobState.EnAttente);
        eleve.Etat = ItemStatus.EnCours;
        // The post is linked to the last entry of projet.Taches read after CreateTask, so this
        // statement must stay after the CreateTask call.
        eleve.TacheId = projet.Taches[^1].Id;
        RefreshProject(projet);
        if (pagesProjets.FirstOrDefault(p => p.Projet == projet) is { } page) NavigateToPage(page);
    }

    /// <summary>
    /// With no posts nothing happens; a single post takes the single-post path and its own dialog.
    /// </summary>
    private void SendFeedbackItems(Project projet, IReadOnlyList<CommunityPost> eleves)
    {
        if (eleves.Count == 0) return;
        if (eleves.Count == 1) { SendFeedbackItem(projet, eleves[0]); return; }
        string? consigne = InputDialog.ShowInputDialog(ActiveForm ?? this, Translator.Translate(StringResources.arV()), Translator.Translate(StringResources.arv() + eleves.Count + StringResources.arW()), Feedback.BuildFeedbackReport(projet, eleves).TrimEnd() + StringResources.arU(), true, false);
        if (consigne is null) return;
        consigne = Regex.Replace(consigne.ReplaceLineEndings(StringResources.CR()), StringResources.aru(), StringResources.BR());
        // Only posts whose Titre still appears in the edited prompt are sent. Deleting one title
        // out of three links the other two to the same task Id; deleting all of them queues
        // nothing.
        List<CommunityPost> vises = eleves.Where(f => consigne.Contains(f.Titre)).ToList();
        if (vises.Count == 0) return;
        orchestrateur.EnableQueue(projet);
        orchestrateur.CreateTask(projet, consigne, JobState.EnAttente);
        string idTache = projet.Taches[^1].Id;
        foreach (CommunityPost f in vises) { f.Etat = ItemStatus.EnCours; f.TacheId = idTache; }
        RefreshProject(projet);
        LogEvent(StringResources.arr() + projet.Nom + StringResources.Cn() + vises.Count + StringResources.arw());
        if (pagesProjets.FirstOrDefault(p => p.Projet == projet) is { } page) NavigateToPage(page);
    }

    /// <summary>
    /// The project argument is ignored; the same translated label is returned for any project.
    /// </summary>
    private string GetStatusLabel(Project? projet = null) => Translator.Translate(StringResources.arX());

    /// <summary>
    /// Falls back to the current project; with no project at all the global settings are returned
    /// unchanged.
    /// </summary>
    private AppSettings ResolveConfig(Project? projet)
    {
        projet ??= GetCurrentProject();
        return projet is null ? config : ModelRouter.ConfigFor(config, projet, default);
    }

    private (AiProvider Fournisseur, Color Couleur) GetProviderColor(Project? projet = null)
    {
        AppSettings reglages = ResolveConfig(projet);
        // The configured provider is used only when Claude is not marked unavailable and
        // FournisseurIa differs from StringResources.BR(); otherwise it is Claude.
        AiProvider fournisseur = !ModelRouter.IsClaudeUnavailable(reglages) && reglages.FournisseurIa != StringResources.BR()
            ? ModelRouter.ProviderOf(reglages)
            : AiProvider.Claude;
        // The muted colour is used only when the provider is Claude, Claude is unavailable and the
        // account is not connected.
        bool discret = fournisseur == AiProvider.Claude && ModelRouter.IsClaudeUnavailable(reglages) && compte is not { Connecte: true };
        return (fournisseur, discret ? Palette2.TexteDiscret : SetupWizardForm.GetProviderColor(fournisseur));
    }

    private string BuildTooltipText(Project? projet = null)
    {
        AppSettings reglages = ResolveConfig(projet);
        string texte;
        // Branches are tried in order: no AI, another configured provider, a connected Claude
        // account, then the not-connected text. Each result gets a second translated line.
        if (WriteGate.AucuneIa)
        {
            texte = Translator.Translate(StringResources.arx());
        }
        else if (!ModelRouter.IsClaudeUnavailable(reglages) && reglages.FournisseurIa != StringResources.BR())
        {
            AiProvider fournisseur = ModelRouter.ProviderOf(reglages);
            string nom = ModelRouter.ProviderDisplayName(fournisseur);
            string detail;
            // Without access, the subscription name is shown only when it belongs to the same
            // provider, with the provider name prefix removed.
            if (!ModelRouter.HasAccessToCurrent(reglages))
            {
                Abonnement? abonnement = ModelRouter.ActiveSubscription(reglages);
                detail = abonnement is not null && abonnement.Fournisseur == fournisseur
                    ? StringResources.DB() + abonnement.Nom.Replace(nom + StringResources.bu(), StringResources.BR())
                    : StringResources.BR();
            }
            else
            {
                detail = StringResources.DB() + Translator.Translate(StringResources.aHn());
            }
            texte = nom + detail;
        }
        else if (compte is { Connecte: true })
        {
            // Shows only the part of the email before '@', or a translated fallback when there is
            // no email.
            string utilisateur = compte.Email?.Split('@')[0] ?? Translator.Translate(StringResources.aBj());
            string? abonnement = compte.Abonnement;
            texte = StringResources.arY() + utilisateur + (abonnement != null ? StringResources.DB() + ClaudeCli.NormalizeFormulaKey(abonnement) : StringResources.BR());
        }
        else
        {
            texte = StringResources.arY() + Translator.Translate(StringResources.MS());
        }
        return texte + StringResources.CR() + Translator.Translate(StringResources.ary());
    }

    private void UpdateAccountTab()
    {
        if (ongletCompte is null)
        {
            return;
        }

        // Below LargeurCompteEntier the short text is shown, but AccessibleName always carries the
        // full label.
        string texte = ClientSize.Width < LargeurCompteEntier ? StringResources.arZ() : GetStatusLabel();
        // Text and tooltip are assigned only when they change, so repeated calls leave the
        // controls as they are.
        if (ongletCompte.Text != texte)
        {
            ongletCompte.Text = texte;
        }
        ongletCompte.AccessibleName = GetStatusLabel();
        string bulle = BuildTooltipText();
        if (bullesOnglets.GetToolTip(ongletCompte) != bulle)
        {
            bullesOnglets.SetToolTip(ongletCompte, bulle);
        }
    }

    /// <summary>
    /// The simple screen wins only while it is visible and not disposed; otherwise the visible task
    /// page's project is used, or null.
    /// </summary>
    private Project? GetCurrentProject()
    {
        ProjectScreen ecran = ecranSimple;
        if (ecran is null || !ecran.Visible || ecran.IsDisposed)
        {
            return pageVisible is TaskListPanel page ? page.Projet : null;
        }

        return ecran.ProjetCourant;
    }

    private void OnAccountChanged(EtatCompte nouveau)
    {
        if (!nouveau.Connecte)
        {
            ErrorLog.WriteLog(StringResources.arz(), StringResources.aSA(), StringResources.aSa());
        }
        compte = nouveau;
        compteLuLe = DateTimeOffset.Now;
        string? precedent = etat.Compte;
        string? courant = nouveau.Connecte ? nouveau.Email : null;
        string message;
        // When accounts are kept, a disconnect only backs up. The same email keeps the stored
        // data, while a different email stores the previous account's data and restores the new
        // one's.
        if (config.ConserverCompte)
        {
            if (!nouveau.Connecte)
            {
                FileWriter.Backup(StringResources.aSB());
                message = StringResources.aSb();
            }
            else if (courant == precedent)
            {
                message = StringResources.aSC() + nouveau.Libelle + StringResources.aSc();
            }
            else
            {
                FileWriter.Backup(StringResources.aSD());
                etat.StoreAccount(precedent);
                etat.RestoreAccount(courant);
                etat.Compte = courant;
                Mesure? derniere = etat.Derniere;
                message = derniere is null
                    ? StringResources.aSd() + nouveau.Libelle + StringResources.aSE()
                    : StringResources.aSd() + nouveau.Libelle + StringResources.aSe() + TextFormatter.FormatTimestamp(derniere.Timestamp) + StringResources.aSF();
            }
        }
        else
        {
            // Without keeping accounts, the last measure and the alerts are dropped on every
            // change.
            etat.Compte = courant;
            etat.Derniere = null;
            etat.Alertes.Clear();
            message = nouveau.Connecte ? StringResources.aSd() + nouveau.Libelle + StringResources.aSG() : StringResources.aSf();
        }
        etat.Save();
        // Clears the back-off state, so a later loss starts again from the first delay.
        derniereTentative = DateTimeOffset.MinValue;
        pauseConnexion = null;
        coupures = 0;
        UpdateAccountTab();
        Notify(message);
        UpdateQuotaDisplay();
        RefreshStatus();
        // A disconnected account stops here: no ping and no task dispatch.
        if (!nouveau.Connecte)
        {
            return;
        }
        // Pings only when monitoring is active or a project is open, and no limit window is found.
        if (etat.Actif || HasOpenProjects())
        {
            if (FindLimitWindow() is null)
            {
                PingAsync();
            }
        }
        orchestrateur.DispatchReadyTasks();
    }

    private void HandleConnectionLoss(string raison)
    {
        // While a pause is running, further losses are ignored; a null pause compares false, so
        // the first loss goes through.
        if (pauseConnexion > DateTimeOffset.Now)
        {
            return;
        }

        coupures++;
        // The delay index is the loss count minus one, capped at the last entry: with three
        // delays, the fourth and later losses all wait the third.
        pauseConnexion = DateTimeOffset.Now + AttentesApresEchec[Math.Min(coupures - 1, AttentesApresEchec.Length - 1)];
        raisonConnexion = raison == StringResources.ado() ? StringResources.aSH() : StringResources.aSg();
        // The backup is taken only on the first loss since the last account change.
        if (coupures == 1)
        {
            FileWriter.Backup(StringResources.aSh());
        }
        Notify(raisonConnexion + StringResources.aSI() + TextFormatter.FormatTimestamp(pauseConnexion.Value) + StringResources.CM());
        if (raison == StringResources.ado())
        {
            // The account refresh runs in the background and is not awaited.
            _ = RefreshAccountAsync();
        }
    }
}
