/*
 * Keeps a per-provider record of quota exhaustion, saved as JSON and cached in memory, and answers
 * whether a provider is blocked, until when, and why. Load reads the entries lazily, changes
 * happen under one lock, Save writes them back and the Change event announces them. For Claude
 * when ModelRouter.HasAccess is false, the QuotaClaude and RechargeClaude callbacks answer if no
 * stored entry still holds. Separately, ReadWindows gathers measured usage windows, and
 * FindThreshold compares them with a project's switch thresholds to build a warning phrase.
 */
using System.Text.Json;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>
/// Mémoire des quotas déjà atteints, par moteur, gardée jusqu'à la reprise.
/// </summary>
static class QuotaTracker
{
    static readonly object verrou = new();
    /// <summary>
    /// Null until the first Load. After that it is the single cached dictionary, keyed by
    /// ModelRouter.ProviderKey, that every read and every Save works on.
    /// </summary>
    static Dictionary<string, Epuisement>? epuisees;

    static public Func<string?>? QuotaClaude { get; set; }

    static string Fichier
        => Path.Combine(AppPaths.Donnees, "epuisees.json");

    /// <summary>
    /// Reads the file once. A missing, unreadable or invalid file leaves an empty dictionary, and
    /// later calls never retry the disk. In this class it is called only while holding verrou.
    /// </summary>
    static Dictionary<string, Epuisement> Load()
    {
        if (epuisees != null) return epuisees;
        epuisees = new Dictionary<string, Epuisement>();

        try
        {
            if (File.Exists(Fichier) &&
                JsonSerializer.Deserialize<Dictionary<string, Epuisement>>(File.ReadAllText(Fichier)) is { } lus)
                epuisees = lus;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ErrorReporter.Report(ex, false);
        }

        return epuisees;
    }

