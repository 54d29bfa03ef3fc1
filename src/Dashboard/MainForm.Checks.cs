/*
 * Runs the form's background checks: account status, AI reachability polling, licence
 * revalidation, tool checks for modules and projects, community feedback analysis, and a delayed
 * first-run tour. The methods share the form's `config`, and several reload it from
 * `AppSettings.LoadSettings()` after something changes. Guard flags (`connexionsEnLecture`,
 * `licenceEnCours`) and the `logicielsVerifies` and `veillesEnCours` collections stop the same
 * check from running twice at once. Each method awaits its slow work, then works on the form
 * again, and shows dialogs modally over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

#nullable enable

internal sealed partial class MainForm : Form
{
    private async Task RefreshAccountAsync()
    {
        // The read time is stamped before any early return, so a skipped or failed read still
        // counts as a read.
        compteLuLe = DateTimeOffset.Now;
        if (!ShouldOpenQuotaPage()) return;
        EtatCompte compte = await ClaudeCli.GetAccountStatusAsync(config);
        // On an error the previous account state stays as it was.
        if (compte.Erreur is not null) return;
        WriteGate.UpdateFromAccount(compte);
        if (compte.Connecte && !WriteGate.SimuleAucuneIa) WriteGate.SetNoAi(false);
        // This is compared against the stored `this.compte` before it is replaced. It is true on a
        // first connection, a reconnection, or a change of email or subscription.
        bool abonnementChange = compte.Connecte && (this.compte is null || !this.compte.Connecte || this.compte.Email != compte.Email || this.compte.Abonnement != compte.Abonnement);
        if (!compte.Connecte) NotifyDisconnected();
        string? email = compte.Connecte ? compte.Email : null;
        bool reajuster;
        // With no previous account, no stored account and no `etat.Derniere`, there is nothing to
        // adjust.
        if (this.compte is null && etat.Compte is null && etat.Derniere is null) reajuster = false;
        else if (config.ConserverCompte)
        {
            // With `ConserverCompte`, a stored email counts as connected. For example, stored "a",
            // now disconnected: `connecte` is true and `compte.Connecte` is false, so `reajuster`
            // is true.
            bool connecte = this.compte?.Connecte ?? etat.Compte is not null;
            reajuster = compte.Connecte != connecte || (compte.Connecte && email != etat.Compte);
        }
        else reajuster = etat.Compte != email;
        if (reajuster) OnAccountChanged(compte);
        else
        {
            this.compte = compte;
            // With `ConserverCompte`, a disconnection leaves the stored email in place.
            if (compte.Connecte || !config.ConserverCompte) etat.Compte = email;
            UpdateAccountTab();
        }
        if (!abonnementChange) return;
        string? message = Autonomy.FormulaChangeMessage(config);
        if (message is not null) LogEvent(StringResources.GetString9838() + message);
        // Settings are reloaded after a subscription change, so the rest of the form uses the
        // saved values.
        config = AppSettings.LoadSettings();
    }

    private async Task RunBackgroundAsync()
    {
        // Skips the check while a previous run has not finished.
        if (connexionsEnLecture) return;
        connexionsEnLecture = true;
        try
        {
            // When no AI is simulated, the `||` skips the network probe.
            bool aucuneIa = WriteGate.SimuleAucuneIa || await Task.Run(() => IsNoIaReachableAsync());
            // The form may have closed while the probe was awaited.
            if (IsDisposed) return;
            WriteGate.SetNoAi(aucuneIa);
            // The poll runs every 20 minutes with no AI reachable, otherwise every 2 minutes
            // (values in ms).
            veilleConnexions.Interval = aucuneIa ? 1200000 : 120000;
        }
        catch (Exception ex) { ErrorReporter.Report(ex, false); }
        finally { connexionsEnLecture = false; }
    }

    private async Task CheckLicenceAsync()
    {
        // The attempt time is set before the await, so even a failed check waits an hour before
        // the next try.
        if (licenceEnCours || !LicenseGate.NeedsRevalidation(config) || DateTimeOffset.Now - licenceEssayeeLe < TimeSpan.FromHours(1)) return;
        licenceEnCours = true;
        licenceEssayeeLe = DateTimeOffset.Now;
        try
        {
            string? cle = config.LicenceCle;
            LicenseGate.Resultat resultat = await LicenseGate.CheckKeyAsync(cle);
            if (resultat.Reponse == LicenseGate.ResponseCode.Acceptee)
            {
                LicenseGate.SaveValidatedKey(cle, resultat);
                config = AppSettings.LoadSettings();
                return;
            }
            // Only an unknown key or an inactive subscription reaches the user. Other responses
            // are dropped silently.
            if (resultat.Reponse is not (LicenseGate.ResponseCode.CleInconnue or LicenseGate.ResponseCode.AbonnementInactif)) return;
            Notify(StringResources.GetString9839() + LicenseGate.DescribeResult(resultat));
            ShowAndActivate();
            using InputDialog dialog = new(cle, LicenseGate.DescribeResult(resultat), true);
            // Cancelling the key dialog quits the application.
            if (dialog.ShowDialog(this) == DialogResult.OK) config = AppSettings.LoadSettings();
            else Quit();
        }
        finally { licenceEnCours = false; }
    }

    private async Task VerifyModuleAsync(ModuleManifest module)
    {
        // `Add` returns false for a module key already in the set, so each key is checked only
        // once.
        if (!logicielsVerifies.Add(module.Key)) return;
        List<Outil> outils = await Task.Run(() => ToolInstaller.GetToolsFromModule(module));
        List<string> manquants = outils.Where((Outil o) => !o.Present).Select((Outil o) => o.Nom).ToList();
        if (manquants == null || manquants.Count <= 0 || IsDisposed) return;
        LogEvent(StringResources.GetString9840() + module.Name + StringResources.GetString9841() + string.Join(StringResources.GetString366(), manquants) + StringResources.GetString232());
        using ToolStatusForm dialog = new(outils, () => ToolInstaller.GetToolsFromModule(module), StringResources.GetString9842() + module.Name + StringResources.GetString9843(), false);
        dialog.ShowDialog(this);
    }

    private async Task VerifyProjectAsync(Project projet)
    {
        ProjectRun verification = new(projet);
        // `TryAdd` fails if this project is already being checked.
        if (!veillesEnCours.TryAdd(projet, verification)) return;
        RefreshCommunityWindows();
        bool aboutie = false;
        try
        {
            // The callback writes progress into the `ProjectRun` that the community windows
            // display.
            int sum = await Feedback.AnalyseCommunityAsync(projet, config, delegate (double valeur, string etape)
            {
                verification.Valeur = valeur;
                verification.Etape = etape;
            });
            aboutie = true;
            if (sum > 0)
                LogEvent(string.Concat(projet.Nom, StringResources.GetString235(), (sum == 1) ? StringResources.GetString9845() : sum + StringResources.GetString9844(), StringResources.GetString9846(), Feedback.ProjectSiteName(projet), StringResources.GetString232()));
        }
        catch (Exception b)
        {
            ErrorReporter.Report(b, false);
            ErrorLog.WriteLog(StringResources.GetString9847() + projet.Nom + StringResources.GetString9848(), b.Message, StringResources.GetString9849());
            projet.NexusErreur = b.Message;
        }
        finally
        {
            projet.NexusVerifieLe = DateTimeOffset.Now;
            // A successful run stays listed and is marked finished. A failed run is removed at
            // once.
            if (aboutie) { verification.Valeur = 1.0; verification.Etape = StringResources.GetString9850(); verification.EndedAt = DateTimeOffset.Now; }
            else veillesEnCours.Remove(projet);
            RefreshProject(projet);
        }
        if (!aboutie) return;
        // The finished entry stays visible for `TaskDeadline.Duree` before it is removed.
        await Task.Delay(TaskDeadline.Duree);
        veillesEnCours.Remove(projet);
        RefreshCommunityWindows();
    }

    private async Task RunPromptAsync(IReadOnlyList<Project> pour, string? introduction = null, bool seulementSiManque = false)
    {
        // The settings are captured so the scan and the dialog's rescan use the same settings,
        // even if `config` is reassigned later.
        AppSettings conf = config;
        List<Outil> outils = await Task.Run(() => ToolInstaller.BuildTools(conf, pour));
        List<string>? manquants = outils.Where((Outil o) => !o.Present).Select((Outil o) => o.Nom).ToList();
        if (manquants?.Count > 0)
            ErrorLog.WriteLog(StringResources.GetString9851() + string.Join(StringResources.GetString366(), manquants), StringResources.GetString9852(), StringResources.GetString9853());
        // Missing tools are logged in every case. With `seulementSiManque`, the dialog opens only
        // when a tool is missing.
        if (seulementSiManque && !outils.Any((Outil o) => !o.Present)) return;
        using ToolStatusForm dialog = new(outils, () => ToolInstaller.BuildTools(conf, pour), introduction, false);
        dialog.ShowDialog(this);
    }

    private async Task RunShutdownAsync(bool simple = false)
    {
        // Returns if the matching tour has already been seen. Otherwise it waits 800 ms, then runs
        // the simple or full tour.
        if (simple ? config.VisiteSimpleVue : config.VisiteVue) return;
        await Task.Delay(800);
        if (simple) await RunStartupAsync(); else await RunOnboardingAsync();
    }
}
#nullable disable
