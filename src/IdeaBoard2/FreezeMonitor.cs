using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using Resources;

namespace IdeaBoard2;

/// <summary>
/// Repère les arrêts de l'interface et ce qui les cause, pour la corriger.
///
/// L'application ne comporte pas de thread séparé : tout l'affichage et les clics passent par un seul
/// fil, celui des messages de la fenêtre. Tant qu'une tâche occupe ce fil, plus rien ne se dessine et
/// la fenêtre signale elle-même qu'elle ne répond plus. Ce dispositif mesure ce qui s'y passe.
///
/// Un fil à part consulte régulièrement si le principal répond encore. S'il attend une réponse plus
/// longtemps que le seuil d'un arrêt, l'arrêt est inscrit dans un journal avec ce qui était en cours.
///
/// La consultation est un envoi à la file du fil de l'affichage, parti du fil de surveillance.
///
/// Pendant qu'une fenêtre est déplacée, redimensionnée ou réduite, les travaux visuels sont suspendus ;
/// à la fin du geste, une reprise n'est signalée que si la taille a changé.
/// </summary>
internal static class FreezeMonitor
{
    private const int SeuilGelMs = 150;
    private const int SeuilEtapeMs = 40;
    private const int PasMs = 50;
    private const int TailleMaxJournal = 512 << 10;
    private const int WmMouseWheel = 0x020A;
    private const int WmMouseHWheel = 0x020E;
    private static bool deplacement;
    private static bool reduite;
    private static bool arrierePlan;
    private static Size tailleAuDepart;
    private const int AttenteGesteMaxMs = 1000;
    private const int MoletteRecenteMs = 300;
    /// <summary>
    /// Starts far in the past so that Occupe is false until the first wheel turn: the gap is at
    /// least 10000 ms, well above 300.
    /// </summary>
    private static long moletteLe = -10000;

    /// <summary>
    /// Written by the display thread and read by the monitor thread, hence volatile.
    /// </summary>
    private static volatile string? etape;
    // Contexte du fil de l'affichage, auquel le fil de surveillance envoie ses consultations.
    private static System.Threading.SynchronizationContext? interface_;
    private static long envoyeLe;
    private static long recuLe;
    private static int gels;
    private static double plusLong;

    private static readonly object verrou = new();
    private static readonly string Journal = Path.Combine(AppPaths.Donnees, StringResources.BAP());

    /// <summary>
    /// Vrai pendant un déplacement ou un redimensionnement de la fenêtre, quand elle est réduite, ou
    /// quand un travail d'arrière-plan tourne et que l'animation n'est pas permise.
    /// </summary>
    public static bool EnPause =>
        deplacement || reduite || (arrierePlan && !EffectCatalog.IsAnimationAllowed(StringResources.yh()));

    /// <summary>
    /// Signale qu'un travail d'arrière-plan est en cours.
    /// </summary>
    public static void SetInBackground(bool valeur) => arrierePlan = valeur;

    public static bool EnDeplacement => deplacement;
    public static event Action? Reprise;

    /// <summary>
    /// Signale le début ou la fin d'un déplacement de la fenêtre. À l'ouverture, la taille de départ est notée.
    /// À la fermeture, la reprise n'est signalée que si la taille définitive diffère de ce départ.
    /// </summary>
    public static void SetDragging(bool valeur, Size taille)
    {
        // A repeated call with the same state is ignored, so the start size is never overwritten
        // in the middle of a drag.
        if (deplacement == valeur) return;
        deplacement = valeur;
        if (valeur)
        {
            tailleAuDepart = taille;
            return;
        }

        // A move that leaves the size unchanged raises no Reprise.
        if (taille != tailleAuDepart) Repriser();
    }

    /// <summary>
    /// État réduit de fenêtre. Le calcul est mis en pause tant qu'il dure et repris à la
    /// restauration.
    /// </summary>
    public static void SetMinimized(bool valeur)
    {
        if (reduite == valeur) return;
        reduite = valeur;
        if (!valeur) Repriser();
    }

    private static void Repriser()
    {
        // Reprise fires only once the window is neither dragged nor minimized.
        if (deplacement || reduite) return;
        // A failing handler is reported rather than thrown back to the caller.
        try { Reprise?.Invoke(); }
        catch (Exception exception) { ErrorReporter.Tracer(exception, false); }
    }

