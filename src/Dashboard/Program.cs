/*
 * Module actions, periodic upkeep and module removal for the main form all read and update the
 * form's shared fields, such as config, ouverts, orchestrateur and etat. InvokeModuleAsync maps an
 * action name and positional JSON arguments to project, task, usage and per-module data
 * operations. Rythme is the periodic tick: it reloads settings, checks usage, refreshes quotas and
 * dispatches ready tasks. ScheduleRetryAsync counts failed checks and picks the next attempt time.
 * SurveillerReservesAsync, Nexus and ActualiserBullesAsync handle the idea zones, project
 * verification and idea bubbles, and SupprimerModuleAsync removes a module together with its blocs
 * and linked project.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard;
using IdeaBoard2;
using Resources;

namespace Dashboard;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Selects the action by comparing it with resource strings in order, and reads arguments by
    /// position, so callers must pass them in the order each case expects. An action that matches
    /// no case throws ArgumentException.
    /// </summary>
    private async Task<object?> InvokeModuleAsync(ModuleManifest module, string action, JsonElement[] arguments)
    {
        var donnees = Path.Combine(module.Dossier, StringResources.GetString6391());
        // Reads the module's data file again on every call, so no data is cached between actions.
        // A missing file, or JSON whose root is not an object, yields an empty object.
        JsonObject LoadData() => File.Exists(donnees) ? JsonNode.Parse(File.ReadAllText(donnees)) as JsonObject ?? new JsonObject() : new JsonObject();
        switch (action)
        {
            case var @case when @case == StringResources.GetString663():
                return await ContextResolver.GenerateAsync(config, arguments[0].GetString()!, arguments[1].GetString()!, 2000, GetCurrentProject(), null, false, null, null, true);
            case var case1 when case1 == StringResources.GetString802():
                // Each id is the project's index in ouverts, and the later cases look projects up
                // by that index. An id stays valid only while the order of ouverts does not
                // change.
                return ouverts.Select((p, index) => new
                {
                    id = index,
                    nom = p.Nom,
                    language = p.Categorie.ToString(),
                    enCours = p.Taches.Any(orchestrateur.IsRunning)
                }).ToList();
            case var case2 when case2 == StringResources.GetString9812():
                var projet = ouverts[arguments[0].GetInt32()];
                // The new task starts in the EnAttente state, and only its title is returned to
                // the module.
                var tache = orchestrateur.CreateTask(projet, arguments[1].GetString()!, JobState.EnAttente);
                LogEvent(StringResources.GetString9814() + module.Name + StringResources.GetString9815() + projet.Nom + StringResources.GetString9816() + tache.Titre + StringResources.GetString294());
                return new { created = tache.Titre };
            case var case3 when case3 == StringResources.GetString9813():
                LogEvent(StringResources.GetString9814() + module.Name + StringResources.GetString235() + TextFormatter.Shorten(arguments[0].GetString(), 300));
                return true;
            case var case4 when case4 == StringResources.GetString329():
                var taches = ouverts[arguments[0].GetInt32()].Taches.Select(t => new { titre = t.Titre, etat = t.Statut.ToString(), lu = t.RappelEfface, fini = t.FinLe }).ToList();
                return taches;
            case var case5 when case5 == StringResources.GetString2979():
                // Returns a deep clone so the value is detached from the freshly parsed store, and
                // a missing key gives null.
                return LoadData()[arguments[0].GetString()!]?.DeepClone();
            case var case6 when case6 == StringResources.GetString2870():
                var store = LoadData();
                // With only a key argument, the key is kept and set to JSON null rather than
                // removed. The whole store is then rewritten, so each write is a full
                // read-modify-write of the file.
                store[arguments[0].GetString()!] = arguments.Length > 1 ? JsonNode.Parse(arguments[1].GetRawText()) : null;
                FileWriter.WriteAtomic(donnees!, store.ToJsonString(new() { WriteIndented = true })); return true;
            case var case7 when case7 == StringResources.GetString3224():
                // Returns null when there is no measure yet, and each window is null when that
                // measure lacks it.
                var m1 = etat.Derniere; return m1 is null ? null : new
                {
                    cinqHeures = m1.CinqHeures is { } c ? new
                    { pourcent = c.Pourcentage, reset = c.Reset } : null, septJours = m1.SeptJours is { } s ? new
                    { pourcent = s.Pourcentage, reset = s.Reset } : null
                };
            case var case8 when case8 == StringResources.GetString581():
                var lien = arguments[0].GetString()!;
                // Only absolute http or https links pass this check. Anything else throws before
                // the shell is asked to open the link with its default handler.
                if (!Uri.TryCreate(lien, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) throw new ArgumentException(StringResources.GetString9817()); Process.Start(new ProcessStartInfo(lien) { UseShellExecute = true }); return true;
            default:
                throw new ArgumentException(StringResources.GetString9818() + action + StringResources.GetString232());
        }
    }

    private async Task ScheduleRetryAsync(string raison, DateTimeOffset? reessai)
    {
        echecsControle++;
        // With no retry time given, the wait is taken from AttentesApresEchec at index failures
        // minus one, capped at the last entry. For example, with three entries the first failure
        // uses index 0 and the fifth uses index 2.
        prochainEssai = reessai ?? DateTimeOffset.Now + AttentesApresEchec[Math.Min(echecsControle - 1, AttentesApresEchec.Length - 1)];
        var m = etat.Derniere;
        var limites = new List<string> { StringResources.GetString9819() + raison + StringResources.GetString232() };
        // Adds one line for each usage window that has data, with its percentage, measure time and
        // reset time. A reset still in the future also gets the time remaining until it.
        foreach (var (nom, f, extra) in UsageWindows.GetWindowRows(m)) if (f is not null) limites.Add(StringResources.GetString233() + nom + StringResources.GetString235() + f.Pourcentage.ToString(StringResources.GetString387()) + StringResources.GetString9820() + TextFormatter.Format(m!.Timestamp) + StringResources.GetString9821() + TextFormatter.Format(f.Reset) + (f.Reset > DateTimeOffset.Now ? StringResources.GetString9763() + TextFormatter.Format(f.Reset - DateTimeOffset.Now) + StringResources.GetString232() : StringResources.GetString9822()));
        var enCours = orchestrateur.NombreEnCours;
        // Reports how many tasks are running, when the next attempt is due and its number, which
        // is one more than the failures counted so far.
        limites.Add(StringResources.GetString9823() + enCours + StringResources.GetString9824() + TextFormatter.Format(prochainEssai.Value) + StringResources.GetString9825() + (echecsControle + 1) + StringResources.GetString1096());
        var detail = string.Join(StringResources.GetString242(), limites);
        AddMessage(StringResources.GetString4544(), StringResources.GetString9826() + detail, null);
        Notify(StringResources.GetString9827() + TextFormatter.Shorten(raison, 60) + StringResources.GetString9828() + TextFormatter.Format(prochainEssai.Value) + StringResources.GetString232());
    }

    private async Task SurveillerReservesAsync()
    {
        if (!ModuleRegistry.IsModuleAllowed(StringResources.GetString4437())) return;
        if (ActiveForm == this)
        {
            // Leaving every idea zone while this form is active clears the hover flag and restarts
            // the count.
            if (!zoneIdees.Any(z => z.ClientRectangle.Contains(z.PointToClient(Cursor.Position)))) { dansZoneIdees = false; secondesIdees = 0; }
        }
        // Because of short-circuiting, the counter grows only while the cursor is in a zone, no
        // send is running and the main window is active. The send starts once 180 such passes have
        // been counted.
        if (!(dansZoneIdees && !ideesEnCours && IsMainWindowActive() && ++secondesIdees >= 180)) return;
        secondesIdees = 0; ideesEnCours = true;
        // Sends each distinct pending idea from the visible boards at once. The finally block
        // clears the busy flag even when a send fails, so later passes can run again.
        try { await Task.WhenAll(zoneIdees!.OfType<IdeaBoardPanel>().Where(z => z.Visible).SelectMany(z => z.PendingIdeas()).Distinct().Select(x => SendTo(x))); } finally { ideesEnCours = false; }
    }

    private async void SupprimerModuleAsync(ModuleManifest module)
    {
        // The linked project is the open page whose project folder is the module's folder.
        var projetLie = pagesProjets.FirstOrDefault(p => p.Projet.Dossier == module.Dossier);
        // Removal is refused while any task of the linked project is running; the user is only
        // told why.
        if (projetLie is not null && projetLie.Projet.Taches.Any(orchestrateur.IsRunning))
        {
            MessageDialog.Ask(this, StringResources.GetString4709() + module.Name + StringResources.GetString9829(), StringResources.GetString4683());
            return;
        }
        if (MessageDialog.Ask(this, StringResources.GetString9830() + module.Name + StringResources.GetString9831(), StringResources.GetString4683(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // The matching blocs are copied to a list first, so removals made inside the loop don't
        // disturb the enumeration.
        foreach (var bloc in blocsGlobaux.Where(c => c.Module == module.Name).ToList())
        {
            RemoveBloc(bloc, false);
            RemoveBloc(bloc);
        }
        if (projetLie is not null)
        {
            foreach (var tache in projetLie.Projet.Taches.ToList())
                await TaskOrchestrator.LaunchTask(projetLie.Projet, tache);
            // The project is removed from the saved list before its page is dropped. The form
            // navigates away if that page is showing, and only then closes and disposes it.
            projets.Remove(projetLie.Projet);
            ProjectStore.SaveProjects(projets);
            pagesProjets.Remove(projetLie);
            if (ReferenceEquals(pageVisible, projetLie)) NavigateToPage(pageWorkspace);
            CloseProject(projetLie);
            projetLie.Dispose();
        }
        // Failing to delete the module's files is reported and shown, but the settings and tabs
        // are still updated afterwards.
        try { ModuleStore.DeleteModule(module); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(error, true);
            MessageDialog.Ask(this, StringResources.GetString9832() + error.Message + StringResources.GetString9833(), StringResources.GetString4683());
        }
        config = AppSettings.LoadSettings();
        // Saves the list of ModulesCoupes without this module's name, then reloads the settings so
        // config reflects that override.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1386()] = string.Join(StringResources.GetString366(), config.ModulesCoupes.Where(n => n != module.Name)) });
        config = AppSettings.LoadSettings();
        SaveBureaux(); RebuildTabs(); RefreshStatus();
        LogEvent(StringResources.GetString9834() + module.Name + StringResources.GetString9835());
        pageModules.RefreshPanel();
    }

    private async Task Rythme()
    {
        minuterie.Interval = 30_000;
        if (TaskDeadline.IsDue()) { RefreshStatus(); ecranSimple?.RefreshContent(); }
        config = AppSettings.LoadSettings(); ModuleRegistry.ApplyConfig(config);
        PageLoader.DownloadDocsAsync(config, StringResources.GetString9836());
        if (config.SkillsAuto) SkillManager.UpdateCatalogAsync(default);
        _ = CheckProvidersAbsentAsync();
        ShowAlerts(etat.CheckThresholds(config.SeuilsAlerte));
        if (etat.Actif && ShouldRefreshUsage())
        {
            // This is evaluated before the ping, so it reflects the state from before the new
            // measure arrives.
            var compterLesCinqHeures = ShouldPingActivation();
            await PingAsync();
            if (compterLesCinqHeures)
            {
                var cinqHeures = etat.Derniere?.CinqHeures;
                if (cinqHeures is { Active: true }) LogEvent(StringResources.GetString9837() + TextFormatter.Format(cinqHeures.Reset) + StringResources.GetString232());
            }
        }
        // The account is refreshed at most about every five minutes, and updates are checked at
        // most about every fifteen.
        if (DateTimeOffset.Now - compteLuLe > TimeSpan.FromMinutes(5)) await RefreshAccountAsync();
        ApplyPauseExpiry(); RefreshUsageDisplay();
        foreach (var e in QuotaService.Barre.Append(ModelRouter.ProviderOf(config)))
            QuotaService.RefreshQuota(config, e, false);
        if (DateTimeOffset.Now - miseAJourVerifieeLe > TimeSpan.FromMinutes(15)) _ = CheckForUpdateAsync(true);
        orchestrateur.DispatchReadyTasks();
        ScheduleReset(); ProcessCommunityItems(); SaveHistoryAsync(); WaitForBackgroundTasks(); UpdateQuotaDisplay();
        RefreshStatus();
    }

    /// <summary>Shows the threshold alerts in the tray balloon, as a new measure does.</summary>
    private void ShowAlerts(List<string> alertes) => ShowModulesBalloon(alertes);

    /// <summary>
    /// Keeps the dated copies of the data files: a new copy once the last one is a day old (or the
    /// version changed), made off the window thread.
    /// </summary>
    private Task SaveHistoryAsync()
    {
        // Capturing config in a local means the background copy uses the settings of this moment,
        // even if the field is reassigned meanwhile.
        AppSettings conf = config;
        return Task.Run(() => FileWriter.BackupIfNeeded(conf));
    }

    private async Task Nexus()
    {
        if (!ModuleRegistry.IsModuleAllowed(StringResources.GetString6205())) return;
        var intervalle = TimeSpan.FromHours(config.NexusIntervalleHeures);
        // A project is verified when it has never been checked or its last check is at least the
        // interval old. For example, with a 24-hour interval a check 25 hours ago triggers one.
        // Projects are verified one after another.
        foreach (var projet in ouverts.Where(Feedback.HasNexusUrl).ToList())
            if (!projet.NexusVerifieLe.HasValue || DateTimeOffset.Now - projet.NexusVerifieLe.Value >= intervalle)
                await VerifyProjectAsync(projet);
    }

    private async Task ActualiserBullesAsync(Project projet)
    {
        config = AppSettings.LoadSettings();
        // Generation starts before the first refresh, so the panel updates while it runs and again
        // once it finishes.
        var tache = IdeaService.GenerateProjectIdeasAsync(config, projet, ouverts);
        bulles.RefreshPanel();
        await tache;
        bulles.RefreshPanel();
    }
}
