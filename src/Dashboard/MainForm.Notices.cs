/*
 * Asks once for the default autonomy level, then shows a benchmark announcement toast and keeps it
 * centred under the top banner when the window is resized. It also logs a disconnection only once.
 */
using Animation;
using App.Drawing;
using Domain;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm
{
    /// <summary>Demande une seule fois le cran d'autonomie par défaut, puis l'applique au projet.</summary>
    private void ApplyAutonomySetting(Project projet)
    {
        if (!config.AutonomieDemandee)
        {
            // A cancelled picker keeps the current default. The default and the "asked" flag are
            // both saved, so the question is not asked again.
            int cents = CranPicker.ShowPicker(this, config.AutonomieDefaut) ?? config.AutonomieDefaut;
            AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.AutonomyDefaultKey()] = cents.ToString(), [StringResources.AutonomyAskedKey()] = StringResources.GetString217() });
            // Settings are reloaded so that AutonomieDefaut holds the saved value before it is
            // applied.
            config = AppSettings.LoadSettings();
        }

        Autonomy.SetAutonomyLevel(projet, config.AutonomieDefaut);
    }

    private void InitializeComparatif()
    {
        // The handler is subscribed before the scheduler starts; a report that was already parsed
        // is shown at once.
        AiBenchmarkSync.Nouvelle += ShowComparatifBandeau;
        AiBenchmarkSync.StartScheduler();
        if (AiBenchmarkSync.ParseReport() is { } rapport)
        {
            ShowComparatifBandeau(rapport);
        }

        Resize += OnComparatifBandeauLayout;
    }

    private void ShowComparatifBandeau(AiBenchmarkSync.BenchmarkReport rapport)
    {
        if (IsDisposed)
        {
            return;
        }

        // Only one toast is kept; the previous one is disposed.
        bandeauComparatif?.Dispose();
        AnnouncementToast bandeauNeuf = new(rapport);
        bandeauNeuf.VoirDemande += AiBenchmarkSync.ResetLastCheck;
        bandeauNeuf.Ferme += () => bandeauNeuf.Dispose();
        bandeauComparatif = bandeauNeuf;
        Controls.Add(bandeauNeuf);
        LayoutComparatifBandeau();
        bandeauNeuf.StartFade();
    }

    private void LayoutComparatifBandeau()
    {
        AnnouncementToast? annonce = bandeauComparatif;
        if (annonce == null || annonce.IsDisposed || WindowState == FormWindowState.Minimized)
        {
            return;
        }

        // Scales from 96 DPI. At 144 DPI the scale is 1.5, so the width is at most 1080 and at
        // least 60 less than the client width. The toast is hidden when that width falls below
        // 390.
        float echelle = this.ScreenDpi / 96f;
        int largeur = Math.Min((int)(720f * echelle), ClientSize.Width - (int)(40f * echelle));
        annonce.Visible = largeur >= (int)(260f * echelle);
        if (!annonce.Visible)
        {
            return;
        }

        // Centred horizontally, 10 scaled pixels below the banner, with its height measured for
        // the chosen width.
        annonce.Bounds = new Rectangle((ClientSize.Width - largeur) / 2, bandeau.Height + (int)(10f * echelle), largeur, annonce.MeasureHeight(largeur));
        annonce.BringToFront();
    }

    private void NotifyDisconnected()
    {
        // The flag ensures the message is logged only once, and nothing is logged while WriteGate
        // ignores disconnection.
        if (!deconnexionSignalee && !WriteGate.IgnorerDeconnexion)
        {
            deconnexionSignalee = true;
            LogEvent(WriteGate.EcritureFermee ? StringResources.DisconnectedWriteClosed() : StringResources.DisconnectedMessage());
        }
    }
}