    /// <summary>
    /// Renvoie une action qui exécute celle donnée au plus une fois par intervalle, et la diffère
    /// pendant un déplacement de la fenêtre ou un geste de souris.
    /// </summary>
    public static Action CreateThrottledAction(System.Action action, string nom, int intervalleMs = 200)
    {
        // With dernier at -10000 the first call is already past the interval and runs at once. An
        // attendDepuis of -1 means nothing is waiting.
        return new ThrottledAction
        {
            label = nom, action = action, intervalleMs = intervalleMs, chrono = Stopwatch.StartNew(),
            dernier = -10000, attendDepuis = -1, minuterie = null
        }.Schedule;
    }

    /// <summary>
    /// Vrai tant qu'un bouton de la souris est enfoncé ou que la molette a tourné récemment.
    /// </summary>
    public static bool Occupe =>
        Control.MouseButtons != MouseButtons.None ||
        Environment.TickCount64 - Interlocked.Read(ref moletteLe) < MoletteRecenteMs;

    /// <summary>
    /// Nomme ce que le fil est en train de faire, pour qu'un arrêt puisse être attribué.
    /// </summary>
    public static StageScope BeginStage(string quoi) => new StageScope(quoi);

    public static (int occurrences, double pireMs) Bilan => (gels, plusLong);

    /// <summary>
    /// Démarre le fil de surveillance, une seule fois.
    /// </summary>
    public static void StartMonitor()
    {
        // A second call is a no-op.
        if (interface_ != null) return;
        var contexte = SynchronizationContext.Current;
        // Without a display context nothing starts, and a later call can try again.
        if (contexte == null) return;

        interface_ = contexte;
        // Un filtre de message en tête repère les défilements à la molette.
        Application.AddMessageFilter(new WheelMessageFilter());

        new Thread(() =>
            {
                // Une panne de la veille ne doit pas toucher l'affichage.
                try { Veille(); }
                catch (Exception) { }
            })
            { IsBackground = true, Name = StringResources.BAm(), Priority = ThreadPriority.BelowNormal }
            .Start();
    }

    private static void Veille()
    {
        do
        {
            long horodatage = Environment.TickCount64;
            Interlocked.Exchange(ref envoyeLe, horodatage);
            // Post returns at once; recuLe is stamped only when the display thread reaches this
            // item.
            try { interface_!.Post(_ => Interlocked.Exchange(ref recuLe, Environment.TickCount64), null); }
            // Le contexte disparaît à la fermeture de l'affichage : la veille s'arrête alors.
            catch (Exception exceptionContexte)
                when (exceptionContexte is InvalidOperationException or InvalidAsynchronousStateException)
            {
                return;
            }

            string? enCours = null;
            while (Interlocked.Read(ref recuLe) < horodatage)
            {
                Thread.Sleep(PasMs);
                // The stage is captured once, when the threshold is crossed, so the log names what
                // was running during the freeze.
                if (Environment.TickCount64 - horodatage >= SeuilGelMs && enCours == null)
                    enCours = etape;
                // Plus de dix secondes sans réponse : on cesse d'attendre cette consultation.
                if (Environment.TickCount64 - horodatage > 10000) break;
            }

            // After the ten-second break, recuLe is still older than horodatage, so duree is
            // negative and nothing is logged.
            long duree = Interlocked.Read(ref recuLe) - horodatage;
            if (duree >= SeuilGelMs && duree <= 10000)
            {
                // Only the monitor thread writes these counters.
                gels++;
                plusLong = Math.Max(plusLong, duree);
                Journaliser(string.Concat(StringResources.BAN(), duree, StringResources.BAn(),
                    enCours == null ? StringResources.GetString138() : StringResources.BAO() + enCours,
                    deplacement ? StringResources.BAo() : StringResources.GetString138()));
            }

            // Pause between consultations, so each cycle takes at least 250 ms plus the wait.
            Thread.Sleep(250);
        }
        while (true);
    }

