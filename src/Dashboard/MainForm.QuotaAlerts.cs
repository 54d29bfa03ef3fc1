/*
 * Builds the status and alert text for connection, session, weekly, credit and threshold limits,
 * and suspends or pauses tasks once those limits or pause deadlines are reached. GetProjectStatus
 * tries a fixed chain of checks and returns the first non-null message, so the order of the checks
 * sets which alert wins. The builders read shared form state (config, etat, pauseConnexion,
 * projets, ouverts), and several methods reload config from AppSettings first so they see what was
 * just saved. RescheduleTasks, ScheduleCreditResumes and ApplyPauseExpiry act on the same limits
 * by passing tasks to orchestrateur.SuspendTask with a resume time, while NotifyThresholdChanges
 * keeps etatsSeuil so a project is announced only when its state string changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using AiSelection;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens the provider dialog and then refreshes what depends on its result; the provider and
    /// access flag are captured first so that changes can be detected once the dialog closes.
    /// </summary>
    private void OpenSettingsAndRefresh()
    {
        config = AppSettings.LoadSettings();
        // Snapshot of (provider, access) from before the dialog; the check after a Change compares
        // against it.
        var previous = (config.FournisseurIa, ModelRouter.HasAccessToCurrent(config));

        var project = GetCurrentProject();
        using (var dialogue = new AiProvidersForm(ShowAccountDialog, project, orchestrateur.RefreshAll))
        {
            dialogue.ShowDialog(this);
            // These two calls run on every close of the dialog, whether or not anything was
            // changed.
            RunBackgroundAsync();
            WriteGate.RaiseChanged();
            if (dialogue.ProjetModifie && project != null)
            {
                // Settings are reloaded because the dialog may have saved new values, and the
                // project message must describe those values.
                config = AppSettings.LoadSettings();
                // Three wordings: no switchable provider and no project provider names the global
                // provider; no switchable provider but a project provider names the project's
                // active one; otherwise the model label and the switch-limit note, or a default
                // text when the note is null.
                var message = !ModelRouter.HasSwitchableProvider(project)
                    ? string.IsNullOrEmpty(project.FournisseurIa)
                        ? StringResources.GetString2176() + project.Nom + StringResources.GetString4593() +
                          ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)) + StringResources.GetString1096()
                        : StringResources.GetString2176() + project.Nom + StringResources.GetString4594() +
                          ModelRouter.ProviderDisplayName(ModelRouter.ActiveProviderFor(config, project)) + StringResources.GetString232()
                    : StringResources.GetString2176() + project.Nom + StringResources.GetString4595() +
                      ModelRouter.ModelLabel(config, project) + StringResources.GetString4596() +
                      (ModelRouter.SwitchLimitNote(config, project) ?? StringResources.GetString3988()) + StringResources.GetString232();
                Notify(Translator.Translate(message));
            }

            // When Change is false and the project was not modified, nothing else runs; a
            // project-only edit refreshes the tab, status and dispatch but skips the quota refresh
            // below.
            if (!dialogue.Change)
            {
                if (!dialogue.ProjetModifie)
                    return;
                UpdateAccountTab();
                RefreshStatus();
                orchestrateur.DispatchReadyTasks();
                return;
            }

            config = AppSettings.LoadSettings();
            UpdateAccountTab();
            var hasAccess = ModelRouter.HasAccessToCurrent(config);
            // Notifies only when the provider or the access flag differs from the snapshot, e.g.
            // the same provider going from no access to access still announces.
            if (config.FournisseurIa != previous.Item1 || hasAccess != previous.Item2)
                Notify(hasAccess
                    ? Translator.Translate(StringResources.GetString4597() + ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)) + StringResources.GetString4598())
                    : Translator.Translate(StringResources.GetString4597() + ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)) + StringResources.GetString232()));
            // Fire-and-forget: the account refresh is not awaited, so the quota display below may
            // still show older data.
            if (ShouldOpenQuotaPage())
                _ = RefreshAccountAsync();
            UpdateQuotaDisplay();
            RefreshStatus();
            orchestrateur.DispatchReadyTasks();
        }
    }

    /// <summary>
    /// Returns null when ConserverCompte is off or there are no lines; the stored accounts passing
    /// HasPersonalizedSurface are listed by key, newest RangeeLe first, and the current account
    /// with its last measure is put at the top, e.g. two stored accounts plus a current one give
    /// three lines.
    /// </summary>
    private string BuildAccountSummary()
    {
        if (!config.ConserverCompte)
            return null;
        var lines = etat.Comptes.Where(HasPersonalizedSurface).OrderByDescending(e => e.Value.RangeeLe).Select(e =>
            e.Key).ToList();
        if (etat.Compte != null)
            lines.Insert(0, StringResources.GetString4599() + etat.Compte + StringResources.GetString235() + FormatMeasure(etat.Derniere));
        return lines.Count == 0 ? null : StringResources.GetString4600() + string.Join(StringResources.GetString242(), lines);
    }

    /// <summary>
    /// A null measure yields a fixed text; otherwise both window usages and the measure time in
    /// local time are joined.
    /// </summary>
    private static string FormatMeasure(SuiviClaude.Mesure mesure)
    {
        return mesure == null
            ? StringResources.GetString4601()
            : StringResources.GetString467() +
              FormatWindowUsage(mesure.CinqHeures) +
              StringResources.GetString4602() +
              FormatWindowUsage(mesure.SeptJours) +
              StringResources.GetString4603() +
              mesure.Timestamp.ToLocalTime().ToString(StringResources.GetString4604()) +
              StringResources.GetString381();
    }

    /// <summary>
    /// The update block wins over every other status.
    /// </summary>
    private string GetStatusText()
    {
        if (bloqueParMiseAJour)
            return StringResources.GetString4605();
        // modes holds the distinct DependsOnAccount values of tracked projects: none falls back to
        // IsClaudeUnavailable, one value is used as is, and both true and false give null because
        // no single status fits every project.
        var modes = projets.Where(IsTrackedProject).Select(DependsOnAccount).Distinct().ToList();
        return modes.Count switch
        {
            0 => GetConnectionStatus(ModelRouter.IsClaudeUnavailable(config)),
            1 => GetConnectionStatus(modes[0]),
            _ => null
        };
    }

    private string GetConnectionStatus(bool usesAccount)
    {
        if (!usesAccount)
        {
            // pauseConnexion is read once into a local, so the null check and the time comparison
            // use the same value.
            var pause = pauseConnexion;
            if (pause is { } until && until > DateTimeOffset.Now)
                return raisonConnexion + StringResources.GetString4606() + TextFormatter.FormatTimestamp(until);
            return null;
        }

        // Checks run in order: WriteGate.SansAbonnement, a disconnected account, an active pause,
        // then the quota alert; a null compte passes the Connecte check.
        if (WriteGate.SansAbonnement)
            return StringResources.GetString4607();
        if (compte is { Connecte: false })
            return config.ConserverCompte ? StringResources.GetString4609() : StringResources.GetString4608();
        var pauseUntil = pauseConnexion;
        if (pauseUntil is { } resume && resume > DateTimeOffset.Now)
            return raisonConnexion + StringResources.GetString4606() + TextFormatter.FormatTimestamp(resume);
        // The prefix shows LimiteCredit only when it is below 99.5; 99.5 or more is treated as no
        // custom limit throughout this code.
        var threshold = config.CreditLimitFor(null);
        return BuildQuotaAlert(threshold, config.LimiteCredit < 99.5
            ? StringResources.GetString4610() + config.LimiteCredit.ToString(StringResources.GetString387()) + StringResources.GetString4611()
            : StringResources.GetString138());
    }

    /// <summary>
    /// Combines the connection status with the project's own limits; each later check runs only
    /// while the status is still null.
    /// </summary>
    private string GetProjectStatus(Project project)
    {
        var usesAccount = ModelRouter.IsClaudeFallback(config, project);
        var status = GetConnectionStatus(usesAccount);
        if (status == null)
        {
            if (usesAccount)
            {
                status = GetSessionQuotaMessage(project);
                if (status == null)
                    status = GetWeeklyQuotaMessage(project);
                if (status == null)
                    status = project.LimiteCredit is { } limit && config.CreditLimitFor(project) < config.CreditLimitFor(null)
                        ? BuildQuotaAlert(
                            config.CreditLimitFor(project),
                            StringResources.GetString4612() + limit.ToString(StringResources.GetString387()) + StringResources.GetString383() +
                            GetWindowLabel(project.LimiteFenetre) +
                            StringResources.GetString4613(),
                            project.LimiteFenetre)
                        : null;
            }
            else
                status = GetCreditQuotaMessage(project);

            if (status == null)
                status = BuildThresholdMessage(config, project);
        }

        return status;
    }

    /// <summary>
    /// Returns null unless the project opted in through ContinuerAuSeuil or a
    /// BasculeSession/BasculeSemaine value, and also when the effective provider is exhausted or
    /// has no threshold.
    /// </summary>
    internal static string BuildThresholdMessage(AppSettings config, Project project)
    {
        if (!project.ContinuerAuSeuil && project.BasculeSession == null && project.BasculeSemaine == null)
            return null;
        var provider = ModelRouter.EffectiveProvider(config, project, null);
        if (QuotaTracker.IsExhausted(config, provider) || QuotaTracker.FindThreshold(config, project, provider) is not { } threshold)
            return null;
        QuotaService.RefreshQuota(config, provider, false);
        var recharge = threshold.Recharge != null
            ? StringResources.GetString4615() + TextFormatter.FormatTimestamp(threshold.Recharge.Value)
            : StringResources.GetString4614();
        // The wording depends on whether the project's provider chain holds more than one
        // provider.
        var scope = ModelRouter.FullProviderChain(config, project).Count > 1 ? StringResources.GetString4617() : StringResources.GetString4616();
        return StringResources.GetString4618() + threshold.Phrase(provider) + StringResources.GetString2702() + scope + recharge;
    }

    /// <summary>
    /// Announces threshold state changes per open project; the last state of each project is kept
    /// in etatsSeuil.
    /// </summary>
    private void NotifyThresholdChanges()
    {
        foreach (var project in ouverts)
        {
            if (project.BasculeSession == null && project.BasculeSemaine == null)
            {
                // Dropping the entry means that a project which turns switching on again later is
                // compared against the default state and announced anew.
                etatsSeuil.Remove(project);
                continue;
            }

            var fallback = ModelRouter.ResolveProvider(config, project);
            var active = ModelRouter.EffectiveProvider(config, project, null);
            var state = StringResources.GetString138();
            var message = StringResources.GetString138();
            // First case: a threshold applies to the active provider. Second case: the active
            // provider differs from the one ResolveProvider gives, and that one is not exhausted
            // but has a threshold.
            if (BuildThresholdMessage(config, project) != null &&
                QuotaTracker.FindThreshold(config, project, active) is { } threshold)
            {
                state = StringResources.GetString4619() + ModelRouter.ProviderKey(active);
                var recharge = threshold.Recharge != null
                    ? StringResources.GetString4623() + TextFormatter.FormatTimestamp(threshold.Recharge.Value)
                    : StringResources.GetString4622();
                message = threshold.Phrase(active) + StringResources.GetString4620() + project.Nom + StringResources.GetString4621() +
                          recharge + StringResources.GetString4624();
            }
            else if (active != fallback && !QuotaTracker.IsExhausted(config, fallback) &&
                     QuotaTracker.FindThreshold(config, project, fallback) != null)
            {
                state = StringResources.GetString4625() + ModelRouter.ProviderKey(active);
                message = StringResources.GetString2176() + project.Nom + StringResources.GetString413() +
                          ModelRouter.DescribeFallbackReason(config, project, active)
                          + StringResources.GetString232();
            }

            // Change detection: going from the default state to X notifies, a second call with X
            // stays silent, and a return to the default is stored without a notice.
            var previous = etatsSeuil.GetValueOrDefault(project, StringResources.GetString138());
            etatsSeuil[project] = state;
            if (state != StringResources.GetString138() && state != previous)
                Notify(StringResources.GetString4626() + message);
        }
    }

    /// <summary>
    /// Needs the module, a LimiteSession and a session whose Item2 is still in the future; a share
    /// at or above the limit gives the message, e.g. share 85 with limit 80 alerts, share 79.9 does
    /// not.
    /// </summary>
    private string GetSessionQuotaMessage(Project project)
    {
        if (!ModuleRegistry.IsModuleAllowed(StringResources.GetString458()))
            return null;
        if (project.LimiteSession is not { } limit || UsageTracker.Session is not { } session ||
            session.Item2 <= DateTimeOffset.Now)
            return null;
        var share = UsageTracker.ProjectSessionShare(project);
        return share < limit
            ? null
            : StringResources.GetString4627() + share.ToString(StringResources.GetString236()) + StringResources.GetString4628() +
              limit.ToString(StringResources.GetString236()) +
              StringResources.GetString4629() +
              TextFormatter.FormatTimestamp(session.Item2);
    }

    /// <summary>
    /// Same rule as the session check, applied to the LimiteSemaine value and to
    /// UsageTracker.Semaine.
    /// </summary>
    private string GetWeeklyQuotaMessage(Project project)
    {
        if (!ModuleRegistry.IsModuleAllowed(StringResources.GetString458()))
            return null;
        if (project.LimiteSemaine is not { } limit || UsageTracker.Semaine is not { } week ||
            week.Item2 <= DateTimeOffset.Now)
            return null;
        var share = UsageTracker.ProjectWeeklyShare(project);
        return share < limit
            ? null
            : StringResources.GetString4630() + share.ToString(StringResources.GetString236()) + StringResources.GetString4628() +
              limit.ToString(StringResources.GetString236()) +
              StringResources.GetString4631() +
              TextFormatter.FormatTimestamp(week.Item2);
    }

    private string GetCreditQuotaMessage(Project project)
    {
        // A limit of 99.5 or more counts as no limit, matching the cut-off used in
        // GetConnectionStatus.
        if (project.LimiteCredit is not { } limit || limit >= 99.5)
            return null;
        var provider = ModelRouter.ActiveProviderFor(config, project);
        if (FindLatestWindow(config, provider, limit, project.LimiteFenetre) is not { } window)
            return null;
        QuotaService.RefreshQuota(config, provider, false);
        var head = StringResources.GetString4612() + limit.ToString(StringResources.GetString387()) + StringResources.GetString383() +
                   GetWindowLabel(project.LimiteFenetre) +
                   StringResources.GetString4613();
        var detail = ModelRouter.ProviderDisplayName(provider) + StringResources.GetString4632() +
                     window.Montre?.ToString(StringResources.GetString236()) +
                     StringResources.GetString4633() +
                     Translator.Translate(window.Nom) + StringResources.GetString381();
        var recharge = window.Recharge != null
            ? StringResources.GetString4615() + TextFormatter.FormatTimestamp(window.Recharge.Value)
            : StringResources.GetString4614();
        return head + detail + recharge;
    }

    /// <summary>
    /// Returns null for the default provider or when HasAccess is true; otherwise picks, among
    /// merged windows at or above the threshold that match the filter, the one with the latest
    /// Recharge, and null if none match, since MaxBy on an empty set of references yields null.
    /// </summary>
    internal static SuiviClaude.FenetreQuota FindLatestWindow(AppSettings config, AiProvider provider, double threshold, string filter)
    {
        // A null Montre makes the lifted >= comparison false, so such windows are never chosen.
        return provider == default || ModelRouter.HasAccess(config, provider) ? null : QuotaService.GetQuotaMerged(config, provider).Fenetres
            .Where(window => window.Montre >= threshold && MatchesWindowFilter(window.Nom, filter))
            .MaxBy(window => window.Recharge);
    }

    private bool ShouldOpenQuotaPage()
    {
        // True only when AiProvider.Claude has no access and either no global provider is set or
        // some project answers through AiProvider.Claude.
        return !ModelRouter.HasAccess(config, AiProvider.Claude) && (ModelRouter.ProviderOf(config) == default ||
                                                                     projets.Any(DependsOnClaude));
    }

    private bool HasOpenClaudeProjects()
    {
        return !ModelRouter.HasAccess(config, AiProvider.Claude) && ouverts.Any(IsProjectEligible);
    }

    /// <summary>
    /// Only the two known filter values get a label; any other value, including null, gets the
    /// default text.
    /// </summary>
    private static string GetWindowLabel(string filtre)
    {
        if (filtre == StringResources.GetString4634())
            return StringResources.GetString4636();
        if (filtre == StringResources.GetString4635())
            return StringResources.GetString4637();
        return StringResources.GetString138();
    }

    /// <summary>
    /// An unknown or null filter matches every window, which is why BuildQuotaAlert with no filtre
    /// checks all rows.
    /// </summary>
    private static bool MatchesWindowFilter(string nom, string filtre)
    {
        if (filtre == StringResources.GetString4634())
            return nom == StringResources.GetString4524();
        if (filtre == StringResources.GetString4635())
            return nom == StringResources.GetString3561();
        return true;
    }

    /// <summary>
    /// Returns at the first row, in GetWindowRows order, that is at or above the threshold and
    /// matches the filter; rows below it are skipped, and null means no row qualified.
    /// </summary>
    private string BuildQuotaAlert(double threshold, string debut, string filtre = null)
    {
        var mesure = etat.Derniere;
        foreach (var (label, fenetre, _) in UsageWindows.GetWindowRows(mesure))
        {
            if (fenetre == null || fenetre.Pourcentage < threshold || !MatchesWindowFilter(label, filtre))
                continue;
            // While Reset plus MargeReset is still ahead, the window counts as blocked and the
            // alert gives its label, percentage and reset time.
            if (fenetre.Reset + MargeReset > DateTimeOffset.Now)
                return debut + StringResources.GetString3471() + label + StringResources.GetString4632() +
                       fenetre.Pourcentage.ToString(StringResources.GetString236()) +
                       StringResources.GetString4638() + TextFormatter.FormatTimestamp(fenetre.Reset);
            // The reset has passed but the measure was taken before Reset plus MargeReset, so the
            // figures predate the reset and a separate message is returned; otherwise the loop
            // goes on to the next row.
            if (mesure.Timestamp < fenetre.Reset + MargeReset)
                return StringResources.GetString4639() + TextFormatter.FormatTimestamp(fenetre.Reset);
        }

        return null;
    }

    /// <summary>
    /// Credit resumes are scheduled first; then each open project is suspended for the session
    /// limit or, failing that, for a reached credit window.
    /// </summary>
    private void RescheduleTasks()
    {
        ScheduleCreditResumes();
        foreach (var project in ouverts)
        {
            if (GetSessionQuotaMessage(project) != null && UsageTracker.Session is { } session)
            {
                foreach (var task in project.Taches.Where(CanSuspendForSession).ToList())
                    orchestrateur.SuspendTask(task, session.Item2 + MargeReset, null);
                // A project hit by the session limit skips the credit check, so its tasks keep the
                // session resume time.
                continue;
            }

            // An effective limit of 99.5 or more means no credit limit applies.
            if (config.CreditLimitFor(project) >= 99.5)
                continue;
            var globalLimit = config.CreditLimitFor(null);
            // The project limit is capped at 99.5 and defaults to 100, e.g. 80 stays 80, 120
            // becomes 99.5 and a missing limit becomes 100.
            var ownLimit = project.LimiteCredit is { } limit ? Math.Min(limit, 99.5) : 100d;
            // Among rows reaching a limit, the one with the latest Reset sets the resume time, so
            // tasks wait for the last window to reopen.
            var window = UsageWindows.GetWindowRows(etat.Derniere)
                .Where(row => IsLimitReached(row, project, globalLimit, ownLimit))
                .Select(row => row.Item2)
                .MaxBy(fenetre => fenetre.Reset);
            if (window == null)
                continue;
            // Projects that are not on the IsClaudeFallback path get now as the resume time, while
            // the others wait for Reset plus MargeReset.
            var immediate = !ModelRouter.IsClaudeFallback(config, project);
            foreach (var task in project.Taches.Where(CanSuspendForCredit).ToList())
                orchestrateur.SuspendTask(task, immediate ? DateTimeOffset.Now : window.Reset + MargeReset, null);
        }
    }

    /// <summary>
    /// Only projects with a LimiteCredit that are not on the IsClaudeFallback path are handled
    /// here; the others are left to RescheduleTasks.
    /// </summary>
    private void ScheduleCreditResumes()
    {
        foreach (var project in ouverts)
        {
            if (project.LimiteCredit is not { } limit || ModelRouter.IsClaudeFallback(config, project))
                continue;
            var provider = ModelRouter.ActiveProviderFor(config, project);
            if (FindLatestWindow(config, provider, limit, project.LimiteFenetre) is not { } window)
                continue;
            // Resumes at Recharge plus MargeReset when the recharge is still ahead; otherwise
            // SeuilConsommationOrange minutes from now.
            var resume = window.Recharge is { } recharge && recharge > DateTimeOffset.Now
                ? recharge + MargeReset
                : DateTimeOffset.Now.AddMinutes(SeuilConsommationOrange);
            // The eligible tasks are copied with ToList, so the loop works on a fixed set while
            // each one is suspended.
            foreach (var task in project.Taches.Where(task => IsEligibleTask(task, provider)).ToList())
                orchestrateur.SuspendTask(task, resume, null);
        }
    }

    /// <summary>
    /// Handles two deadlines: the global config.PauseLe, which turns off FileActive on every active
    /// project, and each project's own PauseLe.
    /// </summary>
    private void ApplyPauseExpiry()
    {
        if (config.PauseLe is { } pause && pause <= DateTimeOffset.Now)
        {
            // The override is saved and config reloaded before any project is touched, so the
            // later code reads the updated settings.
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.GetString1449()] = StringResources.GetString138()
            });
            config = AppSettings.LoadSettings();
            // count sums suspended tasks across all projects for a single notice, e.g. 2 and 3
            // tasks give 5.
            var count = 0;
            foreach (var project in projets.Where(project => project.FileActive))
            {
                project.FileActive = false;
                foreach (var task in project.Taches.Where(orchestrateur.CanSuspend).ToList())
                {
                    orchestrateur.SuspendTask(task, DateTimeOffset.Now, StringResources.GetString4640());
                    count++;
                }
            }

            // One save after all projects are changed, followed by one notice.
            ProjectStore.SaveProjects(projets);
            Notify(StringResources.GetString4641() +
                   (count > 0
                       ? StringResources.GetString262() + TextFormatter.FormatCount(count, StringResources.GetString4099()) + StringResources.GetString4642()
                       : StringResources.GetString138()) +
                   StringResources.GetString4643());
        }

        // The list is copied because PauseLe is cleared inside the loop; clearing it makes sure
        // each project's pause is handled only once.
        foreach (var project in projets.Where(project => project.PauseLe is { } le && le <= DateTimeOffset.Now).ToList())
        {
            project.PauseLe = null;
            project.FileActive = false;
            var tasks = project.Taches.Where(orchestrateur.CanSuspend).ToList();
            foreach (var task in tasks)
                orchestrateur.SuspendTask(task, DateTimeOffset.Now, StringResources.GetString4644());
            // Each project is saved and announced on its own, with its own task count.
            ProjectStore.SaveProjects(projets);
            Notify(StringResources.GetString4645() + project.Nom + StringResources.GetString4646() +
                   (tasks.Count > 0
                       ? StringResources.GetString262() + TextFormatter.FormatCount(tasks.Count, StringResources.GetString4099()) + StringResources.GetString4647()
                       : StringResources.GetString138()) +
                   StringResources.GetString4648());
        }
    }

    private bool HasOpenProjects()
    {
        // True when any open project passes IsProjectOpen, which also counts closed tabs that
        // still have an active task.
        return ouverts.Any(IsProjectOpen);
    }

    /// <summary>The project's answering AI is Claude.</summary>
    private bool DependsOnClaude(Project projet)
    {
        return ModelRouter.ActiveProviderFor(config, projet) == AiProvider.Claude;
    }

    /// <summary>A closed tab still counts as open while the orchestrator runs one of its tasks.</summary>
    private bool IsProjectOpen(Project projet)
    {
        return !projet.OngletFerme || HasActiveTask(projet);
    }
}
