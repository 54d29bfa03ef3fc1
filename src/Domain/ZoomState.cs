namespace Domain
{
/// <summary>
/// Zoom global de l'interface, propagé à tous les contrôles par le thème.
/// Persisté avec les réglages.
/// </summary>
internal static class ZoomState
{
    public const int Minimum = 70;
    public const int Maximum = 200;
    public const int Step = 10;

    /// <summary>Facteur courant (100 % = 1.0) lu par le thème pour dimensionner les polices.</summary>
    public static float Facteur => Pourcentage / 100f;

    /// <summary>
    /// Always kept between Minimum and Maximum by both setters.
    /// </summary>
    public static int Pourcentage { get; private set; } = 100;

    /// <summary>Notifié à chaque changement pour appliquer les polices sans recréer l'interface.</summary>
    public static event System.Action? Change;

    /// <summary>Arrondi pour les polices et tailles.</summary>
    public static int ScaleValue(int r) => (int)System.Math.Round((double)(r * Facteur));

    /// <summary>Positionne sans notifier ni persister : lecture des réglages au démarrage.</summary>
    public static void SetPercentage(int r) => Pourcentage = System.Math.Clamp(r, Minimum, Maximum);

    /// <summary>Différé : les rafales de crans sont coalescées, une seule écriture.</summary>
    private static readonly System.Windows.Forms.Timer enregistrement = new() { Interval = 800 };

    public static void ChangePercentage(int r)
    {
        r = System.Math.Clamp(r, Minimum, Maximum);
        // No event and no save when clamping leaves the level unchanged, for example further steps
        // at 200.
        if (r == Pourcentage) return;
        Pourcentage = r;
        Change?.Invoke();
        // Restarting the timer pushes the save to 800 ms after the last change, so a burst gives
        // one write.
        enregistrement.Stop();
        enregistrement.Start();
    }

    static ZoomState()
    {
        enregistrement.Tick += (_, __) =>
        {
            // Stopped first so the timer fires once per burst and a failed save is never retried
            // in a loop.
            enregistrement.Stop();
            try
            {
                global::App.Drawing.AppSettings.SaveOverrides(new System.Collections.Generic.Dictionary<string, string>
                    { [global::Resources.StringResources.GetString1442()] = Pourcentage.ToString() });
            }
            // Fonctionnalité non essentielle : ne jamais casser l'interface.
            catch (System.Exception r) when (r is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught; any other exception from the save
                // propagates out of the Tick handler.
                global::App.Planning.ErrorReporter.Report(r, true);
            }
        };
    }
}
}