    private static void Journaliser(string ligne) =>
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Serializes writes from the thread pool so that rotation and appends never
            // interleave.
            lock (verrou)
            {
                try
                {
                    // Past 512 KiB (524288 bytes) the file is renamed, replacing the previous
                    // copy, and a new one begins.
                    if (File.Exists(Journal) && new FileInfo(Journal).Length > TailleMaxJournal)
                        File.Move(Journal, Journal + StringResources.brn(), overwrite: true);
                    File.AppendAllText(Journal, DateTime.Now.ToString(StringResources.brO())
                        + StringResources.GetString197() + ligne + Environment.NewLine);
                }
                catch (Exception exceptionJournal)
                    when (exceptionJournal is IOException or UnauthorizedAccessException)
                {
                    // Le journal n'est pas essentiel : une écriture qui échoue ne doit pas
                    // interrompre l'affichage.
                }
            }
        });

    public readonly struct StageScope : IDisposable
    {
        private readonly string quoi;
        private readonly string? avant;
        private readonly long debut;

        public StageScope(string quoi)
        {
            this.quoi = quoi;
            // Scopes nest: Dispose restores the outer stage, so they must be disposed in reverse
            // order.
            avant = etape;
            etape = quoi;
            debut = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            etape = avant;
            double duree = Stopwatch.GetElapsedTime(debut).TotalMilliseconds;
            // Steps of 40 ms or more are logged even when they stay below the 150 ms freeze
            // threshold.
            if (duree >= SeuilEtapeMs)
                Journaliser(string.Concat(StringResources.brm(), duree.ToString(StringResources.GetString236()),
                    StringResources.brN(), quoi));
        }
    }

    private sealed class ThrottledAction
    {
        public long dernier;
        public Stopwatch chrono = null!;
        public long attendDepuis;
        public string label = "";
        public Action action = null!;
        public System.Windows.Forms.Timer? minuterie;
        public int intervalleMs;

        // Tant que la molette ou la souris tourne dessus, on attend — mais au plus
        // attenteMax, au-delà on peint quand même pour ne pas rester figé sur une
        // image ancienne.
        internal void Run()
        {
            // The interval counts from the start of the run. The wait start is cleared for the
            // next call.
            dernier = chrono.ElapsedMilliseconds;
            attendDepuis = -1;
            using (FreezeMonitor.BeginStage(label)) action();
        }

        /// <summary>
        /// A drag defers without limit. A mouse gesture defers for at most 1000 ms from
        /// attendDepuis.
        /// </summary>
        internal bool ShouldDefer() => deplacement ||
            (Occupe && chrono.ElapsedMilliseconds - attendDepuis < AttenteGesteMaxMs);

        internal void Schedule()
        {
            // An armed timer already covers this call, so calls in between merge into one run.
            if (minuterie is { Enabled: true }) return;
            // Only the first waiting call records the start of the wait.
            if (attendDepuis < 0) attendDepuis = chrono.ElapsedMilliseconds;
            var depuis = chrono.ElapsedMilliseconds - dernier;
            if (depuis >= intervalleMs && !ShouldDefer()) { Run(); return; }
            if (minuterie == null)
            {
                minuterie = new System.Windows.Forms.Timer();
                minuterie.Tick += OnTimerTick;
            }
            // Example: interval 200, last run 60 ms ago, so the timer is set to 140. The clamp
            // keeps it at 1 or more.
            minuterie.Interval = ShouldDefer() ? 100 : (int)Math.Clamp(
                intervalleMs - depuis, 1, intervalleMs);
            minuterie.Start();
        }

        private void OnTimerTick(object? _, EventArgs __)
        {
            // Stopped first so that a deferral re-arms it with a fresh 100 ms.
            minuterie!.Stop();
            // Le geste continu n'attend pas indéfiniment.
            if (ShouldDefer())
            {
                minuterie.Interval = 100;
                minuterie.Start();
                return;
            }
            Run();
        }
    }

    private sealed class WheelMessageFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message message)
        {
            // Note l'heure de chaque tour de molette, verticale ou horizontale, sans retenir le message.
            if (message.Msg == WmMouseWheel ||
                message.Msg == WmMouseHWheel)
                Interlocked.Exchange(ref moletteLe, Environment.TickCount64);
            // False lets the message carry on to its control.
            return false;
        }
    }
}
