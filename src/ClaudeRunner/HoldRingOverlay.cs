/*
 * A left-button press held for three seconds on the scene toggles the music listening through
 * BeatDetector.Toggle. While held, a 30 ms timer invalidates a square around the press point so
 * the host's paint can call Draw, which shows a progress ring. Moving more than 10 pixels,
 * releasing or leaving the control cancels through Effacer. VientDeBasculer stays true after a
 * toggle until the next press.
 */
using System.Drawing.Drawing2D;
using App.Planning;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Appui long avec le bouton gauche (trois secondes) sur la scène : bascule l'écoute de la musique.
/// Un anneau montre la progression ; un déplacement, le relâchement ou la sortie du contrôle annulent.
/// </summary>
internal sealed class HoldRingOverlay : IDisposable
{
    private static readonly TimeSpan Duree = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The ring stays hidden for the first 350 ms of a hold.
    /// </summary>
    private static readonly TimeSpan Avant = TimeSpan.FromMilliseconds(350);
    private readonly Control controle;
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 30 };
    private DateTime? debut;
    private Point point;

    public bool VientDeBasculer { get; private set; }

    public HoldRingOverlay(Control controle, Func<Point, bool> surScene)
    {
        this.controle = controle;
        controle.MouseDown += (_, e) =>
        {
            // This is reset on every press, even a right click or one off the scene.
            VientDeBasculer = false;
            if (e.Button != MouseButtons.Left || !surScene(e.Location)) return;
            debut = DateTime.Now;
            point = e.Location;
            minuterie.Start();
        };
        controle.MouseMove += (_, e) =>
        {
            // The distance is the sum of the X and Y gaps: 6 pixels right plus 5 down makes 11,
            // which cancels.
            if (debut is not null && Math.Abs(e.X - point.X) + Math.Abs(e.Y - point.Y) > 10) Effacer();
        };
        controle.MouseUp += (_, _) => Effacer();
        controle.MouseLeave += (_, _) => Effacer();
        minuterie.Tick += (_, _) =>
        {
            if (debut is not { } quand) return;
            // The invalidation comes before the duration check so the ring redraws on every tick.
            controle.Invalidate(Zone);
            if (DateTime.Now - quand < Duree) return;
            // Clearing stops the timer before the toggle, so one hold toggles only once.
            Effacer();
            VientDeBasculer = true;
            BeatDetector.Toggle();
        };
    }

    /// <summary>
    /// The 44-pixel square must contain the 30-pixel disc with its 3-pixel pens, or its edges are
    /// left undrawn.
    /// </summary>
    private Rectangle Zone => new(point.X - 22, point.Y - 22, 44, 44);

    private void Effacer()
    {
        if (debut is null) return;
        debut = null;
        minuterie.Stop();
        controle.Invalidate(Zone);
    }

    public void Draw(Graphics graphique)
    {
        if (debut is not { } quand) return;
        TimeSpan ecoule = DateTime.Now - quand;
        if (ecoule < Avant) return;
        // At 1675 ms, (1675 − 350) / (3000 − 350) = 0.5, so the arc covers half a turn clockwise
        // from the top.
        float progression = (float)Math.Clamp((ecoule - Avant).Ticks / (double)(Duree - Avant).Ticks, 0, 1);
        GraphicsState etat = graphique.Save();
        graphique.SmoothingMode = SmoothingMode.AntiAlias;
        var disque = new RectangleF(point.X - 15, point.Y - 15, 30, 30);
        using (var fond = new SolidBrush(Color.FromArgb(170, 20, 20, 24))) graphique.FillEllipse(fond, disque);
        using (var bord = new Pen(Color.FromArgb(70, 255, 255, 255), 3)) graphique.DrawEllipse(bord, disque);
        using (var doree = new Pen(BeatDetector.Actif ? Palette2.Orange : Color.FromArgb(150, 200, 255), 3) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphique.DrawArc(doree, disque, -90, 360 * progression);
        TextRenderer.DrawText(graphique, StringResources.MusicToggleSafeArea(), Fonts.Gras, Rectangle.Round(disque), Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        graphique.Restore(etat);
    }

    public void Dispose() => minuterie.Dispose();
}
