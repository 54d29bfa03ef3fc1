namespace AiSelection;

using System.Diagnostics;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Microsoft.Win32;
using Resources;

/// <summary>Relance automatique — détecte le gel du fil d'interface ou un plantage et redémarre le programme.</summary>
internal static partial class RestartWatchdog
{
    // Intervalle de contrôle du chien de garde ; le fil d'interface, lui, bat toutes les secondes.
    private const int PasMs = 5000;
    /// <summary>
    /// Freeze threshold used when the environment variable is absent, unparsable or not positive:
    /// 90 s with no heartbeat from the UI thread.
    /// </summary>
    private const int SeuilMs = 90000;
    /// <summary>
    /// Extra slack beyond one check interval: a gap over 25 s between two checks means this thread
    /// itself was suspended.
    /// </summary>
    private const int ReposMs = 20000;

    // Après un réveil du mode veille ou une longue suspension, le test est différé d'autant pour éviter un faux relancement.
    private const int GraceMs = 120000;

    // Budget : au plus MaxDAffilee relances de suite en 15 min.
    private const int MaxDAffilee = 3;
    /// <summary>
    /// Command-line marker followed by the restart count, so a relaunched process inherits its
    /// position in the restart budget.
    /// </summary>
    private const string Argument = "--redemarre-auto";
    private static long pauseJusque;
    private static int compteur;
    private static long pouls = Environment.TickCount64, Depart = Environment.TickCount64;
    private static System.Windows.Forms.Timer? battement;

    /// <summary>Pour affichage auprès de l'utilisateur : le programme vient d'être relancé automatiquement.</summary>
    public static string? Redemarree { get; private set; }

    /// <summary>L'action qui relance le programme — remplaçable pour un essai.</summary>
    public static Action<string> Relancer { get; set; } = Appeler;

    /// <summary>
    /// Démarre une nouvelle copie du programme avec ces arguments, en lui disant d'attendre la fin de
    /// celle-ci, puis termine celle-ci sans attendre le fil d'interface.
    /// </summary>
    private static void Appeler(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
                arguments + StringResources.GetString296() + StringResources.GetString195() + StringResources.GetString296() + Environment.ProcessId)
            { UseShellExecute = false });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            ErrorReporter.Report(e, false);
            return;
        }
        Environment.Exit(1);
    }

    /// <summary>Seuil de gel en millisecondes, réglable en secondes par une variable d'environnement.</summary>
    private static long Seuil => long.TryParse(Environment.GetEnvironmentVariable(StringResources.GetString8213()), out long secondes) && secondes > 0 ? secondes * 1000 : SeuilMs;

    public static void Start2(string[] args, Func<AppSettings> config)
    {
        // The count must directly follow the marker; a missing or non-numeric value leaves the
        // counter at zero and Redemarree null.
        int index = Array.IndexOf(args, Argument);
        if (index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out int nombre))
        {
            compteur = nombre;
            Redemarree = args.Contains("--redemarre-aide") ? "L'aide" : "Le programme";
        }
        // A Forms timer ticks on the UI thread, so the heartbeat stops advancing exactly when that
        // thread is blocked.
        battement = new System.Windows.Forms.Timer { Interval = 1000 };
        battement.Tick += (_, _) => pouls = Environment.TickCount64;
        battement.Start();
        // Réveil du mode veille : le battement repart et le test est différé.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode is not PowerModes.Resume) { return; }
            pouls = Environment.TickCount64;
            pauseJusque = Environment.TickCount64 + GraceMs;
        };
        // Background thread so it never keeps the process alive after the UI closes.
        new Thread(() => Attendre(config)) { IsBackground = true, Name = "â”€Å½n─â”€" }.Start();
    }

    /// <summary>Surveille le battement du fil d'interface et relance le programme s'il ne répond plus depuis <see cref="Seuil"/>, si l'option est cochée.</summary>
    private static void Attendre(Func<AppSettings> config)
    {
        // Tracks the watchdog's own wake-ups, separately from the UI heartbeat.
        long derniere = Environment.TickCount64;
        while (true)
        {
            Thread.Sleep(PasMs);
            long maintenant = Environment.TickCount64;
            // Le fil de surveillance lui-même a été suspendu (veille non signalée) — cela ne vaut pas gel.
            if (maintenant - derniere > PasMs + ReposMs) { pouls = maintenant; pauseJusque = maintenant + GraceMs; }
            derniere = maintenant;
            // Breakpoints halt the UI thread, so no freeze is ever declared under a debugger.
            if (Debugger.IsAttached) { continue; }
            if (maintenant < pauseJusque) { continue; }
            if (maintenant - pouls < Seuil) { continue; }
            bool active;
            // The setting is read fresh on each suspected freeze, so unticking the option takes
            // effect without restarting.
            try { active = AppSettings.LoadSettings().RedemarrageAuto; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { active = true; }
            // Option off: wait another grace period before testing again rather than reporting
            // every 5 s.
            if (!active) { pauseJusque = maintenant + GraceMs; continue; }
            Notifier($"Le programme ne répondait plus depuis {(maintenant - pouls) / 1000} s ; redémarrage automatique ");
            // The loop ends after one relaunch request; surveillance does not resume in this
            // process.
            return;
        }
    }

    /// <summary>Après un plantage : relance si l'option est cochée, avec la même borne que <see cref="Attendre"/>. <c>ex</c> null = arrêt sans exception à signaler.</summary>
    public static void ReportFailure(Exception? ex)
    {
        if (ex is not null) { ErrorReporter.Report(ex, true); }
        // Only a disabled option stops the relaunch; a settings file that cannot be read falls
        // through to a restart.
        try { { if (!AppSettings.LoadSettings().RedemarrageAuto) { return; } } } catch (Exception ee) when (ee is IOException or UnauthorizedAccessException) { }
        Notifier(StringResources.GetString8220() + (ex?.Message ?? StringResources.GetString8221()), true);
    }

    /// <summary>Journalise puis relance avec le marqueur du motif et le compteur de relances ; au-delà de <see cref="MaxDAffilee"/> relances en 15 min, la surveillance s'arrête.</summary>
    private static void Notifier(string intro, bool plantage = false)
    {
        // The inherited count only applies within 15 minutes (900000 ms) of this process starting;
        // after that it resets to zero.
        bool remise = Environment.TickCount64 - Depart > 900000;
        int compte = remise ? 0 : compteur;
        // At 3 consecutive relaunches, the failure is reported and pauseJusque is set to the
        // maximum so the watchdog loop never relaunches again.
        if (compte >= MaxDAffilee) { ErrorReporter.Report(new InvalidOperationException($"{StringResources.GetString364()}{intro} ({compte} fois de suite) — arrêt ; son état récent reste en place."), true); pauseJusque = long.MaxValue; return; }
        // A log write failure must not block the relaunch.
        try { ErrorLog.WriteLog(StringResources.GetString364() + intro, StringResources.GetString8224(), StringResources.GetString8225()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The new process receives compte + 1, e.g. a third restart passes 3 and the next one
        // stops.
        Relancer((plantage ? StringResources.GetString8217() : StringResources.GetString8216()) + StringResources.GetString296() + (compte + 1));
    }
}
