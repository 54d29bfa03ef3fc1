/*
 * Decides at startup which first-run help to show, and runs the guided tours. RunAsyncOperation
 * first handles a one-time prompt. It then asks UpdateNotifier for a notice level, based on the
 * project count, the flags already seen in config and the current version. It saves any settings
 * that come back, then shows the release notes (and stops), the beginner tour, or a notification.
 * RunOnboardingAsync hands off to RunStartupAsync while the simple screen is visible. Both tours
 * share the visiteEnCours flag, so only one runs at a time, and each saves a settings override
 * after its overlay closes so it is not offered again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    private delegate bool WindowEnumProc(nint fenetre, nint parametre);

    /// <summary>
    /// Au démarrage : nouveautés de version, visite pour les débutants ou notification,
    /// selon ce que l'utilisateur a déjà vu.
    /// </summary>
    private async Task RunAsyncOperation()
    {
        var version = UpdateService.Actuelle;
        // Three-field form of the version, used only in the release-notes log line.
        var vAvant = version.ToString(3);

        if (!config.ClaudeRequisVu)
        {
            // The dialog opens only when there are no projects or the debug tour flag is on, but
            // the override below is saved either way, so this block runs only until that flag is
            // recorded.
            if (projets.Count == 0 || config.DebugVisite)
            {
                ShowSettingsDialog(null);
            }

            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.OT()] = StringResources.GetString217(),
            });
            // Every SaveOverrides is followed by a reload, so the config field reflects what was
            // just written.
            config = AppSettings.LoadSettings();
        }

        var simple = ecranSimple;
        // False both when the simple screen was never created and when it is hidden.
        var modeVisible = simple != null && simple.Visible;

        var aDes    = projets.Count;
        var aDejaVu = config.VisiteVue;
        var aDejaVuSimple = config.VisiteSimpleVue;
        var aDejaVuNouveautes = config.NouveautesVues;

        // The empty state and the level are computed from the same snapshot of flags, taken before
        // any of them is updated below.
        var vide = UpdateNotifier.IsEmptyState(aDes, aDejaVu, aDejaVuSimple, aDejaVuNouveautes);
        UpdateNotifier.NoticeLevel vSujet = UpdateNotifier.ComputeNoticeLevel(config.DebugVisite, modeVisible, aDes,
                           aDejaVu, aDejaVuSimple, aDejaVuNouveautes, config.NouveautesProposees, version);

        var resultat = UpdateNotifier.BuildReportData(vSujet, vide, modeVisible, aDes, aDejaVu, version);

        // An empty result leaves the settings untouched and skips the reload.
        if (resultat.Count > 0)
        {
            AppSettings.SaveOverrides(resultat);
            config = AppSettings.LoadSettings();
        }

        // ----- Nouveautés -----
        if (vSujet == UpdateNotifier.NoticeLevel.Nouveautes)
        {
            LogEvent(string.Concat(StringResources.bqn(), vAvant, StringResources.bqO()));
            await Task.Delay(600);
            await SaveStateAsync(true);
            return;        // jamais de visite par-dessus les nouveautés
        }

        if (vSujet == UpdateNotifier.NoticeLevel.DeBase)
        {
            await RunOnboardingAsync(); // pour les débutants
        }
        else if (vSujet == UpdateNotifier.NoticeLevel.Notification)
        {
            ShowNotification();
        }
    }
    /// <summary>
    /// Visite guidée de l'espace de travail. Avec l'écran simple affiché, c'est sa propre visite qui est lancée.
    /// Une fois la visite passée, elle n'est plus proposée.
    /// </summary>
    private async Task RunOnboardingAsync()
    {
        // When the simple screen is shown, its own tour runs instead and this tour's flag is not
        // written here.
        if (ecranSimple is { Visible: true })
        {
            await RunStartupAsync();
            return;
        }

        // The guard is set before the first await, so a second call during a tour returns at once;
        // finally clears it even on early return or exception.
        if (visiteEnCours) return;
        visiteEnCours = true;
        try
        {
            // If this check fails, nothing is saved, so the tour will be offered again next time.
            if (!await CheckPendingWorkAsync()) return;

            ShowAndActivate();
            NavigateToPage(pageWorkspace);
            await Task.Delay(150);

            // Whether there are no open items picks both the step list and the intro phrase.
            var sansProjet = ouverts.Count == 0;
            var etapes = BuildSetupSteps(sansProjet);
            var phrase = sansProjet ? StringResources.bqN() : StringResources.bQM();
            using var ecran = new TourOverlay(this, etapes, phrase);
            await ecran.ShowAsync();

            // Ne plus proposer cette visite ensuite.
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.ns()] = StringResources.GetString217(),
            });
            config = AppSettings.LoadSettings();
        }
        finally
        {
            visiteEnCours = false;
        }
    }
    /// <summary>
    /// Visite guidée de l'écran simple, seulement quand celui-ci est affiché.
    /// </summary>
    private async Task RunStartupAsync()
    {
        if (visiteEnCours || ecranSimple is not { Visible: true }) return;
        visiteEnCours = true;
        try
        {
            // Visibility is checked again after the await, because the simple screen may have been
            // hidden meanwhile.
            if (!await CheckPendingWorkAsync() || ecranSimple is not { Visible: true }) return;

            ShowAndActivate();
            await Task.Delay(150);
            using var ecran = new TourOverlay(this, BuildSetupSteps(), StringResources.auU());
            await ecran.ShowAsync();

            // Saved under a different key from the workspace tour, so each tour is recorded
            // separately.
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.Om()] = StringResources.GetString217(),
            });
            config = AppSettings.LoadSettings();
        }
        finally
        {
            visiteEnCours = false;
        }
    }
}
