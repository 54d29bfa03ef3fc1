/*
 * Shows a modal window that asks the user to link an account, polls the account status every three
 * seconds, and ends with OK once a status read reports connected. ShowIfDisconnected waits for a
 * status read that was started earlier and opens the window only when that read reports "not
 * connected" with no error. The connect button runs a login and then a status check. The poll
 * timer runs the same check, guarded by the lecture flag and reussiLe. OnPaint draws an animated
 * orange emblem that turns green and draws a check mark after success, and Animer closes the
 * window shortly after.
 */
using System.Diagnostics;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed class ConnectDialog : Form
{
/// <summary>
/// Orange is the accent before success and Vert after it; Melanger blends between them by the
/// success progress.
/// </summary>
private static readonly Color Orange = Color.FromArgb(217, 119, 87);
    private static readonly Color Vert = Color.FromArgb(95, 208, 104);

    private readonly Func<AppSettings> config;
    /// <summary>
    /// A 16 ms interval gives about 60 repaints a second of the emblem band.
    /// </summary>
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 16 };
    private readonly System.Windows.Forms.Timer sondage = new() { Interval = 3000 };
    /// <summary>
    /// One clock drives the animation phases, the waiting dots and the success time stored in
    /// reussiLe.
    /// </summary>
    private readonly Stopwatch horloge = Stopwatch.StartNew();
    private readonly Label etat = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Palette2.TexteDiscret, Font = new Font(StringResources.GetString162(), 9.5f) };
    private readonly Button connecter;
    private readonly Label titre;
    /// <summary>
    /// True while a status read is in flight, so a poll tick and the button cannot start a second
    /// read at the same time.
    /// </summary>
    private bool lecture;
    private bool connexionOuverte;
    /// <summary>
    /// Clock seconds at which the connection was confirmed; -1 means not yet. Any value &gt;= 0
    /// blocks further reads and drives the success animation.
    /// </summary>
    private double reussiLe = -1;

    public EtatCompte? Account { get; private set; }

    public static bool ShowIfDisconnected(AppSettings config, Task<EtatCompte> lecture)
    {
        EtatCompte etat;
        // Blocks on the task. If it threw either of the two exception types, this returns true so
        // the caller carries on without the window; other exceptions are not caught here.
        try { etat = lecture.GetAwaiter().GetResult(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
        // Returns true both when already connected and when the read carried an error, so only an
        // error-free "not connected" result opens the window.
        if (etat.Erreur != null || etat.Connecte) return true;
        using var dialogue = new ConnectDialog(() => config) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true };
        // OK comes from detected success or from the suite link; the cancel link or closing the
        // window gives false.
        return dialogue.ShowDialog() == DialogResult.OK;
    }

    public ConnectDialog(Func<AppSettings> lireConfig)
    {
        config = lireConfig;
        Text = StringResources.Titre();
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(600, 500);
        StartPosition = FormStartPosition.CenterParent;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        titre = new Label { Text = StringResources.PresenterConnexionClaudeTitre(), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 236, 560, 44), Font = new Font(StringResources.GetString164(), 20f), ForeColor = Color.White, BackColor = Color.Transparent };
        Label sousTitre = new() { Text = StringResources.PresenterConnexionClaudeMessage(), AutoSize = false, TextAlign = ContentAlignment.TopCenter, Bounds = new Rectangle(60, 284, 480, 46), ForeColor = Palette2.TexteDiscret, Font = new Font(StringResources.GetString162(), 10.5f), BackColor = Color.Transparent };
        connecter = Palette2.Bouton(StringResources.PresenterConnexionClaude(), 280, Assister);
        connecter.Bounds = new Rectangle(160, 344, 280, 48);
        connecter.BackColor = Color.FromArgb(56, 142, 60);
        connecter.ForeColor = Color.White;
        connecter.Font = new Font(StringResources.GetString162(), 11.5f, FontStyle.Bold);
        connecter.FlatAppearance.BorderColor = Vert;
        etat.Bounds = new Rectangle(20, 402, 560, 24);
        etat.BackColor = Color.Transparent;
        LinkLabel annuler = new() { Text = StringResources.GetString173(), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(250, 458, 100, 22), LinkColor = Palette2.TexteDiscret, ActiveLinkColor = Palette2.Texte, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent };
        annuler.LinkClicked += Fermer;
        LinkLabel suite = new() { Text = Translator.Translate(StringResources.PresenterConnexionAppairage()), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 430, 560, 20), LinkColor = Vert, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent, Font = new Font(StringResources.GetString162(), 9f) };
        // Ends with OK without any status read, so Account stays null.
        suite.LinkClicked += (_, _) => DialogResult = DialogResult.OK;
        Controls.AddRange([titre, sousTitre, connecter, etat, suite, annuler]);
        MettreAJourEtat();
        animation.Tick += Animer;
        sondage.Tick += Sonder;
        // Timers start only once the window is shown. When ModuleRegistry.Optimise is set, the
        // animation timer is not started here and painting stays at t = 0.
        Shown += (_, _) => { if (!ModuleRegistry.Optimise) animation.Start(); sondage.Start(); };
        FormClosed += (_, _) => { animation.Stop(); sondage.Stop(); };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { animation.Dispose(); sondage.Dispose(); }
        base.Dispose(disposing);
    }

    private void MettreAJourEtat(string? message = null)
    {
        // The number of dots cycles 1, 2, 3 twice a second: at 2.4 s, (int)4.8 % 3 = 1, plus 1
        // gives 2 dots.
        string points = new('.', 1 + (int)(horloge.Elapsed.TotalSeconds * 2d) % 3);
        etat.Text = message ?? (connexionOuverte ? StringResources.PresenterConnexionClaudeInvite() + points : StringResources.PresenterConnexionClaudeAttente());
    }

    private async void Assister(object? sender, EventArgs e) => await AssisterAsync();

    private async void Sonder(object? sender, EventArgs e) => await InterrogerEtatAsync();

    private async Task AssisterAsync()
    {
        // Ignores repeat clicks while a login is running.
        if (connexionOuverte) return;
        connexionOuverte = true;
        connecter.Enabled = false;
        MettreAJourEtat();
        // When WriteGate.SimuleDeconnecte is set, clearing that simulation takes the place of the
        // login.
        try { if (WriteGate.SimuleDeconnecte) await WriteGate.ClearSimulationAsync(); else await ClaudeCli.LoginAsync(config(), null); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { MettreAJourEtat(StringResources.ClaudeInvalide() + ex.Message); }
        finally { connexionOuverte = false; if (!IsDisposed) connecter.Enabled = true; }
        // Checks the status right after the login ends, whatever its outcome, instead of waiting
        // for the next poll tick.
        await InterrogerEtatAsync();
    }

    private async Task InterrogerEtatAsync()
    {
        // Skips the read if one is already running, success is already recorded, or the form is
        // disposed.
        if (lecture || reussiLe >= 0 || IsDisposed) return;
        lecture = true;
        try
        {
            EtatCompte etat = await ClaudeCli.GetAccountStatusAsync(config());
            // Checked again after the await because the window may have closed meanwhile. A "not
            // connected" result returns and leaves polling running.
            if (IsDisposed || !etat.Connecte) return;
            Account = etat;
            sondage.Stop();
            connecter.Enabled = false;
            this.etat.ForeColor = Vert;
            MettreAJourEtat(StringResources.CompteRelieMessage() + etat.Libelle);
            titre.Text = StringResources.CompteRelieReussi();
            // Recording the time blocks further reads, starts the colour and check-mark transition
            // in OnPaint, and starts the close countdown in Animer.
            reussiLe = horloge.Elapsed.TotalSeconds;
            // With Optimise set, there is one repaint at full success and a fixed 900 ms wait,
            // then OK. Otherwise the animation timer starts (if it was not running) and Animer
            // closes the window.
            if (ModuleRegistry.Optimise) { Invalidate(); await Task.Delay(900); if (!IsDisposed) DialogResult = DialogResult.OK; }
            else animation.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            if (!IsDisposed) MettreAJourEtat(StringResources.ClaudeInvalide() + ex.Message);
        }
        finally
        {
            lecture = false;
            // While a login is still pending, this puts back the dotted invite text, replacing any
            // error message set just above.
            if (!IsDisposed && reussiLe < 0 && connexionOuverte) MettreAJourEtat();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphique = e.Graphics;
        graphique.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Freezing t at 0 makes every sine and rotation term constant.
        double t = ModuleRegistry.Optimise ? 0d : horloge.Elapsed.TotalSeconds;
        PointF c = new(ClientSize.Width / 2f, 124f);
        // Progress is 0 before success and rises linearly to 1 over 0.6 s, so 0.3 s after success
        // it is 0.5. With Optimise set it jumps straight to 1.
        float mesure = reussiLe < 0 ? 0f : ModuleRegistry.Optimise ? 1f : (float)Math.Clamp((horloge.Elapsed.TotalSeconds - reussiLe) / 0.6, 0d, 1d);
        Color accent = Melanger(Orange, Vert, mesure);

        // Pulses the glow radius by ±6% around 110 px.
        float ondulation = (float)(1d + .06 * Math.Sin(t * 2.4));
        using (var chemin = new System.Drawing.Drawing2D.GraphicsPath())
        {
            float rayon = 110f * ondulation;
            chemin.AddEllipse(c.X - rayon, c.Y - rayon, rayon * 2f, rayon * 2f);
            using var lumiere = new System.Drawing.Drawing2D.PathGradientBrush(chemin) { CenterColor = Color.FromArgb(70, accent), SurroundColors = [Color.FromArgb(0, accent)] };
            graphique.FillPath(lumiere, chemin);
        }

        // Three green dots 120° apart orbit at radius 74. Their alpha is 220·(1 − mesure), and
        // they are no longer drawn once mesure reaches 1.
        if (mesure < 1)
            for (int i = 0; i < 3; i++)
            {
                double angle = t * 1.6 + i * Math.PI * 2 / 3;
                float x = c.X + (float)Math.Cos(angle) * 74f;
                float y = c.Y + (float)Math.Sin(angle) * 74f;
                float taille = 7f + 2f * (float)Math.Sin(t * 3 + i);
                using var point = new SolidBrush(Color.FromArgb((int)(220f * (1 - mesure)), Vert));
                graphique.FillEllipse(point, x - taille / 2, y - taille / 2, taille, taille);
            }

        double rotation = t * .35;
        for (int i = 0; i < 8; i++)
        {
            double angle = rotation + i * Math.PI / 4;
            // Eight spokes 45° apart rotate slowly. Their length of 38 ± 4 shrinks to a quarter
            // and their start radius of 10 shrinks to 0 as mesure reaches 1.
            float longueur = (float)((38 + 4 * Math.Sin(t * 2.4 + i * .8)) * (1 - .75 * mesure));
            float depart = 10f * (1 - mesure);
            using var pinceau = new Pen(accent, 9f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            graphique.DrawLine(pinceau, c.X + (float)Math.Cos(angle) * depart, c.Y + (float)Math.Sin(angle) * depart,
                c.X + (float)Math.Cos(angle) * longueur, c.Y + (float)Math.Sin(angle) * longueur);
        }

        if (mesure > 0)
        {
            using var fond = new SolidBrush(Color.FromArgb((int)(255f * mesure), 56, 142, 60));
            graphique.FillEllipse(fond, c.X - 34f, c.Y - 34f, 68f, 68f);
            using var coche = new Pen(Color.White, 7f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            PointF debut = new(c.X - 15f, c.Y + 1f), milieu = new(c.X - 4f, c.Y + 12f), fin = new(c.X + 17f, c.Y - 11f);
            // Progress 0–1 draws the first stroke from debut toward milieu, and 1–2 draws the
            // second stroke from milieu toward fin. For example, mesure 0.75 gives 1.5: a full
            // first stroke and half of the second.
            float progression = Math.Clamp(mesure * 2f, 0f, 2f);
            if (progression <= 1f) graphique.DrawLine(coche, debut, Interpoler(debut, milieu, progression));
            else graphique.DrawLines(coche, [debut, milieu, Interpoler(milieu, fin, progression - 1f)]);
        }
        // Refreshes the dots during the login, on the even half-seconds.
        if (connexionOuverte && reussiLe < 0 && (int)(t * 2) % 2 == 0) MettreAJourEtat();
    }

    private static PointF Interpoler(PointF a, PointF b, float mesure) => new(a.X + (b.X - a.X) * mesure, a.Y + (b.Y - a.Y) * mesure);
    /// <summary>
    /// Blends each channel linearly into an opaque colour. Halfway between Orange and Vert this
    /// gives (156, 163, 95).
    /// </summary>
    private static Color Melanger(Color a, Color b, float mesure) => Color.FromArgb((int)(a.R + (b.R - a.R) * mesure), (int)(a.G + (b.G - a.G) * mesure), (int)(a.B + (b.B - a.B) * mesure));
    private void Fermer(object? sender, LinkLabelLinkClickedEventArgs e) => Close();

    private void Animer(object? sender, EventArgs e)
    {
        // Closing 1.6 s after success leaves the 0.6 s transition plus a 1 s hold on the finished
        // check mark.
        if (reussiLe >= 0 && horloge.Elapsed.TotalSeconds - reussiLe > 1.6) { animation.Stop(); DialogResult = DialogResult.OK; return; }
        // Repaints only the top 232 px, where the emblem is drawn.
        Invalidate(new Rectangle(0, 0, ClientSize.Width, 232));
    }
}