    /// <summary>
    /// Writes the whole cached dictionary. If the write fails, the error is reported and the
    /// in-memory copy is kept as it is.
    /// </summary>
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Donnees);
            File.WriteAllText(Fichier, JsonSerializer.Serialize(epuisees));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
        }
    }

    static public bool IsExhausted(AppSettings config, AiProvider epuise)
        => GetExhaustionReason(config, epuise) != null;

    /// <summary>
    /// La raison de l'épuisement qui tient encore, ou null.
    /// </summary>
    static public string? GetExhaustionReason(AppSettings config, AiProvider epuise)
    {
        // An expired entry is removed here and the file is rewritten, so a stale entry is dropped
        // on the first check after its time has passed.
        lock (verrou)
            if (Load().TryGetValue(ModelRouter.ProviderKey(epuise), out Epuisement? ep))
            {
                if (ep.Jusqua > DateTimeOffset.Now) return ep.Raison;

                epuisees!.Remove(ModelRouter.ProviderKey(epuise));
                Save();
            }

        // Reached when no live entry exists, including right after an expired one was removed. For
        // Claude without access, the QuotaClaude callback decides, and an unset callback means not
        // exhausted.
        if (epuise == AiProvider.Claude && !ModelRouter.HasAccess(config, epuise))
            return QuotaClaude?.Invoke();

        return null;
    }

    static public Func<DateTimeOffset?>? RechargeClaude { get; set; }

    /// <summary>
    /// La date de reprise d'un moteur.
    /// </summary>
    static public DateTimeOffset? GetRechargeTime(AppSettings config, AiProvider epuise)
    {
        DateTimeOffset? memoire = GetExhaustedUntil(epuise);
        if (memoire != null) return memoire;
        // Same order as GetExhaustionReason: a stored future date comes first, and otherwise only
        // Claude without access asks RechargeClaude.
        if (epuise != AiProvider.Claude || ModelRouter.HasAccess(config, epuise)) return null;

        return RechargeClaude?.Invoke();
    }

    /// <summary>
    /// Unlike GetExhaustionReason, this ignores an expired entry but leaves it in place.
    /// </summary>
    static public DateTimeOffset? GetExhaustedUntil(AiProvider epuise)
    {
        lock (verrou)
            return Load().TryGetValue(ModelRouter.ProviderKey(epuise), out Epuisement? connu) && connu.Jusqua > DateTimeOffset.Now
                ? connu.Jusqua
                : null;
    }

    /// <summary>
    /// The stored reason has the formatted resume time appended. Change is raised after the lock is
    /// released.
    /// </summary>
    static public void MarkExhausted(AiProvider epuise, DateTimeOffset? jusqua, string raison)
    {
        // Pas d'heure annoncée : on recolle dans une demi-heure, le temps de laisser
        // retomber la fenêtre.
        DateTimeOffset quand = jusqua is { } annonce && annonce > DateTimeOffset.Now
            ? annonce
            : DateTimeOffset.Now.AddMinutes(30);

        lock (verrou)
        {
            Load()[ModelRouter.ProviderKey(epuise)] = new Epuisement(quand,
                raison + " — " + TextFormatter.FormatTimestamp(quand));
            Save();
        }

        Change?.Invoke();
    }

    static public void ClearExhausted(AiProvider epuise)
    {
        lock (verrou)
        {
            // If nothing was removed, there is nothing to save and no Change event is raised.
            if (!Load().Remove(ModelRouter.ProviderKey(epuise))) return;

            Save();
        }

        Change?.Invoke();
    }

    static public event Action? Change;

    /// <summary>
    /// La phrase du seuil dépassé d'un moteur pour un projet, ou null.
    /// </summary>
    static public string? GetThresholdPhrase(AppSettings config, Project? projet, AiProvider epuise)
        => projet != null && FindThreshold(config, projet, epuise) is { } seuil ? seuil.Phrase(epuise) : null;

    /// <summary>
    /// The entry that is serialized to the file: the resume time and the reason text with that time
    /// already appended.
    /// </summary>
    sealed record Epuisement(DateTimeOffset Jusqua, string Raison);

    /// <summary>
    /// One exceeded window: its label, the percentage used, the project threshold and an optional
    /// reset time.
    /// </summary>
    public record Seuil(string Fenetre, double Pris, double Limite, DateTimeOffset? Recharge)
    {
        public string Phrase(AiProvider epuise)
            => "" + ModelRouter.ProviderDisplayName(epuise) + " encore là, mais " + Pris.ToString("0.#") + " % de « " + Fenetre +
               " » (seuil " + Limite.ToString("0.#") + " %)";

        /// <summary>
        /// Gives "5h" for a session window and "plus de" otherwise, matching the labels that
        /// FindThreshold assigns.
        /// </summary>
        public string Court
            => Fenetre.StartsWith("5h", StringComparison.Ordinal) ? "5h" : "plus de";
    }

    static public Seuil? FindThreshold(AppSettings config, Project projet, AiProvider epuise)
    {
        // A project with neither threshold set never gets a warning.
        if (projet.BasculeSession == null && projet.BasculeSemaine == null) return null;

        Seuil? pire = null;
        foreach ((bool session, double pris, DateTimeOffset? recharge) in ReadWindows(config, epuise))
        {
            if ((session ? projet.BasculeSession : projet.BasculeSemaine) is not { } seuil ||
                pris < seuil) continue;

            // Among exceeded windows, the one that resets last wins. A missing reset counts as
            // never, and on a tie the earlier window is kept. Example: a session at 92 % over an
            // 80 % threshold resetting in 2 h, and a week at 75 % over 70 % resetting in 3 days,
            // returns the week window.
            if (pire != null && (recharge ?? DateTimeOffset.MaxValue) <= (pire.Recharge ?? DateTimeOffset.MaxValue))
                continue;

            pire = new Seuil(session ? "5h" : "plus de", pris, seuil, recharge);
        }

        return pire;
    }

    /// <summary>La part prise d'une fenêtre, si elle est mesurée.</summary>
    static public double? FindUsage(AppSettings config, AiProvider epuise, bool session)
        => ReadWindows(config, epuise)
            .Where(f => f.Session == session)
            .Select(f => (double?)f.Pris)
            .FirstOrDefault();

    /// <summary>
    /// Returns an empty list for Perso or when HasAccess is true. Each tuple holds the session
    /// flag, the percentage used and the reset time.
    /// </summary>
    static public List<(bool Session, double Pris, DateTimeOffset? Recharge)> ReadWindows(AppSettings config, AiProvider epuise)
    {
        List<(bool, double, DateTimeOffset?)> mesurees = new();

        if (epuise == AiProvider.Perso || ModelRouter.HasAccess(config, epuise))
            return mesurees;

        if (epuise == AiProvider.Claude)
        {
            // Claude windows come from UsageTracker and are kept only while their reset time is
            // still ahead.
            if (UsageTracker.Session is { } session && session.Item2 > DateTimeOffset.Now)
                mesurees.Add((true, session.Item1, session.Item2));
            if (UsageTracker.Semaine is { } semaine && semaine.Item2 > DateTimeOffset.Now)
                mesurees.Add((false, semaine.Item1, semaine.Item2));
        }
        else
        {
            // For other providers, a window counts only if it has a shown value and its length in
            // minutes falls in one of the two accepted ranges. The shorter range, up to 320, is
            // flagged as session.
            foreach (SuiviClaude.FenetreQuota ligne in QuotaService.GetQuotaMerged(config, epuise).Fenetres)
                if (ligne.Montre is { } montre &&
                    ((ligne.Minutes is >= 9800 and <= 10400) || (ligne.Minutes is >= 280 and <= 320)))
                    mesurees.Add((ligne.Minutes <= 320, montre, ligne.Recharge));
        }

        return mesurees;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the first resource text matches on its own,
    /// case-insensitively. The second must match exactly and also appear with "l'invite".
    /// </summary>
    static public bool IsQuotaMessage(string message)
        => message.Contains(StringResources.BzL(), StringComparison.OrdinalIgnoreCase) ||
           message.Contains(StringResources.Bzl(), StringComparison.Ordinal) &&
           message.Contains("l'invite", StringComparison.OrdinalIgnoreCase);
}
