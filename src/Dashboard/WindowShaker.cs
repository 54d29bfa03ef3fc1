using System;
using System.Drawing;
using System.Windows.Forms;
using ClaudeRunner;

namespace Dashboard;

/// <summary>
/// Fait trembler la fenêtre principale au rythme des temps détectés par <see cref="BeatDetector"/>
/// (écoute du son) tant que le rythme est actif. <see cref="AvecMusique"/> étend le tremblement à la
/// musique jouée par l'appli ; <see cref="BeatDetector.Tremble"/> peut le couper.
/// </summary>
internal sealed class WindowShaker : IDisposable
{
    /// <summary>Le tremblement suit aussi la musique jouée par l'appli (réglage « vibration musique »).</summary>
    public static bool AvecMusique { get; set; }

    private readonly Form fenetre;
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 30 };
    private Point? origine;
    private double dernierTemps = -1;

    public WindowShaker(Form fenetre)
    {
        this.fenetre = fenetre;
        minuterie.Tick += OnTick;
    }

    /// <summary>Active ou arrête le tremblement ; à l'arrêt, la fenêtre reprend sa place.</summary>
    public void SetRhythm(bool actif)
    {
        if (actif)
        {
            minuterie.Start();
            return;
        }
        minuterie.Stop();
        Restore();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (fenetre.IsDisposed || fenetre.WindowState != FormWindowState.Normal || !fenetre.Visible || !BeatDetector.Tremble)
        {
            Restore();
            return;
        }
        DateTime maintenant = DateTime.Now;
        double temps = Math.Floor(BeatDetector.GetPhase(maintenant));
        // One short jolt per new beat, scaled by its strength, then the window settles back.
        if (temps != dernierTemps && (BeatDetector.IsBeatRecent(maintenant) || AvecMusique))
        {
            dernierTemps = temps;
            int ecart = (int)Math.Round(2 + 4 * BeatDetector.GetSmoothedStrength(maintenant));
            origine ??= fenetre.Location;
            fenetre.Location = new Point(origine.Value.X + (temps % 2 == 0 ? ecart : -ecart), origine.Value.Y);
            return;
        }
        Restore();
    }

    private void Restore()
    {
        if (origine is { } place && !fenetre.IsDisposed)
            fenetre.Location = place;
        origine = null;
    }

    public void Dispose()
    {
        minuterie.Stop();
        Restore();
        minuterie.Dispose();
    }
}
